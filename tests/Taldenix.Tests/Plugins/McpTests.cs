/*
 * Tests the MCP plugin against a real server process, found by StandIn and started through dotnet
 * over stdio. ConnectAsync starts that server with NOTES_FOLDER set to a temp folder and returns
 * an open connection. The tests use the connection directly, through McpToolHandler,
 * McpResourceService and McpCatalogCache, and inside a full McpServerRuntime whose host services
 * are faked with BuildToolTests.Host. The servers-service tests load McpPlugin with fakes and edit
 * a project's .mcp.json. The last test goes through the program's startup and the host's tool
 * path. Every test starts its own server process.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Mcp;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>The MCP plugin's client against the stand-in server (stubs/McpServer), started over stdio as the runtime starts one.</summary>
public sealed class McpTests
{
    /// <summary>A child process as the host's process access hands it to the plugin (only the streams and stops the transport uses).</summary>
    internal sealed class ChildProcess(Process process) : IProcessSession
    {
        /// <summary>
        /// The base streams hand the transport raw bytes, with no text reader or writer in between.
        /// </summary>
        public Stream StandardInput => process.StandardInput.BaseStream;
        public Stream StandardOutput => process.StandardOutput.BaseStream;
        public Stream StandardError => process.StandardError.BaseStream;
        public IPseudoTerminal Terminal => throw new NotSupportedException();
        public Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// The exit time is taken when the wait returns, not read from the process.
        /// </summary>
        public async Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            await process.WaitForExitAsync(cancellationToken);
            return new(process.ExitCode, DateTimeOffset.UtcNow);
        }
        /// <summary>
        /// A requested stop kills only this process, while a forced stop kills its whole tree.
        /// </summary>
        public Task RequestStopAsync(CancellationToken cancellationToken = default) { process.Kill(); return Task.CompletedTask; }
        public Task ForceStopAsync(CancellationToken cancellationToken = default) { process.Kill(true); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { process.Dispose(); return ValueTask.CompletedTask; }
    }

    private sealed class Runtime(McpRuntimeDefinition definition, McpRuntimeCatalogs catalogs, bool connected = true) : IMcpResourceRuntime
    {
        public McpRuntimeDefinition Definition => definition;
        /// <summary>
        /// Until ConnectAsync runs, Catalogs is None, so a caller must connect before it can see
        /// the templates.
        /// </summary>
        public McpRuntimeCatalogs Catalogs => connected ? catalogs : McpRuntimeCatalogs.None;
        /// <summary>
        /// Connecting sets the flag and returns the same catalogs that Catalogs reports from then
        /// on.
        /// </summary>
        public Task<McpRuntimeCatalogs> ConnectAsync(CancellationToken cancellationToken) { connected = true; return Task.FromResult(catalogs); }
    }

    /// <summary>The stand-in server's program (stubs/McpServer).</summary>
    private static string StandIn()
    {
        // Walks up from the test output folder to the folder holding the solution file, then
        // searches the server's bin tree.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        // The first match wins, whatever configuration or framework folder it sits in.
        return Directory.GetFiles(Path.Combine(root, "stubs", "McpServer", "bin"), "mcp-server-stand-in.dll", SearchOption.AllDirectories).First();
    }

    private static async Task<McpConnection> ConnectAsync(string notes)
    {
        string server = StandIn();
        ProcessStartInfo start = new("dotnet", [server])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        // The server reads its notes from this folder.
        start.Environment["NOTES_FOLDER"] = notes;
        McpDiagnostics diagnostics = new((_, _) => ValueTask.CompletedTask, (_, _) => { }, null, null, "stand-in");
        // Roots: false declares no roots capability to the server.
        return await McpConnection.ConnectAsync(new McpStdioTransport(new ChildProcess(Process.Start(start)!), diagnostics.CaptureAsync),
            new McpTimeouts(), "1.0.0", CancellationToken.None, "stand-in", new McpClientRequests(new McpClientCapabilities(Roots: false)), diagnostics);
    }

    [Fact]
    public async Task AServersToolIsListedAndCalledThroughItsHandler()
    {
        await using McpConnection connection = await ConnectAsync(Directory.CreateTempSubdirectory("mcp-").FullName);
        // ServerInfoName is the name the server sent during the handshake.
        Assert.Equal("mcp-server-stand-in", connection.ServerInfoName);
        McpTool add = Assert.Single(await connection.ListToolsAsync(CancellationToken.None), tool => tool.Name == "add");
        Assert.Contains("Adds", add.Description);

        // The handler's factory hands back the open connection, and "add" names the server tool it
        // calls. The arguments 2 and 40 come back as the text 42, and no context is passed.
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
        // Only the templates catalog is filled; resources and prompts stay empty, so a read has to
        // go through a template.
        McpRuntimeCatalogs catalogs = new(1, connection, connection.Capabilities, McpCatalog<McpResource>.Empty,
            new(1, await connection.ListResourceTemplatesAsync(CancellationToken.None)), McpCatalog<McpPrompt>.Empty);
        // The service finds runtimes through this factory. This one is connected and holds the
        // templates listed above.
        await using McpResourceService resources = new(null!, () => [new Runtime(definition, catalogs)], CancellationToken.None);

        (_, JsonElement? read) = await resources.ExecuteAsync(JsonElement.Parse("""
            {"action":"read","server":"notes-id","uriTemplate":"notes://{name}","arguments":{"name":"readme"}}
            """), owner, CancellationToken.None);
        ToolResourceContent content = Assert.IsType<ToolResourceContent>(Assert.Single(McpResourceService.MapRead(read!.Value).Content));
        Assert.Equal("the notes of this project", Assert.IsType<ToolResourceText>(content.Body).Text);

        // A URI that the server's catalogs do not offer is refused with
        // AgentToolExecutionException.
        await Assert.ThrowsAsync<AgentToolExecutionException>(() => resources.ExecuteAsync(
            JsonElement.Parse("""{"action":"read","server":"notes-id","uri":"file:///etc/passwd"}"""), owner, CancellationToken.None));
    }

    [Fact]
    public async Task TheTemplatesOfAServerNotYetConnectedAreListedOnceItConnects()
    {
        string notes = Directory.CreateTempSubdirectory("mcp-").FullName;
        await using McpConnection connection = await ConnectAsync(notes);
        ConversationOwner owner = new(Guid.NewGuid());
        McpRuntimeDefinition definition = new("notes/1", "notes-id", "stamp", "user", Guid.NewGuid(), owner, ConversationKind.Session, notes,
            new("notes", "dotnet", [], new Dictionary<string, string>()));
        McpRuntimeCatalogs catalogs = new(1, connection, connection.Capabilities, McpCatalog<McpResource>.Empty,
            new(1, await connection.ListResourceTemplatesAsync(CancellationToken.None)), McpCatalog<McpPrompt>.Empty);
        // connected: false makes the runtime report no catalogs until ConnectAsync runs.
        await using McpResourceService resources = new(null!, () => [new Runtime(definition, catalogs, connected: false)], CancellationToken.None);

        (JsonElement listed, _) = await resources.ExecuteAsync(JsonElement.Parse("""{"action":"templates","server":"notes-id"}"""), owner, CancellationToken.None);
        // The template appears, so listing templates connected a runtime that had no catalogs yet.
        Assert.Contains("notes://{name}", listed.GetRawText());
    }

    [Fact]
    public async Task AListedCatalogIsTheFetchsResultEvenWhenSavingItFails()
    {
        string user = Directory.CreateTempSubdirectory("mcp-").FullName;
        // A file stands where the catalogs folder belongs, so the catalog cannot be saved.
        await File.WriteAllTextAsync(Path.Combine(user, "catalogs"), "");
        // The data store answers only GetUserDirectoryAsync, and the file written above already
        // occupies catalogs in that directory.
        McpCatalogCache cache = new(BuildToolTests.Host.Of<IDataStore>(new() { ["GetUserDirectoryAsync"] = _ => Task.FromResult(user) }),
            (_, _, _) => ConnectAsync(user), CancellationToken.None, TimeSpan.FromSeconds(60));
        McpRuntimeDefinition definition = new("notes/1", "notes-id", "stamp", "user", Guid.NewGuid(), new(Guid.NewGuid()), ConversationKind.Session, user,
            new("notes", "dotnet", [], new Dictionary<string, string>()));

        // The fetch connects through the factory and returns the listed catalog although saving it
        // fails: Failure stays null and add is present.
        McpCatalogFetch fetch = await cache.FetchAsync(definition, new((_, _) => ValueTask.CompletedTask, (_, _) => { }, null, null, "stand-in"));
        Assert.Null(fetch.Failure);
        Assert.Contains(fetch.Catalog!.Tools, tool => tool.Name == "add");
    }

    [Fact]
    public async Task TheBrowserActionOnAPlainHttpLinkDeclinesWithoutOpeningIt()
    {
        List<Uri> opened = [];
        // The card always answers OpenBrowser, and the browser fake records each URL it is asked
        // to open.
        IUrlActionPromptLease card = BuildToolTests.Host.Of<IUrlActionPromptLease>(new()
        {
            ["ReadActionAsync"] = _ => Task.FromResult(UrlPromptAction.OpenBrowser),
            ["UpdateAsync"] = _ => Task.CompletedTask,
            ["DisposeAsync"] = _ => ValueTask.CompletedTask,
        });
        await using McpElicitation elicitation = new(BuildToolTests.Host.Of<IPrompts>(new() { ["ShowUrlActionAsync"] = _ => Task.FromResult(card) }),
            BuildToolTests.Host.Of<IExternalBrowser>(new() { ["OpenAsync"] = args => { opened.Add((Uri)args[0]!); return Task.CompletedTask; } }),
            "notes", null, CancellationToken.None);

        // A URL-mode elicitation with an http link. The expected outcome is a decline with no
        // browser call.
        object? answer = await elicitation.HandleAsync(new("elicitation/create", JsonElement.Parse(
            """{"mode":"url","message":"Sign in to notes","elicitationId":"e1","url":"http://notes.example/sign-in"}"""), null, McpElicitation.UrlVersion), CancellationToken.None);
        Assert.Empty(opened);
        Assert.Equal("""{"action":"decline"}""", JsonSerializer.Serialize(answer));
    }

    [Fact]
    public async Task ARuntimeStartsItsServerOffersItsToolsAsASourceAndRunsThem()
    {
        string server = StandIn();
        string work = Directory.CreateTempSubdirectory("mcp-work-").FullName;
        ConversationOwner owner = new(Guid.NewGuid());
        // The snapshot sets Kind and WorkingDirectory; the remaining members hold nulls and
        // empties.
        SessionSnapshot session = new(owner.Id, Guid.NewGuid(), "mcp", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false, null!, [], null!,
            false, false, null!, null!, null!, null!) { Kind = ConversationKind.Session, WorkingDirectory = work };
        IFileScope scope = BuildToolTests.Host.Of<IFileScope>(new() { ["GetSnapshotAsync"] = _ => Task.FromResult(new FileScopeSnapshot(work, default, [])) });
        // The channel is unbounded, so TryWrite in PublishAsync always succeeds and no snapshot is
        // dropped.
        Channel<ToolSourceSnapshot> published = Channel.CreateUnbounded<ToolSourceSnapshot>();
        IPluginToolSourceRegistration source = BuildToolTests.Host.Of<IPluginToolSourceRegistration>(new()
        {
            ["PublishAsync"] = args => { published.Writer.TryWrite((ToolSourceSnapshot)args[0]!); return ValueTask.CompletedTask; },
            ["AppendLogAsync"] = _ => ValueTask.CompletedTask,
            ["RemoveAsync"] = _ => ValueTask.CompletedTask,
        });
        using CancellationTokenSource lifetime = new(TimeSpan.FromSeconds(60));
        // The context is positional. The fakes supply file access, process access, session lookup
        // and data-store folders, and most other slots are null. The final token ends everything
        // after 60 seconds.
        PluginContext context = new(new PluginDescriptor("taldenix.mcp", "MCP", "1.0.0", "MCP servers"), Guid.NewGuid(), work,
            null!, null!, null!,
            BuildToolTests.Host.Of<IFileAccess>(new() { ["ForSessionAsync"] = _ => Task.FromResult(scope) }),
            BuildToolTests.Host.Of<IProcessAccess>(new()
            {
                ["StartAsync"] = args =>
                {
                    ProcessStartRequest request = (ProcessStartRequest)args[0]!;
                    // The faked process access really starts the requested executable in the
                    // requested folder, with all three streams redirected.
                    ProcessStartInfo start = new(request.Executable, request.Arguments)
                    {
                        WorkingDirectory = request.WorkingDirectory,
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                    };
                    // The request's environment is copied over, which is how NOTES_FOLDER reaches
                    // the server.
                    foreach ((string name, string value) in request.Environment!) start.Environment[name] = value;
                    return Task.FromResult<IProcessSession>(new ChildProcess(Process.Start(start)!));
                }
            }),
            null, null, null, null, null!, null, null, null!, null!,
            BuildToolTests.Host.Of<ISessionManager>(new() { ["GetSessionAsync"] = _ => Task.FromResult<SessionSnapshot?>(session) }),
            null!,
            BuildToolTests.Host.Of<IDataStore>(new()
            {
                ["GetSharedTemporaryDirectoryAsync"] = _ => Task.FromResult(work),
                ["GetUserDirectoryAsync"] = _ => Task.FromResult(work),
            }),
            null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null, null!, null, null, null, null!, null!, null, null!, null!, null!,
            null!, null!, null!, null!, (_, _) => ValueTask.CompletedTask, lifetime.Token);
        using JsonDocument entry = JsonDocument.Parse(JsonSerializer.Serialize(new { command = "dotnet", args = new[] { server }, env = new { NOTES_FOLDER = work } }));
        // The configuration is parsed from the same shape a .mcp.json entry has: command, args and
        // env.
        McpRuntimeDefinition definition = new("notes/" + owner.Id, "notes-id", "stamp", "user", session.ProjectId, owner, ConversationKind.Session, work,
            McpConfiguration.Parse("notes", entry.RootElement));
        // No resource runtimes are supplied, because this test checks tools only.
        await using McpResourceService resources = new(null!, () => [], lifetime.Token);
        McpOAuthCoordinator oauth = new(null!);
        // The catalog is listed over a connection of its own, as the plugin entry lists it.
        McpCatalogCache cache = new(context.DataStore, (listed, diagnostics, token) => McpServerRuntime.OpenAsync(context, oauth, listed,
            new McpCredentialScope(listed.Identity, null), diagnostics, new McpClientRequests(McpClientCapabilities.Default), _ => Task.CompletedTask, token),
            lifetime.Token);
        // Nothing else is called after construction; the test next waits for the runtime to
        // publish tool-source snapshots on its own.
        await using McpServerRuntime runtime = new(context, oauth, source, resources, cache, definition);

        ToolSourceSnapshot offered;
        // Snapshots are read until one carries tools or reports Failed. The 60-second token ends
        // the wait if neither arrives.
        do offered = await published.Reader.ReadAsync(lifetime.Token);
        while (offered.Tools.Count == 0 && offered.State != ToolSourceState.Failed);
        // On failure the message carries the source's state and diagnostic.
        Assert.True(offered.Tools.Count > 0, offered.State + ": " + offered.Diagnostic);
        DiscoveredTool add = Assert.Single(offered.Tools, tool => tool.Definition.Id == "add");
        // The discovered handler calls the server, and 20 + 22 comes back as 42.
        AgentToolResult result = await add.Handler.ExecuteAsync(JsonElement.Parse("""{"a":20,"b":22}"""), null!, lifetime.Token);
        Assert.Equal("42", Assert.IsType<ToolTextContent>(Assert.Single(result.Content)).Text);
    }

    /// <summary>
    /// The mcp.servers service as the plugin exports it (the settings page and Remote.Mcp read it): a project's .mcp.json servers are
    /// listed with their state, an add and a remove edit the file, a name already taken is refused, and a server switched off for the
    /// project shows as disabled.
    /// </summary>
    [Fact]
    public async Task TheServersServiceListsAProjectsServersAndEditsItsFile()
    {
        string folder = Directory.CreateTempSubdirectory("mcp-project-").FullName;
        string file = Path.Combine(folder, ".mcp.json");
        // notes has a command and so runs over stdio. broken declares http and nothing else, and
        // is expected to carry a configuration error.
        File.WriteAllText(file, """{"mcpServers":{"notes":{"command":"notes-server"},"broken":{"type":"http"}}}""");
        var project = new ProjectSnapshot(Guid.NewGuid(), "Garden", folder, [], "", null!, PermissionMode.Workspace, false, 1);
        var (plugin, servers) = await LoadAsync(project);
        // The package's manifest declares the page and the export the plugin registers.
        await using (var manifest = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.mcp-1.0.0.0", "plugin.json")))
            Assert.Equal("servers", Assert.Single((await Taldenix.Agent.Host.Infrastructure.Plugins.PluginManifestReader.ReadAsync(manifest)).Surfaces).Id);

        var page = await servers.ReadAsync(project.Id, CancellationToken.None);
        var notes = Assert.Single(page.Rows, row => row.Name == "notes");
        // A server that has not been started reads Not running.
        Assert.Equal(("Not running", "stdio"), (notes.Status, notes.Transport));
        Assert.NotNull(Assert.Single(page.Rows, row => row.Name == "broken").ConfigurationError);

        JsonElement entry = JsonElement.Parse("""{"command":"search-server","args":["--stdio"]}""");
        Assert.True((await servers.AddAsync(project.Id, "search", entry, CancellationToken.None)).Succeeded);
        // A second add under the same name is refused.
        Assert.False((await servers.AddAsync(project.Id, "search", entry, CancellationToken.None)).Succeeded);
        // Removing by the row's ControlKey takes notes out of the file.
        Assert.True((await servers.RemoveAsync(notes.ControlKey, CancellationToken.None)).Succeeded);
        using (JsonDocument saved = JsonDocument.Parse(File.ReadAllText(file)))
            Assert.Equal(["broken", "search"], saved.RootElement.GetProperty("mcpServers").EnumerateObject().Select(server => server.Name));

        var search = Assert.Single((await servers.ReadAsync(project.Id, CancellationToken.None)).Rows, row => row.Name == "search");
        // Disabling takes the project id, and the row then reads Disabled for that project.
        Assert.True((await servers.SetEnabledAsync(search.ControlKey, project.Id, false, CancellationToken.None)).Succeeded);
        Assert.Equal("Disabled", Assert.Single((await servers.ReadAsync(project.Id, CancellationToken.None)).Rows, row => row.Name == "search").Status);
        await plugin.Stop(CancellationToken.None);
    }

    /// <summary>The plugin loaded with a project, and the mcp.servers service it exports.</summary>
    private static async Task<(McpPlugin, Taldenix.Mcp.Contracts.IMcpServersAdministration)> LoadAsync(ProjectSnapshot project)
    {
        string folder = project.WorkingDirectory;
        // The Export fake sets this during OnLoad; args[1] is the exported service object.
        Taldenix.Mcp.Contracts.IMcpServersAdministration? servers = null;
        var plugin = new McpPlugin();
        plugin.Bind(Remote.RemoteJobsTests.PluginContextOf(
            Remote.RemoteFake.Of<IPluginServices>(("Export", args => { servers = (Taldenix.Mcp.Contracts.IMcpServersAdministration)args[1]!; return null; })),
            Remote.RemoteFake.Of<ISessionManager>(("GetProjectAsync", _ => Task.FromResult(project)),
                ("ListProjectsAsync", _ => Task.FromResult<IReadOnlyList<ProjectSnapshot>>([project]))),
            Remote.RemoteFake.Of<IDataStore>(("GetUserDirectoryAsync", _ => Task.FromResult(folder))),
            // No account is saved yet: each layer of the accounts settings is empty.
            Remote.RemoteFake.Of<IPluginSettings>(("GetStructuredAsync", args => ValueTask.FromResult(new StructuredSettingView((string)args[0]!,
                (SettingsContext)args[1]!, [.. new[] { StructuredOriginKind.User, StructuredOriginKind.Project }.Select(kind =>
                    new StructuredOriginView(new StructuredOrigin(kind), kind.ToString(), null, true, [], null))]))))));
        await plugin.OnLoad(CancellationToken.None);
        // The service returned is the one OnLoad exported.
        return (plugin, servers!);
    }

    /// <summary>
    /// A project's .mcp.json that does not parse is listed as a problem beside the other servers, and a tool filter saved for
    /// every project stands until the project saves its own.
    /// </summary>
    [Fact]
    public async Task AnUnreadableFileIsAProblemAndAProjectsOwnFilterOverridesTheEveryProjectOne()
    {
        string folder = Directory.CreateTempSubdirectory("mcp-project-").FullName;
        var project = new ProjectSnapshot(Guid.NewGuid(), "Garden", folder, [], "", null!, PermissionMode.Workspace, false, 1);
        var (plugin, servers) = await LoadAsync(project);
        // The file is written after the plugin loaded and breaks off mid-object, so the next read
        // finds it unparseable.
        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{"mcpServers":{"notes":""");
        // The bad file is reported as a problem naming its path, not as a server row.
        var problem = Assert.Single((await servers.ReadAsync(project.Id, CancellationToken.None)).Problems);
        Assert.Equal(Path.Combine(folder, ".mcp.json"), problem.FilePath);

        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{"mcpServers":{"notes":{"command":"notes-server"}}}""");
        string key = Assert.Single((await servers.ReadAsync(project.Id, CancellationToken.None)).Rows, row => row.Name == "notes").ControlKey;
        // A null project id saves the filter for every project.
        await servers.SaveFilterAsync(key, null, new(["read_*"], []), CancellationToken.None);
        var server = await servers.ReadServerAsync(key, project.Id, CancellationToken.None);
        Assert.Equal(["read_*"], server.EveryProjectFilter!.Include);
        // The project has no filter of its own yet, so its include list is empty while the
        // every-project include stays in force.
        Assert.Empty(server.ProjectFilter.Include);
        await servers.SaveFilterAsync(key, project.Id, new([], ["write_*"]), CancellationToken.None);
        // The project's own filter now holds the exclude, saved under the project id.
        Assert.Equal(["write_*"], (await servers.ReadServerAsync(key, project.Id, CancellationToken.None)).ProjectFilter.Exclude);
        await plugin.Stop(CancellationToken.None);
    }

    /// <summary>
    /// The MCP package as the program's startup pass loads it: a new session of a project whose .mcp.json names the stand-in
    /// server (which the user allowed for the project) starts the server, whose tool and mcp_resources then answer through
    /// the host's tool path for that session.
    /// </summary>
    [Fact]
    public Task AProjectsServerStartsForANewSessionAndAnswersThroughTheHostsToolPath() => Shell.UiSession.Run(async () =>
    {
        // Starts the program with the MCP package loaded.
        await using var program = await Sessions.SessionsBootstrap.StartAsync("taldenix.mcp");
        string folder = program.Project.WorkingDirectory;
        await File.WriteAllTextAsync(Path.Combine(folder, "readme.txt"), "the notes of this project");
        // The .mcp.json entry runs the StandIn server through dotnet, with NOTES_FOLDER set to the
        // project folder.
        await File.WriteAllTextAsync(Path.Combine(folder, ".mcp.json"), JsonSerializer.Serialize(new
            { mcpServers = new { notes = new { command = "dotnet", args = new[] { StandIn() }, env = new { NOTES_FOLDER = folder } } } }));
        // Settings, MCP servers: the user chose to always allow this project's notes server.
        await program.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Prompts.ConsentRecords>().RecordAsync(new(
            Taldenix.Agent.Host.Core.Prompts.ConsentSource.For(folder), "taldenix.mcp", "mcp-server:notes"), "any", ConsentChoice.AlwaysAllow);
        // The consent recorded above is in place before the session is created.
        var session = await program.Sessions.CreateSessionAsync(program.Project.Id).WaitAsync(TimeSpan.FromSeconds(60));

        AgentToolResult added = null!;
        // Up to 600 tries, 100 ms apart, about a minute. Until the server's tools are published,
        // the host's tool path throws KeyNotFoundException for add.
        for (var wait = 0; wait < 600 && added is null; wait++)
        {
            try { added = await PanelPluginsTests.RunAsync(program, "add", """{"a":20,"b":22}""", session.Id); }
            catch (KeyNotFoundException) { await Task.Delay(100); }
        }
        Assert.Equal("42", Assert.IsType<ToolTextContent>(Assert.Single(added.Content)).Text);

        // The server's identity combines the project origin, the project id and the name notes,
        // and mcp_resources addresses servers by that identity.
        string server = McpConfiguration.Identity(McpConfiguration.Origin(McpLevel.Project), program.Project.Id, "notes");
        var read = await PanelPluginsTests.RunAsync(program, "mcp_resources",
            $$$"""{"action":"read","server":"{{{server}}}","uriTemplate":"notes://{name}","arguments":{"name":"readme"}}""", session.Id);
        ToolResourceContent content = Assert.IsType<ToolResourceContent>(Assert.Single(read.Content));
        Assert.Equal("the notes of this project", Assert.IsType<ToolResourceText>(content.Body).Text);
    });
}
