/*
 * Sets up and tears down the build, test and diagnostic features for one plugin context. OnLoad
 * creates a single BuildRunCoordinator, stores it in a weak table keyed by the context, and passes
 * it through a runner, a pager and a shared services record. That record backs two exported
 * services, six published tools and a command. Each registration is collected so Stop can dispose
 * them first, then the coordinator and the cursor store. For gives other code the coordinator of a
 * running context.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Hosts the background build, test, and diagnostic surface.</summary>
public sealed class BuildToolPlugin : AgentPlugin
{
    public const string PanelId = "output";
    public const string HostBuildExportId = "host.build";
    /// <summary>
    /// Keyed weakly by context, so an entry does not keep its context alive; OnLoad adds the entry,
    /// Stop removes it, and For reads it.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginContext, BuildRunCoordinator> Coordinators = new();
    private readonly List<IPluginRegistration> registrations = [];
    /// <summary>
    /// Null until OnLoad creates it and again after Stop disposes it.
    /// </summary>
    private CursorStore? cursors;
    /// <summary>
    /// Throws if no coordinator is held for the context, as happens before OnLoad adds one or after
    /// Stop removes it.
    /// </summary>
    internal static BuildRunCoordinator For(PluginContext context) => Coordinators.TryGetValue(context, out BuildRunCoordinator? value)
        ? value
        : throw new InvalidOperationException("Build Tool is not running.");

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        ILogger logger = Context.Services.Logging.CreateLogger("Taldenix.Agent.Plugins.BuildTool");
        ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
        BuildRunCoordinator coordinator = new(Context.DataStore, Context.Lifetime, logger);
        // ConditionalWeakTable.Add throws on a key that is already present, so a second OnLoad on
        // the same context without a Stop in between fails here.
        Coordinators.Add(Context, coordinator);
        cursors = new(CursorStoreLimits.Default, TimeProvider.System);
        BuildActionRunner runner = new(coordinator, Context.Processes, Context.Files, Context.HostUpgrades, Context.Administration, Context.Sessions, logger);
        BuildPager pager = new(cursors);
        BuildToolServices services = new(implementation, Context.Plugin.Id, coordinator, runner, pager, Context.Processes, Context.CommandShell, Context.BackgroundWorkers, Context.Sessions, logger);
        Context.Services.Export<IHostBuilds>(HostBuildExportId, new HostBuilds(services, Context.Files));
        Context.Services.Export<Taldenix.BuildTool.Contracts.IBuildRuns>("build.runs", new BuildRuns(services, Context.Files));
        registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Build runs", typeof(BuildToolPlugin).Assembly, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Ui.RegisterAsync<BuildOutputPanel>(PanelId, cancellationToken).ConfigureAwait(false));
        IPluginToolSourceRegistration tools = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
        // Stored before publishing, so if PublishAsync throws, Stop still disposes the source.
        registrations.Add(tools);
        // One "default" snapshot in agent scope, already Ready; all six tools share the same
        // services record and therefore the same coordinator.
        await tools.PublishAsync(new ToolSourceSnapshot("default", new ToolSourceScope(ToolSourceScopeKind.Agent), ToolSourceState.Ready, [
            new DiscoveredTool(BuildToolDefinitions.ListDefinition, new BuildListTool(services)),
            new DiscoveredTool(BuildToolDefinitions.RunDefinition, new BuildRunTool(services)),
            new DiscoveredTool(BuildToolDefinitions.TestDefinition, new TestRunTool(services)),
            new DiscoveredTool(BuildToolDefinitions.ResultDefinition, new BuildResultTool(services)),
            new DiscoveredTool(BuildToolDefinitions.CancelDefinition, new BuildCancelTool(services)),
            new DiscoveredTool(BuildToolDefinitions.CleanupDefinition, new BuildRunCleanupTool(services))
        ])
        { DisplayName = "Build runs", ControlKey = Context.Plugin.Id }, cancellationToken).ConfigureAwait(false);
        registrations.Add(await Context.AgentContext.RegisterAsync("workflow-guidance", new WorkflowGuidance(implementation, BuildGuidance.Clauses), cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Commands.RegisterAsync("diagnostic.workspace", new DiagnosticWorkspaceCommand(coordinator, Context.Files, Context.BackgroundWorkers, Context.Sessions), cancellationToken).ConfigureAwait(false));
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Runs in the order registrations were added and before the coordinator is disposed below.
        foreach (IPluginRegistration registration in registrations)
        {
            await registration.DisposeAsync().ConfigureAwait(false);
        }
        registrations.Clear();
        // Skipped when OnLoad never got as far as adding a coordinator.
        if (Coordinators.TryGetValue(Context, out BuildRunCoordinator? coordinator))
        {
            await coordinator.DisposeAsync().ConfigureAwait(false);
            Coordinators.Remove(Context);
        }
        // The null check covers a Stop with no earlier OnLoad, and resetting to null makes a
        // repeated Stop skip this.
        cursors?.Dispose();
        cursors = null;
    }
}
/// <summary>
/// Bundles the shared dependencies handed to each tool and export, so they all use one coordinator,
/// runner and pager.
/// </summary>
internal sealed record BuildToolServices(ToolImplementation Implementation, string PluginId, BuildRunCoordinator Coordinator, BuildActionRunner Runner, BuildPager Pager, IProcessAccess Processes, ICommandShell Shell, IBackgroundWorkers BackgroundWorkers, ISessionManager Sessions, ILogger Logger);
