/*
 * Holds one boolean, ShowArchived; it is a separate type from ListProjectsArguments, so the two
 * never compare equal.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ReadPeersArguments(
    bool ShowArchived
    );
