namespace Taldenix.Agent.Sdk;

/// <summary>
/// Lexical path containment under the platform's file-name rules: case-sensitive on Linux,
/// case-insensitive on Windows and macOS.
/// </summary>
public static class PathContainment
{
    private static readonly StringComparison Comparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>Compares path keys, such as lock keys, under the same rules as <see cref="IsWithin"/>.</summary>
    public static StringComparer LockKeyComparer { get; } =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Whether <paramref name="path"/> is <paramref name="root"/> itself or lies below it. Both are
    /// made absolute and "." and ".." are resolved; links are not followed.
    /// </summary>
    public static bool IsWithin(string path, string root)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(root);
        var full = Normalize(path);
        var parent = Normalize(root);
        if (string.Equals(full, parent, Comparison))
        {
            return true;
        }

        // The separator after the root keeps "/a/bc" from counting as inside "/a/b".
        var prefix = parent.EndsWith(Path.DirectorySeparatorChar) ? parent : parent + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, Comparison);
    }

    /// <summary>
    /// Whether writing to <paramref name="path"/> could leave <paramref name="root"/>: the path is
    /// outside the root, or it or a folder between it and the root is a link or other reparse point.
    /// </summary>
    public static bool IsUnsafeSymbolicOutput(string path, string root)
    {
        if (!IsWithin(path, root))
        {
            return true;
        }

        var parent = Normalize(root);
        for (var current = Normalize(path); !string.Equals(current, parent, Comparison); current = Path.GetDirectoryName(current)!)
        {
            var info = new FileInfo(current);
            if (info.Exists || Directory.Exists(current))
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        return trimmed.Length == 0 ? full : trimmed;
    }
}
