/*
 * Bundles the Git client, path policy and file scope for one call. When a folder root is given, it
 * confines repositories and content paths to that root. The context owns the managed scope and
 * disposes it together with itself.
 */
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Git;

internal sealed class GitCallContext(
    GitClient client,
    ScopeGitPathPolicy paths,
    IFileScope files,
    IManagedFileScope owned,
    string? folderRoot) : IDisposable
{
    internal const string Outside = "The repository or file is outside the selected Git folder.";
    /// <summary>
    /// The root is resolved once, at construction; a null root turns every containment check into a
    /// no-op.
    /// </summary>
    private readonly string? root = folderRoot is null ? null : paths.Resolve(folderRoot);
    internal GitClient Client { get; } = client;
    internal ScopeGitPathPolicy Paths { get; } = paths;
    internal IFileScope Files { get; } = files;

    internal async Task<GitRepositoryLocation> RequireRepositoryAsync(
        string directory, CancellationToken cancellationToken)
    {
        // When no repository is found, a call limited to a folder reports this as being outside
        // the folder rather than as a missing working tree.
        var repository = await Client.LocateAsync(directory, cancellationToken).ConfigureAwait(false)
            ?? throw (root is null
                ? (Exception)new DirectoryNotFoundException("The directory is not inside a Git working tree.")
                : new UnauthorizedAccessException(Outside));
        RequireInside(repository.WorktreePath);
        return repository;
    }

    internal string RequireContentPath(string worktree, string relativePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(relativePath);
        // GetFullPath collapses dot segments before the check, so worktree /r with relative path
        // ../x becomes /x and is refused under root /r. The check uses the resolved path, but the
        // unresolved full path is what gets returned.
        var path = Path.GetFullPath(Path.Combine(worktree, relativePath));
        RequireInside(Paths.Resolve(path));
        return path;
    }

    internal void RequireInside(string path)
    {
        if (root is not null && !PathContainment.IsWithin(path, root))
            throw new UnauthorizedAccessException(Outside);
    }

    public void Dispose() => owned?.Dispose();
}
