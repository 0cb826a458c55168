/*
 * Pairs a project id with a session row in one immutable, value-compared record.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record CreateSessionArguments(
    Guid ProjectId,
    SessionRowDto Session);
