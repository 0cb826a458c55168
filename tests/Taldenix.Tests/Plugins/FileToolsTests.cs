/*
 * Runs the agentic file tools from their loaded packages on temporary folders and checks the
 * structured results. Read and files_read come from the files package, ls from file-operations,
 * and grep and files_search from search, all through RunAsync. DiskScope is an IFileScope over a
 * folder on disk that answers the read members and throws from the write, move and copy members.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>The agentic file tools (read, files_read, ls, grep, files_search), each from its package as the host loads it.</summary>
public sealed class FileToolsTests
{
    /// <summary>The files of one folder on disk, as a conversation's file scope shows them (only what read asks).</summary>
    internal sealed class DiskScope(string root) : IFileScope
    {
        /// <summary>
        /// Only the root is filled in; the other snapshot values stay at default and empty.
        /// </summary>
        public Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(new FileScopeSnapshot(root, default, []));
        /// <summary>
        /// A file reports its length and a folder reports none. A path that is neither resolves to
        /// null rather than throwing.
        /// </summary>
        public Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(
            File.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.File, new FileInfo(path).Length, null)
            : Directory.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.Directory, null, null) : null!);
        public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult<Stream>(File.OpenRead(path));
        public Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// Info for every entry is fetched at once and returned in the order
        /// Directory.EnumerateFileSystemEntries yields, which is not guaranteed to be sorted.
        /// </summary>
        public async Task<IReadOnlyList<FileEntry>> ListAsync(string directory, CancellationToken cancellationToken = default) =>
            [.. await Task.WhenAll(Directory.EnumerateFileSystemEntries(directory).Select(entry => GetInfoAsync(entry, cancellationToken)))];
        public Task WriteAsync(string path, Stream content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task WriteAsync(string path, ReadOnlyMemory<byte> content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// The watch is granted at once and its snapshot always reports Watching for the requested
        /// path.
        /// </summary>
        public Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default) => Task.FromResult(Remote.RemoteFake.Of<IFileWatch>(
            ("GetSnapshotAsync", _ => Task.FromResult(new FileWatchSnapshot(Guid.NewGuid(), 1, request.Path, FileWatchState.Watching, false)))));
        public Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(IReadOnlyList<ConditionalFileWrite> writes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> CopyAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> SetModeAsync(string path, UnixFileMode mode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>The tool of the package loaded by the host, run as an agent run finds it, on <paramref name="root"/>.</summary>
    private static async Task<JsonElement> RunAsync(string root, string id, string toolId, string input) =>
        (await WorkflowToolsTests.RunAsync(id, toolId, root, input)).StructuredContent!.Value;

    /// <summary>
    /// batch picks files_read, which takes a list of items, over read, which takes one path.
    /// </summary>
    private static Task<JsonElement> ReadAsync(string root, bool batch, string input) =>
        RunAsync(root, "taldenix.agentic.files", batch ? "files_read" : "read", input);

    [Fact]
    public async Task ReadReturnsTheRequestedLinesWithTheFilesHash()
    {
        var root = Directory.CreateTempSubdirectory("read-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "notes.txt"), "one\ntwo\nthree\nfour\n");
        // offset counts lines from 1. On one, two, three, four, an offset of 2 with a limit of 2
        // returns two and three and stops before four.
        var read = await ReadAsync(root, false, """{"path":"notes.txt","offset":2,"limit":2}""");
        var text = read.GetRawText();
        Assert.Equal("succeeded", read.GetProperty("status").GetString());
        Assert.Contains("two", text);
        Assert.Contains("three", text);
        Assert.DoesNotContain("four", text);
        // The hash is the lower-case hex SHA-256 of the whole file, not of the lines returned.
        Assert.Contains(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "notes.txt")))), text);
    }

    [Fact]
    public async Task FilesReadRefusesAFolderAndStillReadsTheOtherItems()
    {
        var root = Directory.CreateTempSubdirectory("read-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        await File.WriteAllTextAsync(Path.Combine(root, "a.txt"), "alpha\n");
        // The folder among the items is refused on its own, the file is still read, and the mix is
        // reported as partial.
        var read = await ReadAsync(root, true, """{"items":[{"path":"src"},{"path":"a.txt"}]}""");
        var items = read.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("status").GetString()).ToArray();
        // Item statuses come back in request order.
        Assert.Equal(["refused", "succeeded"], items);
        Assert.Equal("partial", read.GetProperty("status").GetString());
    }

    [Fact]
    public async Task LsListsAFolderAndRefusesAFile()
    {
        var root = Directory.CreateTempSubdirectory("ls-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        await File.WriteAllTextAsync(Path.Combine(root, "readme.md"), "hi");
        // An empty input lists the root of the scope.
        var listed = await RunAsync(root, "taldenix.agentic.file-operations", "ls", "{}");
        Assert.Equal("succeeded", listed.GetProperty("status").GetString());
        Assert.Contains("readme.md", listed.GetRawText());
        Assert.Contains("src", listed.GetRawText());
        // ls on a file is refused rather than listed.
        var refused = await RunAsync(root, "taldenix.agentic.file-operations", "ls", """{"path":"readme.md"}""");
        Assert.Equal("refused", refused.GetProperty("status").GetString());
    }

    [Fact]
    public async Task GrepFindsMatchesOutsideExcludedFoldersAndFilesSearchListsGlobbedPaths()
    {
        var root = Directory.CreateTempSubdirectory("grep-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        await File.WriteAllTextAsync(Path.Combine(root, "src", "a.cs"), "class A {}\n// find the Needle here\n");
        await File.WriteAllTextAsync(Path.Combine(root, "notes.txt"), "no match\n");
        await File.WriteAllTextAsync(Path.Combine(root, "bin", "b.cs"), "Needle in a build output\n");

        // ignore_case lets needle match Needle. bin/b.cs contains it too, yet only src/a.cs is
        // found, so grep skips bin unless asked.
        var grep = await RunAsync(root, "taldenix.agentic.search", "grep", """{"pattern":"needle","ignore_case":true}""");
        var found = grep.GetProperty("data");
        var match = Assert.Single(found.GetProperty("matches").EnumerateArray());
        Assert.EndsWith("a.cs", match.GetProperty("path").GetString());
        // count agrees with the single match, and complete says the search was not cut short.
        Assert.Equal(1, found.GetProperty("count").GetInt64());
        Assert.True(found.GetProperty("complete").GetBoolean());

        // includeExcluded brings bin back, so both .cs files are listed, with b.cs from bin
        // expected before a.cs from src.
        var paths = await RunAsync(root, "taldenix.agentic.search", "files_search", """{"globs":["*.cs"],"includeExcluded":true}""");
        Assert.Equal(["b.cs", "a.cs"], paths.GetProperty("data").GetProperty("paths").EnumerateArray().Select(path => Path.GetFileName(path.GetProperty("path").GetString())).ToArray());
    }
}
