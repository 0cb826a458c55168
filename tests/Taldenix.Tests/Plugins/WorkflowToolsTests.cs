/*
 * Runs bundled workflow and diagnostic tool packages end to end through the host's plugin pipeline
 * and checks their effects on real temporary folders. RunAsync builds a runtime composition,
 * inspects and activates the package from the bundled plugins folder, captures a run snapshot of
 * the published tools, then invokes the named tool with a context bound to a workspace file scope.
 * Each test creates its own temp folder, writes any input files, calls RunAsync with JSON input,
 * and asserts on the structured result and on what is left on disk. Tests that need extra services
 * pass a callback that registers them in the composition before it is built.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>
/// The workflow tool packages (edit, file operations, diagnostics) as the desktop runs them: the package is loaded from
/// plugins/&lt;id&gt;-1.0.0.0 by the host's generation factory and executor, and its tool runs through the published
/// binding on a physical file scope with the invocation's permission policy.
/// </summary>
public sealed class WorkflowToolsTests
{
    /// <summary>The package <paramref name="id"/> loaded by the host from plugins/; its tool, as an agent run's snapshot finds it, runs on <paramref name="workspace"/>.</summary>
    internal static async Task<AgentToolResult> RunAsync(string id, string toolId, string workspace, string input, Action<ServiceCollection>? more = null)
    {
        // Each call gets a new temp home and a new provider, so plugin state from one run does not
        // carry into the next.
        new LinuxDesktopPlatform(AppContext.BaseDirectory).PrepareProcess();
        string home = Directory.CreateTempSubdirectory("workflow-").FullName;
        string bundled = Path.Combine(AppContext.BaseDirectory, "plugins");
        await using var provider = RuntimeComposition.Build(home, bundled, more);
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        // The plugin journal is initialised before any candidate is inspected or prepared, in the
        // same order the steps run here.
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(bundled, id + "-1.0.0.0")));
        // The activation and the provider are disposed only when RunAsync returns, and the tool
        // result is awaited before that, so the tool never runs against a torn-down generation.
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        await activation.InitializeAsync(false, CancellationToken.None);

        var project = Guid.NewGuid();
        // The snapshot is captured for a new project id in Workspace mode. If the tool is not
        // published, Find returns null and the check below fails with a NullReferenceException
        // rather than an assertion message.
        var tool = PluginToolRunSnapshot.Capture(provider.GetRequiredService<PluginPublicationState>().Current, project, null, null, PermissionMode.Workspace, null!, []).Find(toolId)!;
        Assert.Equal(id, tool.Identity.PluginId);
        // The lease is held for the whole execution and released when RunAsync returns.
        using var lease = tool.Acquire()!;
        // Workspace mode with a read-only command sandbox and no extra entries; the scope's policy
        // callback and the execution context share this one policy object.
        var policy = new ExecutionPolicy(PermissionMode.Workspace, CommandSandboxLevel.ReadOnly, false, []);
        // The scope has a single root, the workspace itself, flagged true, and the same folder is
        // the scope's working folder.
        var scope = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(workspace, PermissionMode.Workspace, [new FileRoot(workspace, true)]), _ => Task.FromResult(policy));
        var context = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", project, null, scope, policy, null!, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, workspace, Path.Combine(home, "data")) };
        return await lease.Handler.ExecuteAsync(JsonElement.Parse(input), tool.BindContext(context), CancellationToken.None);
    }

    /// <summary>
    /// Serves as the assertion message, so a failed check prints the tool's structured output. It
    /// throws InvalidOperationException if the result has no structured content.
    /// </summary>
    private static string Json(AgentToolResult result) => result.StructuredContent!.Value.GetRawText();

    [Fact]
    public async Task EditReplacesTheTextOnDiskAndRefusesAStaleHash()
    {
        string root = Directory.CreateTempSubdirectory("edit-").FullName, file = Path.Combine(root, "a.txt");
        await File.WriteAllTextAsync(file, "one two\n");
        var edited = await RunAsync("taldenix.agentic.edit", "edit", root, """{"path":"a.txt","old_string":"two","new_string":"three"}""");
        Assert.False(edited.Failed, Json(edited));
        Assert.Equal("one three\n", await File.ReadAllTextAsync(file));

        // The expected hash "00" does not match the file's content, so the edit is refused and the
        // file keeps the text the first edit wrote.
        var stale = await RunAsync("taldenix.agentic.edit", "edit", root, """{"path":"a.txt","old_string":"one","new_string":"1","expectedHash":"00"}""");
        Assert.True(stale.Failed, Json(stale));
        Assert.Equal("one three\n", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task FileOperationsCopiesAndMovesAndStopsTheBatchAtTheFirstProblem()
    {
        string root = Directory.CreateTempSubdirectory("file-ops-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "a.txt"), "alpha");
        // Four operations run in order: copy a to b, move a to c, move a missing file to d, then
        // copy b to e.
        var result = await RunAsync("taldenix.agentic.file-operations", "file_operations", root, """
            {"items":[{"op":"copy","sourcePath":"a.txt","destinationPath":"b.txt"},{"op":"move","sourcePath":"a.txt","destinationPath":"c.txt"},
            {"op":"move","sourcePath":"missing.txt","destinationPath":"d.txt"},{"op":"copy","sourcePath":"b.txt","destinationPath":"e.txt"}]}
            """);
        var items = result.StructuredContent!.Value.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("data").GetProperty("status").GetString()).ToArray();
        // The third item fails because its source does not exist, and the batch stops there, so
        // the fourth is reported as not attempted.
        Assert.Equal(["succeeded", "succeeded", "failed", "not-attempted"], items);
        // a.txt was moved to c.txt and e.txt was never written, so only b.txt and c.txt remain;
        // Order makes the comparison independent of directory listing order.
        Assert.Equal(["b.txt", "c.txt"], Directory.GetFiles(root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DiagnosticWorkspaceResolvesTheWorkingFolder()
    {
        string root = Directory.CreateTempSubdirectory("diag-workspace-").FullName;
        var result = await RunAsync("taldenix.agentic.diagnostics", "diagnostic_workspace", root, """{"include":["repositories"]}""");
        Assert.False(result.Failed, Json(result));
        // The repositories come from the sessions core role (114), which this composition does not load.
        Assert.Equal(root, result.StructuredContent!.Value.GetProperty("data").GetProperty("canonicalWorkspace").GetString());
    }

    [Fact]
    public async Task DiagnosticLogsFindsALineThisRunLogged()
    {
        string root = Directory.CreateTempSubdirectory("diag-logs-").FullName, logs = Path.Combine(root, "logs");
        // Program.Main's logging: one run id ties the log files to the run records it registers.
        Guid runId = Guid.NewGuid();
        ApplicationDiagnosticLevel level = new();
        // The logger writes into the logs folder under this run id. The same level object is later
        // registered in the composition, so the package reads the level this logger was built
        // with.
        var logger = ApplicationRunDiagnostics.CreateLogger(logs, runId, new Serilog.Core.LoggingLevelSwitch(), level, new PluginLogBuffer());
        using var run = new ApplicationRunDiagnostics(logs, runId, logger, new NoCrashReports());
        logger.Information("Tidying the garden {Bed}", "north");
        // Disposing the logger flushes the line to its file before the tool searches for it.
        logger.Dispose();

        // The callback registers the level and the run records, which the logs package needs to
        // find this run's files and tie them to the run id.
        var result = await RunAsync("taldenix.diagnostic.logs", "diagnostic_logs", root, """{"searchText":"garden"}""", services =>
        {
            services.AddSingleton(level);
            services.AddSingleton<IApplicationRunRecords>(run);
        });
        Assert.False(result.Failed, Json(result));
        Assert.Contains("Tidying the garden", Json(result));
        Assert.Contains(runId.ToString(), Json(result));
    }

    [Fact]
    public async Task DiagnosticResourcesListsAndReadsOnlyThisConversationsResources()
    {
        string root = Directory.CreateTempSubdirectory("diag-resources-").FullName;
        CoreProcessKey mine = new(Guid.NewGuid()), theirs = new(Guid.NewGuid());
        // Builds a running process snapshot owned by the given conversation; the two snapshots
        // differ only in key, owner and label.
        BackgroundResourceSnapshot Process(CoreProcessKey key, Guid owner, string label) => new(key, new ResourceOwner(null, null, new ConversationOwner(owner), null),
            null, owner, null, null, "process", label, BackgroundResourceState.Running, DateTimeOffset.UtcNow, null, 4242, null,
            new BackgroundResourceSupport(OperationSupport.Supported, OperationSupport.Supported, OperationSupport.Unsupported));
        // The sessions core role's catalog: the caller's process and another conversation's.
        var sessions = RemoteFake.Of<ICoreSessions>(
            ("ListBackgroundResourcesAsync", args => Task.FromResult(new BackgroundResourceSetSnapshot((Guid?)args[0], 3,
                [Process(mine, (Guid)args[0]!, "dotnet watch"), Process(theirs, Guid.NewGuid(), "npm start")], []))),
            ("ReadBackgroundOutputAsync", args => Task.FromResult(args[1] is null
                ? new BackgroundOutputRead(BackgroundOutputStatus.Data, "Now listening\n"u8.ToArray(), BackgroundOutputChannel.Stdout, "c1", "c0", false)
                : new BackgroundOutputRead(BackgroundOutputStatus.NoData, default, BackgroundOutputChannel.Stdout, null!, "c0", false))));
        // Every call composes a new host through RunAsync with the fake sessions role registered
        // as a singleton.
        Task<AgentToolResult> Run(string input) => RunAsync("taldenix.diagnostic.resources", "diagnostic_resources", root, input,
            services => services.AddSingleton(sessions));

        // The fake puts the requesting conversation's id on "dotnet watch" and a random owner on
        // "npm start", so the listing is expected to keep only the caller's process.
        var listed = await Run("""{"kind":"process"}""");
        Assert.False(listed.Failed, Json(listed));
        Assert.Contains("dotnet watch", Json(listed));
        Assert.DoesNotContain("npm start", Json(listed));

        // The $$$ raw string keeps the JSON braces literal and interpolates only inside triple
        // braces. The fake answers Data when its second argument is null and NoData otherwise, so
        // this first read returns "Now listening".
        var read = await Run($$$"""{"resourceKey":{"kind":"core-process","processId":"{{{mine.ProcessId}}}"}}""");
        Assert.False(read.Failed, Json(read));
        Assert.Contains("Now listening", Json(read));
        // Reading the other conversation's process fails, the same ownership rule the listing
        // applies.
        var other = await Run($$$"""{"resourceKey":{"kind":"core-process","processId":"{{{theirs.ProcessId}}}"}}""");
        Assert.True(other.Failed, Json(other));
    }
}
