using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Sessions;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>
/// The workspace and worktree tools (035) as the desktop runs them: the package loaded from plugins/ by the host's
/// generation factory and executor over the program's core bootstrap (sessions, SQLite store, core git), the tool run
/// through its published binding for a session whose project folder is a Git repository, the user confirming in the
/// host's prompt queue; the session manager makes the worktree through core git on the Linux platform's processes.
/// </summary>
public sealed class WorktreeToolTests
{
    [Fact]
    public Task The_workspace_tool_creates_a_branch_workspace_with_the_projects_worktree_once_the_user_confirms() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync(git: true);
        var provider = bootstrap.Provider;
        const string id = "taldenix.agentic.worktree";
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0")));
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        await activation.InitializeAsync(false, CancellationToken.None);
        var tool = provider.GetRequiredService<PluginPublicationState>().Current.Generations[id].ToolSources["workflow"].Instances.Values.Single().Tools["workspace"];
        using var lease = tool.Acquire()!;

        string folder = bootstrap.Project.WorkingDirectory;
        var policy = ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [new FileRoot(folder, false)]);
        var scope = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(folder, PermissionMode.ReadWrite, [new FileRoot(folder, false)]), _ => Task.FromResult(policy));
        var context = new AgentToolExecutionContext(new ConversationOwner(bootstrap.Session.Id), Guid.NewGuid(), "call-1", Guid.NewGuid(), null, scope, policy, null!, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, folder, Path.Combine(folder, "data")) };
        var running = lease.Handler.ExecuteAsync(JsonElement.Parse("""{"action":"create","branch":"feature"}"""), tool.BindContext(context), CancellationToken.None).AsTask();

        var prompts = provider.GetRequiredService<PendingPrompts>();
        QueuedPrompt? asked = null;
        for (var wait = 0; wait < 300 && asked is null && !running.IsCompleted; wait++, await Task.Delay(100))
            asked = (await prompts.ListAsync()).FirstOrDefault();
        Assert.NotNull(asked);
        await prompts.AnswerAsync(asked.Id, new ConfirmReply(true));
        var result = await running.WaitAsync(TimeSpan.FromSeconds(60));
        var data = result.StructuredContent!.Value.GetProperty("data");
        Assert.False(result.Failed, result.StructuredContent!.Value.GetRawText());
        Assert.Equal("feature", data.GetProperty("branch").GetString());
        var worktree = data.GetProperty("worktrees")[0].GetString()!;
        using var head = Process.Start(new ProcessStartInfo("git", ["-C", worktree, "branch", "--show-current"]) { RedirectStandardOutput = true })!;
        Assert.Equal("feature", (await head.StandardOutput.ReadToEndAsync()).Trim());
    });
}
