/*
 * Carries one boolean flag, ShowArchived, in an immutable record.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ListProjectsArguments (
    bool ShowArchived
    );
