/*
 * Immutable pair of a project row and a session row, compared by value.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record CreateProjectArguments(
    ProjectRowDto Project,
    SessionRowDto Session);
