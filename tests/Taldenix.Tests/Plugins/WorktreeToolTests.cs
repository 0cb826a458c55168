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
        var result = await ConfirmedAsync(bootstrap, "workspace", """{"action":"create","branch":"feature"}""");
        var data = result.StructuredContent!.Value.GetProperty("data");
        Assert.False(result.Failed, result.StructuredContent!.Value.GetRawText());
        Assert.Equal("feature", data.GetProperty("branch").GetString());
        var worktree = data.GetProperty("worktrees")[0].GetString()!;
        using var head = Process.Start(new ProcessStartInfo("git", ["-C", worktree, "branch", "--show-current"]) { RedirectStandardOutput = true })!;
        Assert.Equal("feature", (await head.StandardOutput.ReadToEndAsync()).Trim());
    });

    /// <summary>A session in its workspace folder names no repository by default: the manager's refusal reaches the model as the invalid input it is, not as a read or write failure to retry.</summary>
    [Fact]
    public Task The_worktree_tool_refuses_a_create_without_a_repository_in_a_workspace_folder_as_invalid_input() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync(git: true);
        var result = await ConfirmedAsync(bootstrap, "worktree", """{"action":"create","branch":"feature"}""");
        Assert.Equal("invalid-input", result.StructuredContent!.Value.GetProperty("diagnostic").GetProperty("code").GetString());
    });

    /// <summary>Runs the tool of the loaded package for the bootstrap's session and confirms its prompt.</summary>
    private static async Task<AgentToolResult> ConfirmedAsync(SessionsBootstrap bootstrap, string name, string input)
    {
        var provider = bootstrap.Provider;
        const string id = "taldenix.agentic.worktree";
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0")));
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        await activation.InitializeAsync(false, CancellationToken.None);
        var tool = provider.GetRequiredService<PluginPublicationState>().Current.Generations[id].ToolSources["workflow"].Instances.Values.Single().Tools[name];
        using var lease = tool.Acquire()!;

        string folder = bootstrap.Project.WorkingDirectory;
        var policy = ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [new FileRoot(folder, false)]);
        var scope = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(folder, PermissionMode.ReadWrite, [new FileRoot(folder, false)]), _ => Task.FromResult(policy));
        var context = new AgentToolExecutionContext(new ConversationOwner(bootstrap.Session.Id), Guid.NewGuid(), "call-1", Guid.NewGuid(), null, scope, policy, null!, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, folder, Path.Combine(folder, "data")) };
        var running = lease.Handler.ExecuteAsync(JsonElement.Parse(input), tool.BindContext(context), CancellationToken.None).AsTask();

        var prompts = provider.GetRequiredService<PendingPrompts>();
        QueuedPrompt? asked = null;
        for (var wait = 0; wait < 300 && asked is null && !running.IsCompleted; wait++, await Task.Delay(100))
            asked = (await prompts.ListAsync()).FirstOrDefault();
        Assert.NotNull(asked);
        await prompts.AnswerAsync(asked.Id, new ConfirmReply(true));
        return await running.WaitAsync(TimeSpan.FromSeconds(60));
    }
}
