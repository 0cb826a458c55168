/*
 * Wraps a read-only list of project-session pairs; record equality compares the list reference
 * only.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ProjectList(
	IReadOnlyList<ProjectWithSession> Projects
	);
