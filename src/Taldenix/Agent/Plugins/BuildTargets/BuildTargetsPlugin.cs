/*
 * On load, this registers three things and keeps each registration so that Stop can dispose it.
 * The first is the workflow help. The second is a "workflow" tool source that publishes one
 * host-scoped snapshot carrying the build_targets tool. The third is the workflow guidance
 * clauses. A cursor store created on load reaches the tool through its pager, and Stop disposes
 * it.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.BuildTargets;

/// <summary>Lists the solutions, projects, profiles and actions a machine offers.</summary>
public sealed class BuildTargetsPlugin : AgentPlugin
{
    /// <summary>
    /// Holds every registration made in OnLoad, in the order it was made, so that Stop can dispose
    /// each one.
    /// </summary>
    private readonly List<Sdk.IPluginRegistration> registrations = [];
    private CursorStore? cursors;

    /// <inheritdoc />
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        // The same implementation identity, built from the plugin id and the generation id, goes
        // to both the tool and the guidance.
        var implementation = new ToolImplementation(Context.Plugin.Id, Context.GenerationId);
        cursors = new CursorStore(CursorStoreLimits.Default, TimeProvider.System);
        BuildPager services = new(cursors);
        registrations.Add(await WorkflowHelp.RegisterAsync(
            Context.Tools, "Build targets", typeof(BuildTargetsPlugin).Assembly, cancellationToken).ConfigureAwait(false));
        var source = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
        registrations.Add(source);
        await source.PublishAsync(new Sdk.ToolSourceSnapshot("default",
            new Sdk.ToolSourceScope(Sdk.ToolSourceScopeKind.Host),
            Sdk.ToolSourceState.Available,
            [new(BuildTargetsToolDefinitions.TargetsDefinition,
                new BuildTargetsTool(implementation, services))])
        { DisplayName = "Build targets", ControlKey = Context.Plugin.Id }, cancellationToken).ConfigureAwait(false);
        registrations.Add(await Context.AgentContext.RegisterAsync("workflow-guidance",
            new WorkflowGuidance(implementation, BuildTargetsGuidance.Clauses),
            cancellationToken).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (var registration in registrations)
            await registration.DisposeAsync().ConfigureAwait(false);
        // Clearing the list, and setting cursors to null below, makes a second Stop dispose
        // nothing.
        registrations.Clear();
        cursors?.Dispose();
        cursors = null;
    }
}
