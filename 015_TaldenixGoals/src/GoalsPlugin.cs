using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;
namespace Taldenix.Goals;
// The Goals plugin (section 2): one goal per owner, worked to unattended,
// grounded in the owner's own evidence rather than estimates, persisted
// across restarts and checkpointed -- not hardened -- across compaction. It
// turns on the bar button, the proposal tools, the duty the owner's ongoing
// instructions carry under goal_pursuit, and the wait that makes steady
// pursuit possible. Everything this version stores stays local: nothing
// this plugin writes leaves the machine.
public sealed class GoalsPlugin : AgentPlugin
{
    public const string BarId = "goal-bar";
    public const string PanelId = "goal-editor";
    // Each plugin context's coordinator, so the tool and command handlers,
    // the continuation and the editor panel share one wake surface.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Taldenix.Agent.Plugin.PluginContext, Taldenix.Goals.GoalCoordinator> Coordinators =
        new System.Runtime.CompilerServices.ConditionalWeakTable<Taldenix.Agent.Plugin.PluginContext, Taldenix.Goals.GoalCoordinator>();
    /// <summary>
    /// Throws once Stop has removed the entry, so handlers reached after shutdown fail loudly
    /// instead of building a fresh coordinator.
    /// </summary>
    internal static GoalCoordinator For(PluginContext context)
        => Coordinators.TryGetValue(context, out var found)
            ? found : throw new InvalidOperationException("Goals is not running.");
    private readonly List<IPluginRegistration?> registrations = new();
    private IPluginRegistration? continuation;
    private IPluginRegistration? clearing;
    private IConversationClears? clears;
    private ILogger? logger;
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        var coordinator = new GoalCoordinator(Context);
        var session = Context.UserServices.Services.Get<IConversationSession>();
        clears = Context.UserServices.Services.Get<IConversationClears>();
        var continuations = Context.UserServices.Services.Get<IConversationContinuations>();
        var ui = Context.UserServices.Services.Get<IPluginUi>();
        logger = Context.UserServices.Services.Get<ILoggerFactory>().CreateLogger("Taldenix.Goals");
        if (ui is null)
            throw new InvalidOperationException("The Goals plugin needs plugin UI services.");
        // Add throws if this context already has a coordinator, so a second OnLoad on the same
        // context fails rather than replacing the shared one.
        Coordinators.Add(Context, coordinator);
        registrations.Add(ui.Items.Register(new GoalBar(coordinator, session)));
        registrations.Add(await ui.Panels.RegisterAsync(new GoalPanel(coordinator), cancellationToken)
            .ConfigureAwait(false));
        // Removing a panel beneath the host must release the attachment
        // itself: a second attachment to the same panel would reuse a wiki
        // preview host that is no longer aboard.
        registrations.Add(Context.UserServices.Services.Get<IGoalRelationChanges>()
            .Register(coordinator.Relations));
        continuation = await continuations.RegisterAsync(Context.Plugin.Id,
            new GoalContinuation(coordinator, session), cancellationToken).ConfigureAwait(false);
    }
    public override async ValueTask Start(CancellationToken cancellationToken)
    {
        var coordinator = For(Context);
        clearing = await clears!.RegisterAsync(Context.Plugin.Id, new GoalClear(coordinator),
            cancellationToken).ConfigureAwait(false);
        // A held wait restarts against its persisted deadline; waiting again
        // while the agent is busy defers to PluginsReady. In the background:
        // a slow file must not stall startup, and a late failure is a log
        // line, not a degraded plugin.
        var lifetime = Context.Lifetime;
        // The task is given CancellationToken.None so that it always starts; the lifetime token
        // passed inside is what ends the pass.
        _ = Task.Run(async () =>
        {
            try { await coordinator.ContinueWorkingGoalsAsync(lifetime).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception e)
            {
                GoalLog.Failure(logger, "The restart pass of the Goals plugin failed.", e);
            }
        }, CancellationToken.None);
    }
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The clear and continuation registrations come off before the
        // coordinator stops, so no fact reaches a stopping plugin.
        if (clearing is not null) await clearing.DisposeAsync().ConfigureAwait(false);
        clearing = null;
        if (continuation is not null) await continuation.DisposeAsync().ConfigureAwait(false);
        continuation = null;
        // TryGetValue leaves coordinator null if OnLoad failed before adding it; the later steps
        // then skip it.
        Coordinators.TryGetValue(Context, out var coordinator);
        if (coordinator is not null) await coordinator.StopAsync().ConfigureAwait(false);
        // Registrations are disposed only after the coordinator has stopped, so nothing it is
        // still finishing loses its bar, panel or relation hook.
        foreach (var registration in registrations)
            await registration!.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        if (coordinator is not null)
        {
            // Disposed last, after every user of it is gone, because disposing also disposes the
            // store's per-owner locks.
            coordinator.Dispose();
            // Removing the entry makes For throw from here on.
            Coordinators.Remove(Context);
        }
    }
}
