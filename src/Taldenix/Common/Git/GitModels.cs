/*
 * Plain records carrying requests and results for repository diffs, reads of one file at a
 * reference, and folder tree listings. The diff and file-content results hold a stream, so they
 * implement IAsyncDisposable: whoever receives one owns the stream and disposes it by disposing
 * the record.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Taldenix.Common.Git;

public sealed record GitDiffRequest(
    string RepositoryPath,
    GitComparison Comparison,
    IReadOnlyList<string>? Paths = null);

public sealed record GitChangedFile(
    string Path,
    string? OriginalPath,
    bool IsBinary,
    bool IsRename);

public sealed record GitDiffResult(
    GitComparison ResolvedComparison,
    IReadOnlyList<GitChangedFile> Files,
    Stream Patch) : IAsyncDisposable
{
    /// <summary>
    /// Disposing the result closes the patch stream, so the patch must be read first.
    /// </summary>
    public ValueTask DisposeAsync() => this.Patch.DisposeAsync();
}

public sealed record GitFileAtCommitRequest(
    string RepositoryPath,
    string Reference,
    string Path,
    long MaximumBytes);

public sealed record GitFileContent(
    string CommitId,
    bool Present,
    string? Mode,
    Stream? Content) : IAsyncDisposable
{
    /// <summary>
    /// A result without content, such as an absent file, has nothing to release and completes at
    /// once.
    /// </summary>
    public ValueTask DisposeAsync() =>
        this.Content?.DisposeAsync() ?? ValueTask.CompletedTask;
}

public sealed record GitTreeRequest(
    string RepositoryPath,
    string CommitId,
    string Folder);

public sealed record GitTreeEntry(
    string Path,
    GitEntryKind Kind,
    string Mode,
    string ObjectId,
    long? Length);
