namespace Taldenix.Common.Git;
/// <summary>One path from a changed-file inventory.</summary>
/// <param name="Path">Repository-relative path.</param>
/// <param name="OriginalPath">Original path for renames or copies.</param>
/// <param name="IndexStatus">Index status character.</param>
/// <param name="WorktreeStatus">Worktree status character.</param>
public sealed record GitChange(string Path, string OriginalPath, char IndexStatus, char WorktreeStatus);
