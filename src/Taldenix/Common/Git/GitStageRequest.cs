/*
 * Immutable record pairing a repository with the list of paths to stage.
 */
namespace Taldenix.Common.Git;

public sealed record GitStageRequest(string Repository, IReadOnlyList<string> Paths);
