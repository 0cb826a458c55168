/*
 * Plugin that offers the diagnostic_workspace tool to agents. OnLoad builds the shared services
 * from the plugin context and registers the plugin's workflow help. It then registers a "workflow"
 * tool source and publishes one host-scoped "default" set holding the tool. Every registration
 * goes into one list that Stop disposes in the order it was added, and then the cursor store is
 * disposed. WorkspaceToolDefinitions holds the name, description and input schema the agent sees.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Text.Json.Nodes;
namespace Taldenix.Agent.Plugins.AgenticDiagnostics;

/// <summary>The plugin entry: publishes this part's tools as the "workflow" source's default set.</summary>
public sealed class AgenticDiagnosticsPlugin : AgentPlugin
{
	private readonly List<IPluginRegistration> registrations = [];
	private CursorStore? cursors;

	public override async ValueTask OnLoad(CancellationToken cancellationToken)
	{
		// Built from the plugin id and Context.GenerationId, and handed to the services the tool
		// uses.
		ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
		// Cursor store for continuing long results; it lives until Stop disposes it.
		cursors = new(CursorStoreLimits.Default, TimeProvider.System);
		DiagnosticsServices services = new(implementation, cursors, Context.Diagnostics, Context.Sessions, Context.Commands);
		registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Workspace diagnostics", typeof(AgenticDiagnosticsPlugin).Assembly, cancellationToken).ConfigureAwait(false));
		IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
		// Added before PublishAsync, so Stop still disposes the source if publishing throws.
		registrations.Add(source);
		await source.PublishAsync(
			new("default", new(ToolSourceScopeKind.Host), ToolSourceState.Available,
			[
				new(WorkspaceToolDefinitions.WorkspaceDefinition, new WorkspaceTool(services))
			])
			{
				DisplayName = "Workspace diagnostics",
				ControlKey = Context.Plugin.Id
			},
			cancellationToken).ConfigureAwait(false);
	}

	public override async ValueTask Stop(CancellationToken cancellationToken)
	{
		foreach (IPluginRegistration registration in registrations)
			await registration.DisposeAsync().ConfigureAwait(false);
		// Clearing the list keeps a second Stop from disposing the same registrations again.
		registrations.Clear();
		cursors?.Dispose();
		cursors = null;
	}
}

/// <summary>The diagnostic_workspace tool as the agent sees it.</summary>
internal static class WorkspaceToolDefinitions
{
	public const string Workspace = "diagnostic_workspace";

	public static AgentToolDefinition WorkspaceDefinition { get; } = new(
		Workspace,
		"Describe the workspace and the plugins running on this host: the workspace's repositories and worktrees and what they are made of, and what each provider reports about it. workspace defaults to this conversation's working directory; include picks the sections (repositories, providers), all by default. A long result continues with the returned cursor.",
		ToolSchemas.Input(ToolSchemas.Paged(new JsonObject
		{
			["workspace"] = ToolSchemas.Text(),
			["include"] = new JsonObject { ["type"] = "array", ["items"] = ToolSchemas.Enum(WorkspaceTool.Sections) },
		})),
		null,
		ToolEffect.Read,
		false);
}
