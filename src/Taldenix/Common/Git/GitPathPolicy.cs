namespace Taldenix.Common.Git;

/// <summary>
/// The outcome of a read access check.
/// </summary>
public enum GitPathAccess
{
    /// <summary>The policy refuses every access to the path.</summary>
    Refused,

    /// <summary>The path does not exist and the policy permits its creation.</summary>
    Absent,

    /// <summary>The path names a file or another entry that is not a directory.</summary>
    File,

    /// <summary>The path is a directory.</summary>
    Directory,
}

/// <summary>
/// Governs which paths the operations layer may read and write.
/// </summary>
public interface IGitPathPolicy
{
    /// <summary>
    /// Resolves a path to the canonical absolute form a check then compares against.
    /// </summary>
    /// <param name="path">The path to resolve.</param>
    /// <returns>The resolved path.</returns>
    string Resolve(string path);

    /// <summary>
    /// Reports whether the policy permits reading the resolved path and which kind it is.
    /// </summary>
    /// <param name="absolutePath">The resolved absolute path.</param>
    /// <param name="cancellationToken">The token that cancels the check.</param>
    /// <returns>The access outcome.</returns>
    ValueTask<GitPathAccess> GetReadAccessAsync(string absolutePath, CancellationToken cancellationToken);

    /// <summary>
    /// Confirms that every resolved path is writable, refusing before anything is written.
    /// </summary>
    /// <param name="absolutePaths">The resolved absolute paths.</param>
    /// <param name="cancellationToken">The token that cancels the check.</param>
    /// <returns>A task that completes when access is confirmed.</returns>
    ValueTask RequireWriteAsync(IReadOnlyList<string> absolutePaths, CancellationToken cancellationToken);

    /// <summary>
    /// Chooses the directory an unattached clone runs in. The repository destination itself
    /// may not exist yet.
    /// </summary>
    /// <param name="destination">The resolved clone destination.</param>
    /// <param name="cancellationToken">The token that cancels the check.</param>
    /// <returns>The directory the clone runs in.</returns>
    ValueTask<string> GetCloneWorkingDirectoryAsync(string destination, CancellationToken cancellationToken);
}
