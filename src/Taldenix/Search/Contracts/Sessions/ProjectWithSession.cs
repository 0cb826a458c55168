/*
 * Pairs a project row with only a session id, not a full session row.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ProjectWithSession(
    ProjectRowDto Project,
    Guid SessionId);
