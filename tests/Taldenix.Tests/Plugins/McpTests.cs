using System.Diagnostics;
using System.Text.Json;
using Taldenix.Agent.Plugins.Mcp;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>The MCP plugin's client against the stand-in server (stubs/McpServer), started over stdio as the runtime starts one.</summary>
public sealed class McpTests
{
    /// <summary>A child process as the host's process access hands it to the plugin (only the streams and stops the transport uses).</summary>
    private sealed class ChildProcess(Process process) : IProcessSession
    {
        public Stream StandardInput => process.StandardInput.BaseStream;
        public Stream StandardOutput => process.StandardOutput.BaseStream;
        public Stream StandardError => process.StandardError.BaseStream;
        public IPseudoTerminal Terminal => throw new NotSupportedException();
        public Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public async Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            await process.WaitForExitAsync(cancellationToken);
            return new(process.ExitCode, DateTimeOffset.UtcNow);
        }
        public Task RequestStopAsync(CancellationToken cancellationToken = default) { process.Kill(); return Task.CompletedTask; }
        public Task ForceStopAsync(CancellationToken cancellationToken = default) { process.Kill(true); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { process.Dispose(); return ValueTask.CompletedTask; }
    }

    private sealed class Runtime(McpRuntimeDefinition definition, McpRuntimeCatalogs catalogs) : IMcpResourceRuntime
    {
        public McpRuntimeDefinition Definition => definition;
        public McpRuntimeCatalogs Catalogs => catalogs;
        public Task<McpRuntimeCatalogs> ConnectAsync(CancellationToken cancellationToken) => Task.FromResult(catalogs);
    }

    private static async Task<McpConnection> ConnectAsync(string notes)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        string server = Directory.GetFiles(Path.Combine(root, "stubs", "McpServer", "bin"), "mcp-server-stand-in.dll", SearchOption.AllDirectories).First();
        ProcessStartInfo start = new("dotnet", [server])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        start.Environment["NOTES_FOLDER"] = notes;
        McpDiagnostics diagnostics = new((_, _) => ValueTask.CompletedTask, (_, _) => { }, null, null, "stand-in");
        return await McpConnection.ConnectAsync(new McpStdioTransport(new ChildProcess(Process.Start(start)!), diagnostics.CaptureAsync),
            new McpTimeouts(), "1.0.0", CancellationToken.None, "stand-in", new McpClientRequests(new McpClientCapabilities(Roots: false)), diagnostics);
    }

    [Fact]
    public async Task AServersToolIsListedAndCalledThroughItsHandler()
    {
        await using McpConnection connection = await ConnectAsync(Directory.CreateTempSubdirectory("mcp-").FullName);
        Assert.Equal("mcp-server-stand-in", connection.ServerInfoName);
        McpTool add = Assert.Single(await connection.ListToolsAsync(CancellationToken.None), tool => tool.Name == "add");
        Assert.Contains("Adds", add.Description);

        AgentToolResult result = await new McpToolHandler(_ => Task.FromResult(connection), "add")
            .ExecuteAsync(JsonElement.Parse("""{"a":2,"b":40}"""), null!, CancellationToken.None);
        Assert.False(result.Failed);
        Assert.Equal("42", Assert.IsType<ToolTextContent>(Assert.Single(result.Content)).Text);

        // A call the server refuses comes back as the protocol error it sent.
        await Assert.ThrowsAsync<McpProtocolException>(() => connection.CallAsync("missing", JsonElement.Parse("{}"), CancellationToken.None));
    }

    [Fact]
    public async Task McpResourcesReadsATemplatedResourceAndRefusesAUriTheServerDoesNotOffer()
    {
        string notes = Directory.CreateTempSubdirectory("mcp-").FullName;
        await File.WriteAllTextAsync(Path.Combine(notes, "readme.txt"), "the notes of this project");
        await using McpConnection connection = await ConnectAsync(notes);
        ConversationOwner owner = new(Guid.NewGuid());
        McpServerConfig config = new("notes", "dotnet", [], new Dictionary<string, string>());
        McpRuntimeDefinition definition = new("notes/1", "notes-id", "stamp", "user", Guid.NewGuid(), owner, ConversationKind.Session, notes, config);
        McpRuntimeCatalogs catalogs = new(1, connection, connection.Capabilities, McpCatalog<McpResource>.Empty,
            new(1, await connection.ListResourceTemplatesAsync(CancellationToken.None)), McpCatalog<McpPrompt>.Empty);
        await using McpResourceService resources = new(null!, () => [new Runtime(definition, catalogs)], CancellationToken.None);

        (_, JsonElement? read) = await resources.ExecuteAsync(JsonElement.Parse("""
            {"action":"read","server":"notes-id","uriTemplate":"notes://{name}","arguments":{"name":"readme"}}
            """), owner, CancellationToken.None);
        ToolResourceContent content = Assert.IsType<ToolResourceContent>(Assert.Single(McpResourceService.MapRead(read!.Value).Content));
        Assert.Equal("the notes of this project", Assert.IsType<ToolResourceText>(content.Body).Text);

        await Assert.ThrowsAsync<AgentToolExecutionException>(() => resources.ExecuteAsync(
            JsonElement.Parse("""{"action":"read","server":"notes-id","uri":"file:///etc/passwd"}"""), owner, CancellationToken.None));
    }
}
