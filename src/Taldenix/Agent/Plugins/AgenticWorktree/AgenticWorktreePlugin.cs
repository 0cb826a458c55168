/*
 * Plugin that offers two worktree tools to agents, both served by WorktreeTool, with the workspace
 * flag picking which definition a handler answers. OnLoad registers the workflow help under
 * "Worktrees", then a "workflow" tool source. It publishes a host-scoped "default" set with both
 * handlers, each given the plugin's sessions and prompts. Stop disposes the registrations in the
 * order added and then the cursor store.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticWorktree;

/// <summary>The plugin entry: publishes this part's tools as the "workflow" source's default set.</summary>
public sealed class AgenticWorktreePlugin : AgentPlugin
{
	private readonly List<IPluginRegistration> registrations = [];
	private CursorStore? cursors;

	public override async ValueTask OnLoad(CancellationToken cancellationToken)
	{
		ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
		cursors = new(CursorStoreLimits.Default, TimeProvider.System);

		registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Worktrees", typeof(AgenticWorktreePlugin).Assembly, cancellationToken).ConfigureAwait(false));
		IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
		// Added before PublishAsync, so Stop still disposes the source if publishing throws.
		registrations.Add(source);
		await source.PublishAsync(
			new("default", new(ToolSourceScopeKind.Host), ToolSourceState.Available,
			[
				new(WorktreeToolDefinitions.WorkspaceDefinition, new WorktreeTool(implementation, Context.Sessions, Context.Prompts, workspace: true)),
				new(WorktreeToolDefinitions.WorktreeDefinition, new WorktreeTool(implementation, Context.Sessions, Context.Prompts, workspace: false))
			])
			{
				DisplayName = "Worktrees",
				ControlKey = Context.Plugin.Id
			},
			cancellationToken).ConfigureAwait(false);
	}

	public override async ValueTask Stop(CancellationToken cancellationToken)
	{
		foreach (IPluginRegistration registration in registrations)
			await registration.DisposeAsync().ConfigureAwait(false);
		// Emptied so a repeated Stop does not dispose the same registrations twice.
		registrations.Clear();
		cursors?.Dispose();
		cursors = null;
	}
}
