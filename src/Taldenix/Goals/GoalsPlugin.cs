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
        // The host's sessions role exports the continuation and clear services; the relation hook
        // of the other plugin API has no place in this one.
        var continuations = Context.Services.Import<IConversationContinuations>("core.sessions", "sessions.continuations");
        clears = Context.Services.Import<IConversationClears>("core.sessions", "sessions.clears");
        logger = Context.Services.Logging.CreateLogger("Taldenix.Goals");
        var coordinator = new GoalCoordinator(Context.Sessions, Context.BackgroundWorkers, Context.DataStore, continuations,
            new GoalDrafts(), Context.Plugin.Id, logger, lifetime: Context.Lifetime);
        // Add throws if this context already has a coordinator, so a second OnLoad on the same
        // context fails rather than replacing the shared one.
        Coordinators.Add(Context, coordinator);
        Func<Taldenix.Agent.Common.UI.Dialogs.ConfirmationRequest, CancellationToken, Task<bool>> confirm = Context.Ui.ConfirmAsync;
        registrations.Add(await Context.Tools.RegisterAsync("goal", new GoalTool(coordinator, Context.BackgroundWorkers, confirm),
            cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Tools.RegisterAsync("session_goal", new SessionGoalTool(coordinator), cancellationToken)
            .ConfigureAwait(false));
        registrations.Add(await Context.AgentContext.RegisterAsync("goal", new GoalTurnContext(coordinator), cancellationToken)
            .ConfigureAwait(false));
        // The bar sits after the transcript and the editor opens as a right panel (the manifest's surfaces).
        registrations.Add(await Context.Ui.RegisterAsync<GoalBar>(BarId, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Ui.RegisterAsync<GoalPanel>(PanelId, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Composer.RegisterSourceAsync("goal", new GoalComposer(coordinator, Context.Notifications!, confirm),
            cancellationToken).ConfigureAwait(false));
        // Pause-on-stop follows the session roster.
        registrations.Add(await Context.Sessions.SubscribeSessionsAsync(coordinator.ObserveAsync, cancellationToken)
            .ConfigureAwait(false));
        continuation = await continuations.RegisterAsync(Context.Plugin.Id,
            new GoalContinuation(coordinator), cancellationToken).ConfigureAwait(false);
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
            try
            {
                await coordinator.SeedStatusesAsync(lifetime).ConfigureAwait(false);
                await coordinator.ContinueWorkingGoalsAsync(lifetime).ConfigureAwait(false);
            }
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
        // still finishing loses its tools or handlers.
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
