/*
 * Carries a project id, an archived flag and an optional integer Kind, which may be null.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ListSessionsArguments(
	Guid ProjectId,
    bool ShowArchived,
    int? Kind
	);
