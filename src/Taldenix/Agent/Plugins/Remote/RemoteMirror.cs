/*
 * Mirrors prompts reported by connected Harness clients onto the local prompt queue, keyed by the
 * Harness's prompt id, and relays the user's answer or dismissal back over the RemoteLink. Show
 * and Hold add a holder name to a shared card, and Release and ReleaseAll remove it. The card's
 * queue entry is disposed only when its last holder leaves. WithdrawDisconnected, WithdrawAll and
 * an already_closed error from the Harness drop cards whatever holders they have. One lock guards
 * the dictionary and each card's mutable fields, and queue calls and handle disposal run outside
 * it.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Puts every question its Harness asks (<see cref="RemoteMessages.PromptShow"/>) on the local
/// prompt queue, and sends the answer back. Holders ref-count a card: Remote dismisses the prompt only when
/// none remains.</summary>
internal sealed class RemoteMirror
{
    internal const string PanelHolder = "panel";

    /// <summary>
    /// Guards cards and every Card's Holders, Remote and Handle.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Card> cards = [];

    private readonly RemoteLink link;
    private readonly IPromptQueue prompts;
    private readonly IExternalBrowser browser;
    private readonly TimeProvider time;
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    public RemoteMirror(IPromptQueue prompts, RemoteLink link, IExternalBrowser browser, TimeProvider time, Microsoft.Extensions.Logging.ILogger logger)
    {
        this.prompts = prompts;
        this.link = link;
        this.browser = browser;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, and the "task:" prefix keeps every task
    /// holder distinct from PanelHolder.
    /// </summary>
    internal static string TaskHolder(Guid taskId) => "task:" + taskId.ToString("N");

    /// <summary>Registers the Harness's open prompts under a holder, replacing what it reported before — last
    /// time's prompts from the same source leave unless they are still in <paramref name="state"/>.</summary>
    public void Show(string destination, string name, string holder, IReadOnlyList<RemotePrompt> state)
    {
        // Example: this holder held A and B and state has B and C. B is extended, C is added, and
        // the holder is released from A, which disappears unless another holder keeps it.
        var kept = new HashSet<Guid>(state.Select(prompt => prompt.Id));
        foreach (var prompt in state) Hold(destination, name, holder, prompt);

        Guid[] stale;
        lock (gate)
            stale = cards
                .Where(card => card.Value.Destination == destination && card.Value.Holders.Contains(holder) && !kept.Contains(card.Key))
                .Select(card => card.Key)
                .ToArray();
        foreach (var promptId in stale) Release(promptId, holder);
    }

    /// <summary>Registers (or extends) one prompt under a holder. The Harness's per-connection snapshot and
    /// its <see cref="RemoteMessages.PromptShow"/> for the same prompt can both arrive; they share one card.</summary>
    public void Hold(string destination, string name, string holder, RemotePrompt prompt)
    {
        Prompt shown;
        // A prompt the mapping rejects is logged and skipped before any card is created.
        try { shown = RemoteMapping.Prompt(prompt); }
        catch (ArgumentException exception)
        {
            RemoteLog.Warning(logger, $"The Remote prompt {prompt.Id} of {destination} cannot be shown", exception);
            return;
        }

        Card card;
        lock (gate)
        {
            // The first Hold fixes destination, name and creation time. Later ones only add the
            // holder and replace Remote with the newest copy, which AnswerAsync and DismissAsync
            // read.
            if (!cards.TryGetValue(prompt.Id, out var known)) cards[prompt.Id] = known = new Card(destination, name, time.GetUtcNow());
            known.Holders.Add(holder);
            known.Remote = prompt;
            card = known;
        }

        IAsyncDisposable handle;
        try
        {
            // Called on every Hold, not only the first, always with the card's original Created
            // time; the callbacks capture this card instance.
            handle = prompts.SetOwned(
                new QueuedPrompt(prompt.Id, "taldenix.remote", "Remote: " + card.Name,
                    shown, card.Created),
                (reply, token) => AnswerAsync(card, reply, token),
                token => DismissAsync(card, token));
        }
        catch (InvalidOperationException exception)
        {
            // This agent already put a prompt with the Harness's id on its queue — nothing here can show it
            RemoteLog.Warning(logger, $"The Remote prompt {prompt.Id} of {destination} has the id of a local prompt", exception);
            lock (gate) cards.Remove(prompt.Id);
            return;
        }
        // Until this runs, a Withdraw of the card finds no handle and disposes nothing.
        lock (gate) card.Handle = handle;
    }

    public void Release(Guid promptId, string holder)
    {
        Card emptied;
        lock (gate)
        {
            // Example: a card held by PanelHolder and a TaskHolder stays when the panel releases
            // it. It is removed and withdrawn only when the task releases it too. An unknown id or
            // a holder not on the card does nothing.
            if (!cards.TryGetValue(promptId, out emptied!) || !emptied.Holders.Remove(holder) || emptied.Holders.Count > 0) return;
            cards.Remove(promptId);
        }
        Withdraw(emptied);
    }

    public void ReleaseAll(string destination, string holder)
    {
        Guid[] promptIds;
        lock (gate)
            promptIds = cards.Where(card => card.Value.Destination == destination && card.Value.Holders.Contains(holder))
                .Select(card => card.Key).ToArray();
        foreach (var promptId in promptIds) Release(promptId, holder);
    }

    /// <summary>Removes the questions whose Harness is no longer connected.</summary>
    public void WithdrawDisconnected()
    {
        var connected = new HashSet<string>(link.Clients.Select(client => client.ClientId));
        KeyValuePair<Guid, Card>[] stale;
        lock (gate)
        {
            // A card stays only if its Destination equals a connected client's ClientId; its
            // holders do not matter.
            stale = cards.Where(card => !connected.Contains(card.Value.Destination)).ToArray();
            foreach (var card in stale) cards.Remove(card.Key);
        }
        foreach (var card in stale) Withdraw(card.Value);
    }

    public void WithdrawAll()
    {
        Card[] left;
        lock (gate) { left = [.. cards.Values]; cards.Clear(); }
        foreach (var card in left) Withdraw(card);
    }

    /// <summary>
    /// Disposal is started and not awaited.
    /// </summary>
    private static void Withdraw(Card card) => _ = card.Handle?.DisposeAsync().AsTask();

    private async Task AnswerAsync(Card card, PromptReply reply, CancellationToken cancellationToken)
    {
        RemotePrompt prompt;
        lock (gate) prompt = card.Remote!;

        // Opening the page is the user's own click: the agent's browser is the right place for a sign-in
        if (reply is UrlActionReply url && url.Action == UrlPromptAction.Open && prompt.UrlAction?.LaunchUri is { } address
            && Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            await browser.OpenAsync(uri, cancellationToken).ConfigureAwait(false);
            await RequestAsync(card, "prompt.answer",
                new RemotePromptAnswer(prompt.Id, new RemoteReply("urlAction") { UrlAction = "openedElsewhere" }), cancellationToken).ConfigureAwait(false);
            return;
        }

        await RequestAsync(card, "prompt.answer", new RemotePromptAnswer(prompt.Id, RemoteMapping.Reply(reply)), cancellationToken).ConfigureAwait(false);
    }

    private async Task DismissAsync(Card card, CancellationToken cancellationToken)
    {
        Guid remoteId;
        lock (gate) remoteId = card.Remote!.Id;

        // A prompt the Harness already closed needs no dismissing
        try { await RequestAsync(card, "prompt.dismiss", new RemotePromptDismiss(remoteId), cancellationToken).ConfigureAwait(false); }
        catch (InvalidOperationException exception) when (exception.InnerException is RemoteErrorException { Code: "already_closed" }) { }
    }

    private async Task RequestAsync(Card card, string type, object body, CancellationToken cancellationToken)
    {
        RemoteMessage response;
        // Unavailable and timeout become InvalidOperationException with a message naming the card,
        // keeping the original as inner exception.
        try { response = await link.RequestAsync(card.Destination, type, body, cancellationToken).ConfigureAwait(false); }
        catch (RemoteUnavailableException exception) { throw new InvalidOperationException(card.Name + " is not connected.", exception); }
        catch (TimeoutException exception) { throw new InvalidOperationException(card.Name + " did not answer.", exception); }

        try { response.Expect("ok"); }
        catch (RemoteErrorException exception)
        {
            // already_closed means the Harness no longer has the prompt, so the card goes now. The
            // error is still rethrown, and DismissAsync filters on this code through the inner
            // exception.
            if (exception.Code == "already_closed") Drop(card);
            throw new InvalidOperationException(exception.Message, exception);
        }
    }

    private void Drop(Card card)
    {
        lock (gate)
        {
            // Removes only if the dictionary still holds this very instance. If the card was
            // released and a new Hold reused the id, the newer card must stay.
            if (card.Remote is null || !cards.TryGetValue(card.Remote.Id, out var current) || !ReferenceEquals(current, card)) return;
            cards.Remove(card.Remote.Id);
        }
        Withdraw(card);
    }

    private sealed class Card(string destination, string name, DateTimeOffset created)
    {
        public string Destination => destination;
        public string Name => name;
        public DateTimeOffset Created => created;
        /// <summary>
        /// Ordinal set: a holder counts once however often it is added, so one Release undoes
        /// repeated Show or Hold calls from it.
        /// </summary>
        public HashSet<string> Holders { get; } = new(StringComparer.Ordinal);
        public RemotePrompt? Remote { get; set; }
        public IAsyncDisposable? Handle { get; set; }
    }
}
