/*
 * Finds a directory's HEAD file by walking up toward the filesystem root, stopping at Git ceiling
 * directories, and reports the branch from the file's first line. A .git directory, or a .git file
 * with a gitdir: line, ends the search. Ceilings come from GIT_CEILING_DIRECTORIES unless a value
 * is passed in.
 */
#nullable enable
using System.IO;
using Taldenix.Agent.Host.Core.Agent.Tools;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Immutable view of the current Git head.
/// </summary>
/// <param name="File">Ref or HEAD file used for watching.</param>
/// <param name="Branch">Branch name or short detached object.</param>
public sealed record GitHead(string File, string Branch);

/// <summary>
/// Reads a repository's current branch with Git-compatible ceiling checks.
/// </summary>
public static class GitHeads
{
    private const string RefPrefix = "ref: refs/heads/";

    public static GitHead? For(string directory) => For(directory,
        Environment.GetEnvironmentVariable("GIT_CEILING_DIRECTORIES"));

    internal static GitHead? For(string directory, string? ceilings)
    {
        string? head = Locate(directory, ceilings);
        if (head is null || !File.Exists(head))
        {
            return null;
        }
        string text = Read(head);
        // The result is null when the first line is empty or unreadable. A symbolic ref yields the
        // text after refs/heads/; anything else yields at most its first seven characters, as for
        // a detached object id.
        return text.Length == 0
            ? null
            : new(head, text.StartsWith(RefPrefix, StringComparison.Ordinal)
                ? text[RefPrefix.Length..]
                : text[..Math.Min(7, text.Length)]);
    }

    private static string? Locate(string directory, string? variable)
    {
        DirectoryInfo? current = Start(directory);
        // -1 means no ceiling, because every path length exceeds it.
        int ceiling = -1;
        if (current is not null)
        {
            List<string>? ceilings = Ceilings(variable);
            if (ceilings is not null && ceilings.Count > 0)
            {
                // With ceilings present, the start is converted by ToolPaths.Real so that it
                // compares against ceilings converted the same way.
                current = new DirectoryInfo(ToolPaths.Real(current.FullName));
                ceiling = CeilingLength(current.FullName, ceilings);
            }
        }
        // The walk continues while the path is longer than the deepest ceiling above the start, so
        // the ceiling and everything above it are never searched. Example: ceiling /home, start
        // /home/u/p checks /home/u/p and /home/u, then stops.
        for (; current is not null && Trimmed(current.FullName).Length > ceiling; current = current.Parent)
        {
            string directorySource = Path.Combine(current.FullName, ".git");
            if (Directory.Exists(directorySource))
            {
                return Path.Combine(directorySource, "HEAD");
            }
            if (File.Exists(directorySource))
            {
                string reference = Read(directorySource);
                if (reference.StartsWith("gitdir: ", StringComparison.Ordinal))
                {
                    string value = reference["gitdir: ".Length..];
                    // A relative gitdir is resolved against the directory holding the .git file.
                    return Path.Combine(Path.IsPathRooted(value) ? value : Path.Combine(current.FullName, value), "HEAD");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Empty and relative entries are dropped. Entries after an empty entry are kept as written,
    /// while earlier ones go through ToolPaths.Real; for example, with /a::/b only /a is converted.
    /// </summary>
    private static List<string> Ceilings(string? variable)
    {
        List<string> ceilings = [];
        bool empty = false;
        foreach (string value in (variable ?? string.Empty).Split(Path.PathSeparator))
        {
            if (value.Length == 0)
            {
                empty = true;
            }
            else if (Path.IsPathFullyQualified(value))
            {
                ceilings.Add(empty ? value : ToolPaths.Real(value));
            }
        }
        return ceilings;
    }

    /// <summary>
    /// Returns the length of the longest ceiling that is a proper ancestor of path, tested by
    /// ordinal prefix plus a separator; a ceiling equal to the path does not count.
    /// </summary>
    private static int CeilingLength(string path, List<string> ceilings)
    {
        string child = Trimmed(path);
        int length = -1;
        foreach (string ceiling in ceilings)
        {
            string parent = Trimmed(ceiling);
            if (child.Length > parent.Length + 1 && child.StartsWith(parent, StringComparison.Ordinal)
                && child[parent.Length] == Path.DirectorySeparatorChar)
            {
                length = Math.Max(length, parent.Length);
            }
        }
        return length;
    }

    private static string Trimmed(string path)
        => path.EndsWith(Path.DirectorySeparatorChar) ? path[..^1] : path;

    private static DirectoryInfo? Start(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }
        try
        {
            return new DirectoryInfo(directory);
        }
        catch (Exception error) when (error is ArgumentException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared read, write and delete access keeps a HEAD that is being rewritten from blocking the
    /// read; I/O and access errors give an empty string, which For treats as no head.
    /// </summary>
    private static string Read(string file)
    {
        try
        {
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            return (reader.ReadLine() ?? string.Empty).Trim();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
