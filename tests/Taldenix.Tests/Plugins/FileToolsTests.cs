using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugins.AgenticFileOperations;
using Taldenix.Agent.Plugins.AgenticFiles;
using Taldenix.Agent.Plugins.AgenticSearch;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class FileToolsTests
{
    /// <summary>The files of one folder on disk, as a conversation's file scope shows them (only what read asks).</summary>
    internal sealed class DiskScope(string root) : IFileScope
    {
        public Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(new FileScopeSnapshot(root, default, []));
        public Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(
            File.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.File, new FileInfo(path).Length, null)
            : Directory.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.Directory, null, null) : null!);
        public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult<Stream>(File.OpenRead(path));
        public Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public async Task<IReadOnlyList<FileEntry>> ListAsync(string directory, CancellationToken cancellationToken = default) =>
            [.. await Task.WhenAll(Directory.EnumerateFileSystemEntries(directory).Select(entry => GetInfoAsync(entry, cancellationToken)))];
        public Task WriteAsync(string path, Stream content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task WriteAsync(string path, ReadOnlyMemory<byte> content, FileWriteOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default) => Task.FromResult(Remote.RemoteFake.Of<IFileWatch>(
            ("GetSnapshotAsync", _ => Task.FromResult(new FileWatchSnapshot(Guid.NewGuid(), 1, request.Path, FileWatchState.Watching, false)))));
        public Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(IReadOnlyList<ConditionalFileWrite> writes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> CopyAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FileOperationOutcome> SetModeAsync(string path, UnixFileMode mode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class AllowAll : IToolOperationPolicy
    {
        public Task<OperationDecision> CheckAsync(ToolOperationIntent intent, CancellationToken cancellationToken = default) => Task.FromResult(new OperationDecision(true));
    }

    private static readonly ToolImplementation Files = new("taldenix.agentic.files", Guid.NewGuid());

    private static Task<JsonElement> ReadAsync(string root, bool batch, string input) =>
        RunAsync(root, input, services => new ReadTool(services, new PdfLimit(null!), batch));

    private static async Task<JsonElement> RunAsync(string root, string input, Func<FilesServices, IAgentToolHandler> tool)
    {
        var context = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Guid.NewGuid(), null,
            new DiskScope(root), new ExecutionPolicy(PermissionMode.ReadOnly, CommandSandboxLevel.ReadOnly, false, []), null!, null!)
        { OperationPolicy = new AllowAll() };
        var services = new FilesServices(Files, new CursorStore(CursorStoreLimits.Default, TimeProvider.System), TimeProvider.System);
        var result = await tool(services).ExecuteAsync(JsonElement.Parse(input), context, CancellationToken.None);
        return result.StructuredContent!.Value;
    }

    [Fact]
    public async Task ReadReturnsTheRequestedLinesWithTheFilesHash()
    {
        var root = Directory.CreateTempSubdirectory("read-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "notes.txt"), "one\ntwo\nthree\nfour\n");
        var read = await ReadAsync(root, false, """{"path":"notes.txt","offset":2,"limit":2}""");
        var text = read.GetRawText();
        Assert.Equal("succeeded", read.GetProperty("status").GetString());
        Assert.Contains("two", text);
        Assert.Contains("three", text);
        Assert.DoesNotContain("four", text);
        Assert.Contains(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "notes.txt")))), text);
    }

    [Fact]
    public async Task FilesReadRefusesAFolderAndStillReadsTheOtherItems()
    {
        var root = Directory.CreateTempSubdirectory("read-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        await File.WriteAllTextAsync(Path.Combine(root, "a.txt"), "alpha\n");
        var read = await ReadAsync(root, true, """{"items":[{"path":"src"},{"path":"a.txt"}]}""");
        var items = read.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("status").GetString()).ToArray();
        Assert.Equal(["refused", "succeeded"], items);
        Assert.Equal("partial", read.GetProperty("status").GetString());
    }

    [Fact]
    public async Task LsListsAFolderAndRefusesAFile()
    {
        var root = Directory.CreateTempSubdirectory("ls-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        await File.WriteAllTextAsync(Path.Combine(root, "readme.md"), "hi");
        var listed = await RunAsync(root, "{}", services => new ListTool(services));
        Assert.Equal("succeeded", listed.GetProperty("status").GetString());
        Assert.Contains("readme.md", listed.GetRawText());
        Assert.Contains("src", listed.GetRawText());
        var refused = await RunAsync(root, """{"path":"readme.md"}""", services => new ListTool(services));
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

        var grep = await RunAsync(root, """{"pattern":"needle","ignore_case":true}""", services => new GrepTool(services));
        var found = grep.GetProperty("data");
        var match = Assert.Single(found.GetProperty("matches").EnumerateArray());
        Assert.EndsWith("a.cs", match.GetProperty("path").GetString());
        Assert.Equal(1, found.GetProperty("count").GetInt64());
        Assert.True(found.GetProperty("complete").GetBoolean());

        var paths = await RunAsync(root, """{"globs":["*.cs"],"includeExcluded":true}""", services => new FilesSearchTool(services));
        Assert.Equal(["b.cs", "a.cs"], paths.GetProperty("data").GetProperty("paths").EnumerateArray().Select(path => Path.GetFileName(path.GetProperty("path").GetString())).ToArray());
    }
}
