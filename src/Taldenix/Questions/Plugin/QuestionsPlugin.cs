/*
 * Wires the questions feature into the agent host. Loading imports the session clears service and
 * registers the request_user tool, the open-questions context handler and the question cards.
 * Starting registers the clear handler with that imported service, so OnLoad must run before
 * Start. Stopping disposes everything.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Questions.Plugin;

public sealed class QuestionsPlugin : AgentPlugin
{
    /// <summary>
    /// Kept in registration order so that Stop can dispose them in reverse.
    /// </summary>
    private readonly List<IPluginRegistration> registrations = [];
    private IConversationClears? clears;
    private IPluginRegistration? clearing;
    private QuestionCards? cards;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        var context = Context;
        clears = context.Services.Import<IConversationClears>(
            "core.sessions",
            "sessions.clears");
        var logger = context.Services.Logging.CreateLogger("Taldenix.Agent.Plugins.Questions");
        var shown = cards = new QuestionCards(
            context.Sessions,
            context.Prompts,
            context.Notifications,
            logger,
            context.Lifetime);
        registrations.Add(await context.Tools.RegisterAsync(
            "request_user",
            new RequestUserTool(context.Sessions, shown),
            cancellationToken).ConfigureAwait(false));
        registrations.Add(await context.AgentContext.RegisterAsync(
            "open-questions",
            new OpenQuestionsHandler(context.Sessions, logger),
            cancellationToken).ConfigureAwait(false));
        registrations.Add(await shown.StartAsync(cancellationToken).ConfigureAwait(false));
    }

    public override async ValueTask Start(CancellationToken cancellationToken)
    {
        clearing = await clears!.RegisterAsync(
            Context.Plugin.Id,
            new QuestionClear(Context.Sessions),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the clear handler first, then registrations newest first, then the cards. The
    /// fields are cleared so a second Stop finds nothing left to dispose.
    /// </summary>
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        if (clearing is not null)
            await clearing.DisposeAsync().ConfigureAwait(false);
        clearing = null;
        foreach (var registration in registrations.AsEnumerable().Reverse())
            await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        if (cards is not null)
            await cards.DisposeAsync().ConfigureAwait(false);
        cards = null;
    }
}
