namespace Taldenix.Common.Git;

/// <summary>
/// A path policy that grants every absolute path, for the tool's own entry points.
/// </summary>
public sealed class UnrestrictedGitPathPolicy : IGitPathPolicy
{
    private UnrestrictedGitPathPolicy()
    {
    }

    /// <summary>
    /// Gets the shared unrestricted policy.
    /// </summary>
    public static UnrestrictedGitPathPolicy Instance { get; } = new();

    /// <inheritdoc />
    public string Resolve(string path)
    {
        // An empty path would make GetFullPath resolve to nothing meaningful, so it is rejected up
        // front.
        ArgumentException.ThrowIfNullOrEmpty(path);
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The path root is the drive or UNC share on Windows and "/" on POSIX.
        string root = Path.GetPathRoot(full)
            ?? throw new ArgumentException("Path resolution requires an absolute path.", nameof(path));
        // Splitting after the root keeps the drive or share prefix intact, so each segment is
        // joined back onto a real root.
        string[] segments = full[root.Length..].Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < segments.Length; index++)
        {
            // Each step checks one more segment on top of the already resolved prefix, so links in
            // earlier segments are already followed.
            string candidate = Path.Join(root, segments[index]);
            if (!Path.Exists(candidate))
            {
                // The rest of the path does not exist yet, so none of it can be a link.
                return Path.Join([root, .. segments[index..]]);
            }

            // With returnFinalTarget, a chain of links yields its last target, or null when the
            // candidate is not a link.
            FileSystemInfo? target = File.ResolveLinkTarget(candidate, returnFinalTarget: true);
            // A symbolic link target can name another absolute path, so continue from the
            // resolved target instead of joining it onto the canonical path.
            root = target is null ? candidate : Resolve(target.FullName);
        }

        // When every segment exists, root has accumulated the fully resolved path.
        return root;
    }

    /// <inheritdoc />
    public ValueTask<GitPathAccess> GetReadAccessAsync(string absolutePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Directories are checked first because NamedPathExists may also report true for them.
        if (Directory.Exists(absolutePath))
        {
            return ValueTask.FromResult(GitPathAccess.Directory);
        }

        return ValueTask.FromResult(GitPathChecks.NamedPathExists(absolutePath)
            ? GitPathAccess.File : GitPathAccess.Absent);
    }

    /// <inheritdoc />
    public ValueTask RequireWriteAsync(IReadOnlyList<string> absolutePaths, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every path is writable under this policy, so only cancellation can stop the call.
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<string> GetCloneWorkingDirectoryAsync(string destination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A destination at a filesystem root has no parent and is rejected.
        string? parent = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("A clone destination needs a parent directory.", nameof(destination));
        while (!Directory.Exists(parent))
        {
            // The first existing directory above the destination serves as the working directory.
            parent = Path.GetDirectoryName(parent)
                ?? throw new DirectoryNotFoundException("No directory above the clone destination exists.");
        }

        return ValueTask.FromResult(parent);
    }
}
