/*
 * Positional record bundling a worktree path, the paths to commit and the commit message.
 */
using System.Collections.Generic;

namespace Taldenix.Common.Git;

public sealed record GitCommitRequest(string WorktreePath, IReadOnlyList<string> Paths, string Message);
