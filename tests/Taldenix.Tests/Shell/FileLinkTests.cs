/*
 * Writes three files into a temporary folder, two of them named App.cs, and starts a
 * WorkspaceFileIndex over a FolderScope that exposes that folder. Once the index has loaded,
 * FileReferenceResolver resolves parsed link text against the scope and the index. A unique name
 * is Found even with a line number attached, and a shared name is Ambiguous with both relative
 * paths as matches. A path that picks one of the shared files is Found, and an absent name is
 * NotFound.
 */
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.Shell;

/// <summary>A transcript's file link resolves against the indexed workspace: one file opens, a shared name offers its files.</summary>
public sealed class FileLinkTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("links-").FullName;

    /// <summary>
    /// The path rules come from the SDK platform and are installed in the constructor, which xUnit
    /// runs once per test, before any link is parsed.
    /// </summary>
    public FileLinkTests() => PathRules.Use(SdkPlatform.CreatePathRules());

    public void Dispose() => Directory.Delete(root, true);

    // The session's file scope over a real folder; the index lists it and asks it about each candidate.
    private sealed class FolderScope(string root) : IFileScope
    {
        /// <summary>
        /// The snapshot roots the scope at the temporary folder with a single root and the default
        /// permission mode.
        /// </summary>
        public Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new FileScopeSnapshot(root, default, [new FileRoot(root, true)]));

        public Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default) =>
            Task.FromResult(Entry(new FileInfo(path)));

        /// <summary>
        /// The listing is materialised straight away, so an enumeration error surfaces when
        /// ListAsync is called, not while the caller iterates.
        /// </summary>
        public Task<IReadOnlyList<FileEntry>> ListAsync(string directory, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<FileEntry>>([.. new DirectoryInfo(directory).EnumerateFileSystemInfos().Select(Entry)]);

        /// <summary>
        /// Watching throws, so the scope never supplies change events; the test learns about the
        /// first load through FilesChanged or IsReady instead.
        /// </summary>
        public Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("No watch here.");

        /// <summary>
        /// The kind is decided by asking the file system again: a directory first, then a file,
        /// otherwise Other. The two trailing nulls leave the remaining entry fields unset.
        /// </summary>
        private static FileEntry Entry(FileSystemInfo info) => new(info.FullName, info.Name,
            Directory.Exists(info.FullName) ? FileEntryKind.Directory : File.Exists(info.FullName) ? FileEntryKind.File : FileEntryKind.Other, null, null);

        /// <summary>
        /// The remaining IFileScope members throw, so any content read, write, move or copy through
        /// this scope fails the test.
        /// </summary>
        public Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task WriteAsync(string path, Stream content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task WriteAsync(string path, ReadOnlyMemory<byte> content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(IReadOnlyList<ConditionalFileWrite> writes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> CopyAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> SetModeAsync(string path, UnixFileMode mode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_link_opens_the_one_file_it_names_offers_a_shared_name_and_reports_an_absent_file()
    {
        foreach (var file in new[] { "src/App.cs", "docs/App.cs", "lib/Only.cs" })
        {
            // Creates src, docs or lib before each file is written into it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "x");
        }
        var scope = new FolderScope(root);
        // The handler is attached only after StartAsync returns, so a load that already finished
        // would never raise it. Checking IsReady covers that case, and the ten-second wait fails
        // the test rather than letting it hang.
        var loaded = new TaskCompletionSource();
        var index = await WorkspaceFileIndex.StartAsync(scope, root);
        index.FilesChanged += (_, _) => loaded.TrySetResult();
        if (!index.IsReady) await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The result of Parse is marked non-null because every link used here is expected to
        // parse.
        async Task<FileReferenceResolution> Resolve(string link) =>
            await FileReferenceResolver.ResolveAsync(scope, index, FileReference.Parse(link)!, CancellationToken.None);

        var only = await Resolve("Only.cs:12");
        Assert.Equal(FileReferenceResolutionKind.Found, only.Kind);
        Assert.Equal(Path.Combine(root, "lib", "Only.cs"), only.Found!.Path);

        var shared = await Resolve("App.cs");
        Assert.Equal(FileReferenceResolutionKind.Ambiguous, shared.Kind);
        // Backslashes are turned into slashes so the expected paths hold on Windows too, and Order
        // sorts the matches because their order is not part of the contract.
        Assert.Equal(new[] { "docs/App.cs", "src/App.cs" }, shared.Matches.Select(match => match.RelativePath.Replace('\\', '/')).Order());

        Assert.Equal(FileReferenceResolutionKind.Found, (await Resolve("src/App.cs")).Kind);
        Assert.Equal(FileReferenceResolutionKind.NotFound, (await Resolve("Missing.cs")).Kind);
        // The index is disposed before Dispose deletes the folder it was reading.
        await index.DisposeAsync();
    }
}
