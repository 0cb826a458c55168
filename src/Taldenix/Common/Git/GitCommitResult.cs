/*
 * Positional record pairing a commit identifier with a branch reference.
 */
namespace Taldenix.Common.Git;

public sealed record GitCommitResult(string CommitId, string BranchRef);
