/*
 * Finds a work tree's Git directory from its .git entry, then for a linked work tree follows the
 * commondir file to the shared directory.
 */
#nullable enable
using System.IO;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Resolves the shared Git directory in both normal and linked work trees.
/// </summary>
public static class GitCommonDirectories
{
    /// <summary>
    /// If the resolved gitdir holds commondir, that file's content is resolved against the gitdir.
    /// Example: gitdir /r/.git/worktrees/w with commondir ../.. gives /r/.git; without commondir
    /// the gitdir itself is returned.
    /// </summary>
    public static string? Of(string root)
    {
        string? directory = DirectoryOf(root);
        if (directory is null || !IsLinkedWorktree(root))
        {
            return directory;
        }
        string marker = Path.Combine(directory, "commondir");
        if (File.Exists(marker))
        {
            directory = Path.GetFullPath(File.ReadAllText(marker).Trim(), directory);
        }
        return Path.TrimEndingDirectorySeparator(directory);
    }

    internal static string? DirectoryOf(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        string path = Path.Combine(root, ".git");
        if (Directory.Exists(path))
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        if (!File.Exists(path))
        {
            return null;
        }
        // Only the first line that starts with gitdir: counts; the result is null when there is
        // none.
        string? target = File.ReadLines(path).FirstOrDefault(text => text.StartsWith("gitdir:", StringComparison.Ordinal));
        if (target is null)
        {
            return null;
        }
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(target["gitdir:".Length..].Trim(), root));
    }

    public static bool IsLinkedWorktree(string root) => File.Exists(Path.Combine(root, ".git"));
}
