/*
 * Resolves a project, session or worker owner to its file scope, finds the Git repository holding
 * a path, and builds a request for one or two versions of that file. Each public method first
 * calls RequestAsync, then passes the request to GitDocumentReader for text, PDF bytes, or both
 * texts to diff. Bad input or a missing workspace, directory or repository ends in an IOException
 * or ArgumentException.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Git.Contracts;
using Taldenix.Agent.Common.UI.Code;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>The host's Git actions over its own file connection, for owners that have no plugin inside.</summary>
internal sealed class RemoteGitFileReads(IFileAccess files, IGitAccess git) : IRemoteGitFileReads
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268435456 bytes, passed as the size limit to ReadBytesAsync.
    /// </summary>
    private const long PdfByteBudget = 268435456L;

    /// <summary>Sides resolve in the host, against its own files and repositories, and never mutate project state.</summary>
    public async Task<string> ReadTextAsync(
        HostScopeTarget owner, string path, FileVersion version, CancellationToken cancellationToken)
    {
        var (scope, request) = await RequestAsync(owner, path, version, null, cancellationToken).ConfigureAwait(false);
        var document = await GitDocumentReader.ReadAsync(request, git, scope, owner, cancellationToken).ConfigureAwait(false);
        // A reader diagnostic becomes an exception, so callers get text or a throw, never both.
        if (document.Diagnostic is { } diagnostic) throw new IOException(diagnostic);
        return document.NewText;
    }

    /// <summary>256 megabytes bound the read.</summary>
    public async Task<byte[]> ReadPdfAsync(
        HostScopeTarget owner, string path, FileVersion version, CancellationToken cancellationToken)
    {
        var (scope, request) = await RequestAsync(owner, path, version, null, cancellationToken).ConfigureAwait(false);
        // With no baseline, only the content version is requested, as the New side.
        var side = request.New;
        // A null result from the reader means the file is absent in that version.
        return await GitDocumentReader.ReadBytesAsync(
            request, side, git, Path.Combine(request.Worktree, request.Path),
            PdfByteBudget, scope, owner, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("The file is not in that version.");
    }

    /// <summary>One operation: both sides, names, and the diff of both line lists.</summary>
    public async Task<RemoteFileComparison> CompareAsync(
        HostScopeTarget owner, string path, FileVersion content, FileVersion? baseline, CancellationToken cancellationToken)
    {
        var (scope, request) = await RequestAsync(owner, path, content, baseline, cancellationToken).ConfigureAwait(false);
        var document = await GitDocumentReader.ReadAsync(request, git, scope, owner, cancellationToken).ConfigureAwait(false);
        if (document.Diagnostic is { } diagnostic) throw new IOException(diagnostic);
        var oldLines = TextLine.Split(document.OldText); var newLines = TextLine.Split(document.NewText);
        var diff = TextDiff.Compute(oldLines, newLines, cancellationToken);
        // The two flags record whether each side's text was null, which separates a missing side
        // from an empty file.
        return new RemoteFileComparison(
            document.OldLabel, document.NewLabel, document.OldText is null, document.NewText is null, diff);
    }

    private async Task<(IFileScope Scope, GitDocumentRequest Request)> RequestAsync(
        HostScopeTarget owner, string path, FileVersion content, FileVersion? baseline, CancellationToken cancellationToken)
    {
        // An unknown owner kind throws here, before any lookup is awaited.
        var home = owner.Kind switch
        {
            HostScopeKind.Project => files.ForProjectAsync(owner.Id, cancellationToken),
            HostScopeKind.Session => files.ForSessionAsync(owner.Id, cancellationToken),
            HostScopeKind.Worker => files.ForWorkerAsync(owner.Id, cancellationToken),
            _ => throw new ArgumentException("Unknown file owner.", nameof(owner))
        };
        var scope = await home.ConfigureAwait(false)
            ?? throw new IOException("The original file workspace is unavailable.");
        var directory = (await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory
            ?? throw new IOException("The file owner has no working directory.");
        // A relative path is resolved against the owner's working directory, so "src/a.cs" under
        // "/w" becomes "/w/src/a.cs"; a rooted path is only normalized.
        var full = Path.GetFullPath(path, directory);
        // The result is discarded; the call is awaited before Git is asked.
        await scope.GetInfoAsync(full, cancellationToken).ConfigureAwait(false);
        var repository = await git.InspectAsync(owner, Path.GetDirectoryName(full)!, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("The file is not in a Git repository.");
        var repo = repository.WorktreePath;
        // With repository root "/w", "/w/src/a.cs" becomes "src/a.cs", and Windows backslashes
        // become the forward slashes Git paths use.
        var repoPath = Path.GetRelativePath(repo, full).Replace(Path.DirectorySeparatorChar, '/');
        // The worktree path fills both of the first two arguments, and a null baseline leaves the
        // old side null.
        return (scope, new GitDocumentRequest(repo, repo, repoPath, baseline is null ? null : Side(baseline, repoPath), Side(content, repoPath), GitView.Changes));
    }

    /// <summary>
    /// A commit version needs a non-blank Reference; any other kind string throws.
    /// </summary>
    private static GitSide Side(FileVersion version, string path) => version.Kind switch
    {
        "worktree" => new WorkingTreeSide(),
        "index" => new IndexSide(path),
        "commit" when !string.IsNullOrWhiteSpace(version.Reference) => new CommitSide(version.Reference!, path),
        _ => throw new ArgumentException("Version must be worktree, index, or commit with a reference.", nameof(version))
    };
}
