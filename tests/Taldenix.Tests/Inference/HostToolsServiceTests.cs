using System.Diagnostics;
using System.Text.Json;
using Taldenix.Inference.Connect.HostTools;
using Taldenix.LocalServices;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Inference;

public sealed class HostToolsServiceTests
{
    /// <summary>
    /// The runtime installs the service package beside the library and starts it with its launch
    /// arguments; a session registers its tools, the list comes back through the service, and a
    /// call is relayed to the registering session's handler and its answer returned.
    /// </summary>
    [Fact]
    public async Task TheServiceListsARegisteredSessionsToolsAndRelaysItsCalls()
    {
        using var scope = new ServiceScope();
        var package = Path.Combine(AppContext.BaseDirectory, HostToolsRuntime.PackageFolder);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await using var client = await HostToolsRuntime.ConnectAsync(package, new ServiceFolders(Path.Combine(scope.Root, "plugin"), null, true), timeout.Token);
        using var tools = JsonDocument.Parse("""{"tools":[{"name":"echo","inputSchema":{"type":"object"}}]}""");
        var seen = new List<string>();

        await using (await client.RegisterAsync("s1", tools.RootElement, (parameters, _) =>
        {
            seen.Add(parameters.GetProperty("name").GetString()!);
            return Task.FromResult(JsonSerializer.SerializeToElement(new { content = new[] { new { type = "text", text = "echoed" } } }));
        }, timeout.Token))
        {
            var listed = await client.ListAsync("s1", timeout.Token);
            Assert.Equal("echo", listed.GetProperty("tools")[0].GetProperty("name").GetString());
            var result = await client.CallAsync("s1", JsonSerializer.SerializeToElement(new { name = "echo", arguments = new { } }), timeout.Token);
            Assert.Equal("echoed", result.GetProperty("content")[0].GetProperty("text").GetString());
            Assert.Equal(["echo"], seen);
        }
        // An unregistered session has no tools to call.
        await Assert.ThrowsAnyAsync<Exception>(() => client.CallAsync("s1", JsonSerializer.SerializeToElement(new { name = "echo" }), timeout.Token));
    }

    /// <summary>
    /// Stopping where no service was ever set up returns without effect and creates nothing.
    /// </summary>
    [Fact]
    public async Task StoppingWhereNoServiceIsSetUpDoesNothing()
    {
        using var scope = new ServiceScope();
        var folder = Path.Combine(scope.Root, "plugin");
        await HostToolsRuntime.StopServiceAsync(Path.Combine(AppContext.BaseDirectory, HostToolsRuntime.PackageFolder), folder);
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// The MCP bridge, started as the Antigravity CLI starts it (session and folder in its
    /// environment), lists the session's tools from the service and relays a call to the session.
    /// </summary>
    [Fact]
    public async Task TheMcpBridgeServesTheSessionsToolsOverStdio()
    {
        using var scope = new ServiceScope();
        var folder = Path.Combine(scope.Root, "plugin");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await using var client = await HostToolsRuntime.ConnectAsync(Path.Combine(AppContext.BaseDirectory, HostToolsRuntime.PackageFolder), new ServiceFolders(folder, null, true), timeout.Token);
        using var tools = JsonDocument.Parse("""{"tools":[{"name":"echo","description":"Echoes.","inputSchema":{"type":"object"}}]}""");
        await using var registration = await client.RegisterAsync("s1", tools.RootElement, (_, _) =>
            Task.FromResult(JsonSerializer.SerializeToElement(new { content = new[] { new { type = "text", text = "echoed" } } })), timeout.Token);

        var transport = new ModelContextProtocol.Client.StdioClientTransport(new ModelContextProtocol.Client.StdioClientTransportOptions
        {
            Command = Path.Combine(AppContext.BaseDirectory, "hosttools", "mcp", "taldenix-host-tools-mcp"),
            EnvironmentVariables = new Dictionary<string, string?> { ["TALDENIX_HOST_TOOLS_SESSION"] = "s1", ["TALDENIX_HOST_TOOLS_FOLDER"] = folder },
        });
        await using var mcp = await ModelContextProtocol.Client.McpClient.CreateAsync(transport, cancellationToken: timeout.Token);
        Assert.Equal("echo", Assert.Single(await mcp.ListToolsAsync(cancellationToken: timeout.Token)).Name);
        var result = await mcp.CallToolAsync("echo", new Dictionary<string, object?>(), cancellationToken: timeout.Token);
        Assert.Equal("echoed", Assert.IsType<ModelContextProtocol.Protocol.TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    /// <summary>
    /// When the service cannot be reached, a tool call gets an error result, and the bridge still
    /// ends quietly when its client goes away.
    /// </summary>
    [Fact]
    public async Task TheMcpBridgeEndsQuietlyAfterItsConnectionFailed()
    {
        var toServer = new System.IO.Pipelines.Pipe();
        var toClient = new System.IO.Pipelines.Pipe();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var serving = HostToolsMcpServer.RunAsync(
            new ModelContextProtocol.Server.StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()),
            "s1", "/nowhere", _ => Task.FromException<HostToolsClient>(new IOException("No service.")), timeout.Token);
        await using (var mcp = await ModelContextProtocol.Client.McpClient.CreateAsync(
            new ModelContextProtocol.Protocol.StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()),
            cancellationToken: timeout.Token))
        {
            var result = await mcp.CallToolAsync("echo", new Dictionary<string, object?>(), cancellationToken: timeout.Token);
            Assert.True(result.IsError);
        }
        await toServer.Writer.CompleteAsync();
        await serving.WaitAsync(timeout.Token);
    }

    [Fact]
    public async Task TheServiceProgramRefusesAnIncompleteArgumentList()
    {
        var program = Path.Combine(AppContext.BaseDirectory, HostToolsRuntime.PackageFolder, "payload", "Taldenix.HostTools.Service");
        using var process = Process.Start(new ProcessStartInfo(program, ["--family", "Proprietary"]))!;
        await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
    }
}
