using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Terminal;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Plugins;
using Xunit;

namespace Taldenix.Tests.Platform;

/// <summary>
/// Processes on the Linux platform as the desktop composes it (LinuxDesktopPlatform.AddServices): the shell tool's
/// command through the run's process boundary, and the terminal panel's shell on a pseudo-terminal through the
/// plugin's process access and the helper tool.
/// </summary>
public sealed class LinuxProcessesTests
{
    private static ServiceProvider Compose(out string home)
    {
        new LinuxDesktopPlatform(AppContext.BaseDirectory).PrepareProcess();
        home = Directory.CreateTempSubdirectory("linux-processes-").FullName;
        var provider = RuntimeComposition.Build(home, Path.Combine(AppContext.BaseDirectory, "plugins"));
        // As the program's InitializeHostAsync does, the command PATH is discovered once at the start.
        _ = provider.GetRequiredService<ProcessPathEnvironment>().InitializeAsync(CancellationToken.None);
        return provider;
    }

    /// <summary>The shell package loaded by the host; its tool runs with a run's processes under the given mode.</summary>
    private static async Task<AgentToolResult> RunShellAsync(string workspace, string input, PermissionMode mode, bool network = true)
    {
        await using var provider = Compose(out string home);
        const string id = "taldenix.agentic.shell";
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0")));
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        await activation.InitializeAsync(false, CancellationToken.None);

        var tool = provider.GetRequiredService<PluginPublicationState>().Current.Generations[id].ToolSources["workflow"].Instances.Values.Single().Tools["shell"];
        using var lease = tool.Acquire()!;
        var policy = ExecutionPolicyResolver.Resolve(mode, [new FileRoot(workspace, false)]) with { NetworkAllowed = network };
        var owner = new ConversationOwner(Guid.NewGuid());
        var scope = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(workspace, mode, [new FileRoot(workspace, false)]), _ => Task.FromResult(policy));
        // The run's process boundary, as PluginToolRunFactory builds it over the platform's command provider.
        await using var processes = new AgentRunProcesses(provider.GetRequiredService<ICommandSandboxProvider>(), owner,
            new HostScopeTarget(HostScopeKind.Session, owner.Id), Guid.NewGuid(), policy, [], TimeSpan.FromSeconds(5));
        var context = new AgentToolExecutionContext(owner, Guid.NewGuid(), "call-1", Guid.NewGuid(), null, scope, policy, processes, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, workspace, Path.Combine(home, "data")) };
        return await lease.Handler.ExecuteAsync(JsonElement.Parse(input), tool.BindContext(context), CancellationToken.None);
    }

    [Fact]
    public async Task TheShellToolRunsACommandWithFullAccessAndConfinesAWorkspaceWriteRunToItsWorkspace()
    {
        string root = Directory.CreateTempSubdirectory("shell-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "note.txt"), "garden\n");

        var ran = await RunShellAsync(root, """{"command":"cat note.txt; echo $((6*7)) >&2; pwd"}""", PermissionMode.FullAccess);
        var data = ran.StructuredContent!.Value.GetProperty("data");
        Assert.False(ran.Failed, ran.StructuredContent!.Value.GetRawText());
        Assert.Equal(0, data.GetProperty("exitCode").GetInt32());
        // Standard output and error come back combined by line, in arrival order.
        Assert.Equal(new[] { "42", "garden", root }.Order(StringComparer.Ordinal), data.GetProperty("output").GetString()!.Split('\n').Order(StringComparer.Ordinal));

        // A workspace-write run's command runs in the platform's sandbox (bubblewrap): it writes in its workspace, and
        // a folder beside it stays read-only.
        string beside = Directory.CreateTempSubdirectory("beside-").FullName;
        var confined = await RunShellAsync(root, $$"""{"command":"touch made.txt; touch {{beside}}/escaped.txt"}""", PermissionMode.ReadWrite);
        Assert.True(File.Exists(Path.Combine(root, "made.txt")), confined.StructuredContent!.Value.GetRawText());
        Assert.Contains("Read-only file system", confined.StructuredContent!.Value.GetRawText());
        Assert.False(File.Exists(Path.Combine(beside, "escaped.txt")));
    }

    /// <summary>A read-only run with the network off, the most confined policy, still runs its command.</summary>
    [Fact]
    public async Task TheShellToolRunsAReadOnlyCommandWithoutNetwork()
    {
        string root = Directory.CreateTempSubdirectory("shell-").FullName;
        var ran = await RunShellAsync(root, """{"command":"echo $((6*7))"}""", PermissionMode.ReadOnly, network: false);
        Assert.False(ran.Failed, ran.StructuredContent!.Value.GetRawText());
        Assert.Equal("42", ran.StructuredContent!.Value.GetProperty("data").GetProperty("output").GetString()!.Trim());
    }

    [Fact]
    public async Task TheTerminalPanelsShellRunsOnAPseudoTerminal()
    {
        await using var provider = Compose(out string home);
        string root = Directory.CreateTempSubdirectory("terminal-").FullName;
        await using var generation = new PluginGenerationLifetime("taldenix.terminal", "1.0.0.0", root, Guid.NewGuid(), Log.Logger);
        generation.OpenOwnedOperations();
        // What TerminalPlugin.OnLoad builds: its process access and the platform's terminal shell.
        await using var sessions = new TerminalSessions(provider.GetRequiredService<PluginProcessAccessFactory>().Create(generation),
            provider.GetRequiredService<ITerminalShell>(), (_, _) => Task.FromResult<string?>(root), CancellationToken.None);
        Assert.Null(sessions.UnavailableReason);

        var shell = await sessions.StartAsync(Guid.NewGuid(), new TerminalSize(80, 24));
        var output = new StringBuilder();
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var attachment = await shell.AttachAsync(chunk =>
        {
            lock (output)
            {
                output.Append(Encoding.UTF8.GetString(chunk.Data));
                if (output.ToString().Contains("tty-42")) seen.TrySetResult();
            }
            return ValueTask.CompletedTask;
        });
        // The shell owns the terminal: test -t sees it on standard input.
        await shell.WriteInputAsync(Encoding.UTF8.GetBytes("test -t 0 && echo tty-$((6*7))\n"));
        await seen.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await sessions.CloseAsync(shell);
    }
}
