/*
 * Chooses the path dialect of the running system and resolves absolute paths against the live file
 * system. The POSIX rules walk a path one component at a time from its root. When a component is a
 * symbolic link, they resolve the link's target in a fresh walk, at most 40 levels deep, and carry
 * on with the remaining components under that target. The Windows rules inherit all of the
 * resolution code. They override only the drive letter flag, the program suffix, the set of valid
 * name characters and the test for whether a file is executable.
 */
namespace Taldenix.Agent.Sdk.Platform;

/// <summary>The SDK's own factory for the running system's path dialect.</summary>
public static class SdkPlatform
{
    /// <summary>Creates the path rules of the operating system this process runs on.</summary>
    public static IPathRules CreatePathRules() =>
        OperatingSystem.IsWindows() ? new WindowsPathRules() : new PosixPathRules();

    /// <summary>
    /// POSIX paths: '/' rooted, symbolic links followed component by component, a missing tail
    /// kept as written.
    /// </summary>
    private class PosixPathRules : IPathRules
    {
        public virtual bool UsesDriveLetters => false;

        public virtual string ExecutableSuffix => string.Empty;

        /// <summary>
        /// Both folder lists are chosen once per instance, when it is built: one list for macOS and
        /// one for every other non-Windows system.
        /// </summary>
        public IReadOnlyList<string> SystemFolders { get; } = OperatingSystem.IsMacOS()
            ? ["/System", "/Library", "/bin", "/sbin", "/usr", "/etc", "/private", "/dev", "/Applications"]
            : ["/bin", "/sbin", "/usr", "/lib", "/lib64", "/etc", "/boot", "/dev", "/proc", "/sys", "/run", "/var"];

        public IReadOnlyList<string> VolumeFolders { get; } = OperatingSystem.IsMacOS() ? ["/Volumes"] : ["/mnt", "/media", "/run/media"];

        /// <summary>
        /// Besides empty names, "." and "..", a name holding '/' or NUL is refused, so a valid
        /// component always names exactly one entry in its parent folder.
        /// </summary>
        public virtual bool IsValidComponent(string component) =>
            !string.IsNullOrEmpty(component) && component is not "." and not ".." &&
            component.IndexOfAny(['/', '\0']) < 0;

        public virtual bool IsExecutableFile(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Any one of the three execute bits is enough: a file with mode 0711 or 0100 counts as
            // executable, one with mode 0644 does not.
            const UnixFileMode executable = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
            return (File.GetUnixFileMode(path) & executable) != 0;
        }

        public string Resolve(string absolutePath)
        {
            RequireAbsolute(absolutePath);
            // Both the root and the segments come from the same absolute path, and followLast is
            // true, so a link in the last position is also replaced by its target.
            return ResolveFrom(Path.GetPathRoot(absolutePath)!, Split(absolutePath), followLast: true, depth: 0);
        }

        public string ResolveEntry(string absolutePath)
        {
            RequireAbsolute(absolutePath);
            var full = Path.GetFullPath(absolutePath);
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(full));
            // Only the parent is resolved; the last name is appended as written, so a link there
            // stays a link. For example, "/a/link/" is trimmed to "/a/link", "/a" is resolved, and
            // "link" is appended. The parent is null only for a root, which is returned unchanged.
            return parent is null ? full : Path.Combine(Resolve(parent), Path.GetFileName(Path.TrimEndingDirectorySeparator(full)));
        }

        public string Parent(string absolutePath)
        {
            RequireAbsolute(absolutePath);
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(absolutePath));
            // For the root, GetDirectoryName returns null, so "/" answers itself as its own
            // parent.
            return Path.GetDirectoryName(full) ?? full;
        }

        private static void RequireAbsolute(string path)
        {
            ArgumentException.ThrowIfNullOrEmpty(path);
            if (!Path.IsPathFullyQualified(path))
            {
                throw new ArgumentException($"The path '{path}' is not absolute.", nameof(path));
            }
        }

        /// <summary>
        /// GetFullPath collapses "." and ".." before splitting, so "/a/./b/../c" yields ["a", "c"].
        /// Repeated separators leave no empty segments behind.
        /// </summary>
        private static string[] Split(string path) =>
            Path.GetFullPath(path)[Path.GetPathRoot(path)!.Length..]
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);

        private static string ResolveFrom(string current, string[] segments, bool followLast, int depth)
        {
            // The depth counts nested link resolutions, so a cycle such as a link pointing back at
            // itself ends with this IOException on the 41st level.
            if (depth > 40)
            {
                throw new IOException("Too many levels of symbolic links.");
            }

            for (var i = 0; i < segments.Length; i++)
            {
                var next = Path.Combine(current, segments[i]);
                // The file is tried first and the directory second, so Exists is true for either
                // kind of entry, and LinkTarget can be read for both.
                FileSystemInfo entry = new FileInfo(next);
                if (!entry.Exists)
                {
                    entry = new DirectoryInfo(next);
                }

                // A component is kept as written when it is missing, is not a link, or is the last
                // one while followLast is false.
                if (!entry.Exists || entry.LinkTarget is null || (i == segments.Length - 1 && !followLast))
                {
                    if (!entry.Exists)
                    {
                        // A missing component ends the walk: the rest cannot be links.
                        return Path.Combine([next, .. segments[(i + 1)..]]);
                    }

                    current = next;
                    continue;
                }

                var target = entry.LinkTarget;
                // A relative target is taken from the folder that holds the link: a link /a/l
                // pointing to "../b" resolves to /b.
                var absoluteTarget = Path.IsPathRooted(target) ? Path.GetFullPath(target) : Path.GetFullPath(Path.Combine(current, target));
                // The fully resolved target replaces current, and the loop goes on with the next
                // segment inside it.
                current = ResolveFrom(Path.GetPathRoot(absoluteTarget)!, Split(absoluteTarget), followLast: true, depth + 1);
            }

            return current;
        }
    }

    /// <summary>Windows paths: drive letters, '.exe' programs, no symbolic link walking beyond the full path.</summary>
    private sealed class WindowsPathRules : PosixPathRules
    {
        public override bool UsesDriveLetters => true;

        public override string ExecutableSuffix => ".exe";

        public override bool IsValidComponent(string component) =>
            !string.IsNullOrEmpty(component) && component is not "." and not ".." &&
            component.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        /// <summary>
        /// On Windows, only the extension decides, compared case-insensitively: "Tool.EXE" counts
        /// as a program, a script does not.
        /// </summary>
        public override bool IsExecutableFile(string path) =>
            File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }
}
