/*
 * Immutable record holding the list of staged paths, compared by list reference.
 */
namespace Taldenix.Common.Git;

public sealed record GitStageResult(IReadOnlyList<string> StagedPaths);
