/*
 * Reset input: worktree path, an optional expected head commit, and which branch target to reset
 * onto.
 */
namespace Taldenix.Common.Git;

public sealed record GitResetRequest(
    string WorktreePath,
    string? ExpectedHeadCommit,
    GitResetTarget Target);
