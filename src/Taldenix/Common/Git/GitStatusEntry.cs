/*
 * Immutable record of one path's index and worktree status, with rename origin and
 * untracked/ignored flags.
 */
namespace Taldenix.Common.Git;

public sealed record GitStatusEntry(string Path, string? IndexStatus, string? WorktreeStatus, string? OriginalPath = null, bool IsUntracked = false, bool IsIgnored = false);
