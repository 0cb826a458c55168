/*
 * Loads the search plugin. It builds one cursor store and one services object, and the grep and
 * files_search tools share both. Those tools are published in a host-scoped "workflow" tool
 * source, and workflow help and guidance clauses are registered alongside them. Each registration
 * is collected so that Stop can dispose them in the order they were made and then release the
 * cursor store.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticSearch;

public sealed class AgenticSearchPlugin : AgentPlugin
{
	private readonly List<IPluginRegistration> registrations = [];
	private CursorStore? cursors;

	public override async ValueTask OnLoad(CancellationToken cancellationToken)
	{
		ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
		cursors = new(CursorStoreLimits.Default, TimeProvider.System);
		FilesServices services = new(implementation, cursors, TimeProvider.System);
		registrations.Add(await WorkflowHelp.RegisterAsync(
			Context.Tools,
			"Search",
			typeof(AgenticSearchPlugin).Assembly,
			cancellationToken).ConfigureAwait(false));
		IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync(
			"workflow",
			cancellationToken).ConfigureAwait(false);
		// The source is added to the list before publishing, so a later Stop still disposes it if
		// PublishAsync throws.
		registrations.Add(source);
		await source.PublishAsync(
			new(
				"default",
				new(ToolSourceScopeKind.Host),
				ToolSourceState.Available,
				[
					new(
						SearchToolDefinitions.GrepDefinition,
						new GrepTool(services)),
					new(
						SearchToolDefinitions.FilesSearchDefinition,
						new FilesSearchTool(services))
				])
			{
				DisplayName = "Search",
				ControlKey = Context.Plugin.Id
			},
			cancellationToken).ConfigureAwait(false);
		registrations.Add(await Context.AgentContext.RegisterAsync(
			"workflow-guidance",
			new WorkflowGuidance(implementation, SearchGuidance.Clauses),
			cancellationToken).ConfigureAwait(false));
	}

	public override async ValueTask Stop(CancellationToken cancellationToken)
	{
		foreach (IPluginRegistration registration in registrations)
		{
			await registration.DisposeAsync().ConfigureAwait(false);
		}

		registrations.Clear();
		// Setting the field to null after disposal lets a repeated Stop run without disposing the
		// store twice.
		cursors?.Dispose();
		cursors = null;
	}
}
