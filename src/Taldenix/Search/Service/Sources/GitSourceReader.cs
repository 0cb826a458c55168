/*
 * Reads git repository data for search sources through one GitClient, after probing git once when
 * the reader is created. CreateAsync stores the probed capabilities, and each read path calls
 * RequireAvailable first, which throws an IOException carrying the diagnostic when git is
 * unavailable. Committed files are streamed by listing a commit's tree and reading each included
 * entry's bytes through a single blob reader. Standalone blob reads go through GitBlobReaders,
 * which keeps one reader per directory and drops it after a failed read.
 */
using System.Runtime.CompilerServices;
using Taldenix.Common.Git;

namespace Taldenix.Search.Service.Sources;

/// <summary>
/// Bundles the repository snapshot with its worktrees, local branches and remotes as gathered by
/// ReadInventoryAsync.
/// </summary>
internal sealed record GitInventory(
    GitRepositorySnapshot Repository,
    IReadOnlyList<GitWorktreeEntry> Worktrees,
    IReadOnlyList<GitBranchEntry> Branches,
    IReadOnlyList<GitRemoteInfo> Remotes);

/// <summary>
/// A tree entry paired with the blob bytes read for it.
/// </summary>
internal sealed record GitCommittedFile(GitTreeEntry Entry, byte[] Bytes);

internal sealed class GitSourceReader
{
    /// <summary>
    /// Built with an unrestricted path policy, its own repository locks and the configured read
    /// policy; GitBlobReaders also uses it through its owner.
    /// </summary>
    private readonly GitClient client;
    private readonly GitCapabilities capabilities;

    /// <summary>
    /// Private so instances come only from CreateAsync, which supplies the probed capabilities.
    /// </summary>
    private GitSourceReader(IGitProcessLauncher processes, GitCapabilities capabilities)
    {
        this.capabilities = capabilities;
        client = new GitClient(
            processes,
            UnrestrictedGitPathPolicy.Instance,
            new GitRepositoryLocks(),
            GitReadPolicy.Configured);
    }

    internal static async Task<GitSourceReader> CreateAsync(
        IGitProcessLauncher processes,
        string workingDirectory,
        CancellationToken token = default)
    {
        // The probe result is not checked here, so a reader can be created when git is unusable
        // and fails only on its first read.
        var capabilities = await GitVersion.ReadAsync(
                processes,
                workingDirectory,
                token)
            .ConfigureAwait(false);
        return new GitSourceReader(processes, capabilities);
    }

    internal Task<GitRepositorySnapshot?> ReadCheckoutAsync(
        string directory,
        CancellationToken token = default)
    {
        RequireAvailable();
        return client.InspectAsync(directory, token);
    }

    internal async Task<GitInventory?> ReadInventoryAsync(
        string directory,
        CancellationToken token = default)
    {
        RequireAvailable();
        var repository = await client
            .InspectAsync(directory, token)
            .ConfigureAwait(false);
        // A null snapshot means the directory was not inspected as a repository, so the three
        // remaining queries are skipped.
        if (repository is null)
        {
            return null;
        }

        // Worktrees, branches and remotes are read one after another, not concurrently.
        var worktrees = await client
            .ReadWorktreesAsync(directory, token)
            .ConfigureAwait(false);
        var branches = await client
            .ReadLocalBranchesAsync(directory, token)
            .ConfigureAwait(false);
        var remotes = await client
            .ReadRemotesAsync(directory, token)
            .ConfigureAwait(false);
        return new GitInventory(repository, worktrees, branches, remotes);
    }

    internal Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(
        string directory,
        string commitId,
        CancellationToken token = default)
    {
        RequireAvailable();
        // An empty folder string, whereas ReadCommittedFilesAsync passes the caller's folder.
        return client.ReadTreeAsync(new GitTreeRequest(directory, commitId, ""), token);
    }

    internal async IAsyncEnumerable<GitCommittedFile> ReadCommittedFilesAsync(
        string directory,
        string commitId,
        string folder,
        Func<GitTreeEntry, bool> include,
        long maximumBytes,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(include);
        RequireAvailable();
        var entries = await client
            .ReadTreeAsync(
                new GitTreeRequest(directory, commitId, folder),
                token)
            .ConfigureAwait(false);
        // One blob reader serves the whole enumeration and is disposed when it finishes or the
        // consumer stops early.
        await using var blobs = await client
            .OpenBlobReaderAsync(directory, token)
            .ConfigureAwait(false);
        foreach (var entry in entries)
        {
            // Checked per entry so a cancelled token stops the loop even when include skips many
            // entries without any awaited call.
            token.ThrowIfCancellationRequested();
            // The tree is read recursively, so every entry is a blob or a gitlink.
            if (!include(entry))
            {
                continue;
            }

            var bytes = await blobs
                .ReadAsync(entry.ObjectId, maximumBytes, token)
                .ConfigureAwait(false);
            yield return new GitCommittedFile(entry, bytes);
        }
    }

    internal async Task<byte[]> ReadBlobAsync(
        string directory,
        string objectId,
        long maximumBytes,
        CancellationToken token = default)
    {
        // A temporary GitBlobReaders gives this single read the same open-on-demand handling, with
        // availability checked only when a reader is opened.
        var blobs = OpenBlobs();
        try
        {
            return await blobs
                .ReadAsync(directory, objectId, maximumBytes, token)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs whether the read succeeds or throws, closing the reader opened for this call.
            await blobs.DisposeAsync();
        }
    }

    internal GitBlobReaders OpenBlobs()
    {
        return new GitBlobReaders(this);
    }

    private void RequireAvailable()
    {
        if (!capabilities.IsAvailable)
        {
            throw new IOException(capabilities.Diagnostic);
        }
    }

    // One open blob reader serves each checkout; a failed read discards it
    // so the next read opens a fresh one.
    internal sealed class GitBlobReaders : IAsyncDisposable
    {
        private readonly GitSourceReader owner;
        /// <summary>
        /// Ordinal keys, so directory strings that differ only in case or spelling get separate
        /// readers.
        /// </summary>
        private readonly Dictionary<string, GitBlobReader> open;

        public GitBlobReaders(GitSourceReader owner)
        {
            this.owner = owner;
            open = new Dictionary<string, GitBlobReader>(
                StringComparer.Ordinal);
        }

        internal async Task<byte[]> ReadAsync(
            string directory,
            string objectId,
            long maximumBytes,
            CancellationToken token)
        {
            // Availability is checked only when a new reader must be opened, not on reuse.
            if (!open.TryGetValue(directory, out var reader))
            {
                owner.RequireAvailable();
                open[directory] = reader = await owner.client
                    .OpenBlobReaderAsync(directory, token)
                    .ConfigureAwait(false);
            }

            try
            {
                return await reader
                    .ReadAsync(objectId, maximumBytes, token)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Removed before disposal so the next read for this directory opens a fresh
                // reader; the original exception is then rethrown.
                open.Remove(directory);
                await reader.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var reader in open.Values)
            {
                await reader
                    .DisposeAsync()
                    .ConfigureAwait(false);
            }

            // Cleared after disposal so a later ReadAsync opens new readers instead of reusing
            // disposed ones.
            open.Clear();
        }
    }
}
