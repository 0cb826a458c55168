using System.Threading.Channels;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Carries out a Destination's sign-in to one of its services: the agent-sdk
/// prompt surface here, the Destination's own browser there, and back the
/// result. The Destination seals the grant under its own keys, so the code
/// and grant cross the link only ever sealed.
/// </summary>
internal sealed class RemoteSignInClient : IDisposable
{
    /// <summary>The same "you can finish this yourself" note <see cref="RemoteVault"/> names.</summary>
    internal const string SignInNote =
        "Sign in on the page that opened in your browser. This finishes by itself.";

    internal const string CodeLabel = "The code the sign-in page shows";

    /// <summary>
    /// How long an open front channel waits for its hand-off from the link's
    /// receive loop before it's reaped. The Destination gives up on its own
    /// 10 minutes after its browser fails to open, so a flow unclaimed past
    /// this point has no consumer coming: its retained state otherwise
    /// accumulates without bound across flows whose Destination died at the
    /// launch step.
    /// </summary>
    private static readonly TimeSpan Unclaimed = TimeSpan.FromMinutes(10);

    private readonly RemoteLink link;
    private readonly IPrompts prompts;
    private readonly IExternalBrowser browser;
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly Dictionary<(string Destination, Guid FlowId), (Channel<RemoteMessage> Queue, DateTimeOffset Opened)> flows = [];

    public RemoteSignInClient(RemoteLink link, IPrompts prompts, IExternalBrowser browser, TimeProvider time)
    {
        this.link = link;
        this.prompts = prompts;
        this.browser = browser;
        this.time = time;
        link.Received += OnReceivedAsync;
    }

    /// <summary>Runs one sign-in against <paramref name="destination"/>'s service.</summary>
    public Task<RemoteSignInResult> SignInAsync(
        RelayClientInfo destination, string type, object body, Guid session, CancellationToken cancellationToken) =>
        SignInAsync(
            destination, type, body,
            (open, token) => PresentAsync(destination, open, session, token), cancellationToken);

    internal delegate Task Presenter(RemoteSignInOpen open, CancellationToken cancellationToken);

    public async Task<RemoteSignInResult> SignInAsync(
        RelayClientInfo destination,
        string type,
        object body,
        Presenter present,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(present);

        // Correlation by the link's per-request id runs only while the first
        // response is pending (RemoteLink.RequestAsync), so the reply that
        // starts the flow names its FlowId and is itself the hand-off.
        var started = (await link
            .RequestAsync(destination.ClientId, type, body, cancellationToken)
            .ConfigureAwait(false))
            .Expect("signin.started")
            .Read<RemoteSignInStarted>();
        var queue = Flow(destination.ClientId, started.FlowId);
        var launched = false;
        using var cycle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task? current = null;
        try
        {
            while (true)
            {
                // A fresh read is issued each pass, so a message that arrives while a prompt is up
                // is never lost; only the most recent open's prompt is raced.
                var arrived = queue.Reader.ReadAsync(cycle.Token).AsTask();
                if (current != null)
                {
                    // Racing the prompt against the queue lets a user cancel end the wait; if the
                    // prompt finishes first, awaiting it surfaces its own exception before the
                    // generic one.
                    await Task.WhenAny(arrived, current).ConfigureAwait(false);
                    if (!arrived.IsCompleted)
                    {
                        await current.ConfigureAwait(false);
                        throw new OperationCanceledException("The sign-in page closed before the sign-in finished.");
                    }
                }
                var message = await arrived.ConfigureAwait(false);
                if (message.Type == "signin.result")
                {
                    // Set on a result so the finally block sends no cancel for a flow the
                    // Destination has already closed.
                    launched = true;
                    return message.Read<RemoteSignInResult>();
                }
                var open = message.Read<RemoteSignInOpen>();
                // Only an absolute https address is opened; anything else still gets a prompt, and
                // PresentAsync then rejects it if it isn't absolute.
                if (Uri.TryCreate(open.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                {
                    await browser.OpenAsync(uri, cancellationToken).ConfigureAwait(false);
                }
                // Each new open replaces the tracked prompt, and the earlier one is left to run
                // until cycle is cancelled.
                current = present(open, cycle.Token);
            }
        }
        finally
        {
            // Cancelling first lets the prompt's read loop end, so awaiting it below cannot hang.
            await cycle.CancelAsync().ConfigureAwait(false);
            if (current != null)
            {
                try
                {
                    await current.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The prompt reports its own outcome; the flow already has.
                }
            }

            // Removed before the cancel goes out, so a late open or result for this flow opens a
            // new entry that Flow later reaps as stale.
            lock (gate)
                flows.Remove((destination.ClientId, started.FlowId));
            // Runs on every exit without a result: a thrown exception, caller cancellation or a
            // closed prompt.
            if (!launched)
                await CancelAsync(destination, started.FlowId).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        link.Received -= OnReceivedAsync;
        lock (gate)
        {
            // Completing each writer makes any pending ReadAsync fail with ChannelClosedException
            // instead of waiting forever.
            foreach (var flow in flows.Values)
                flow.Queue.Writer.TryComplete();
            flows.Clear();
        }
    }

    private async Task PresentAsync(
        RelayClientInfo destination, RemoteSignInOpen open, Guid session, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(open.Uri, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("The Destination named a sign-in page address that is not absolute.");
        // The Destination's own account-store store requires a *presented* sign-in
        // prompt (RemoteVault; same "you can finish this yourself" note): the
        // browser opening — by the Destination itself — and its outcome are what
        // finish the prompt, not any work here.
        var prompt = new UrlActionPrompt(
            $"Remote: {destination.Name}",
            SignInNote,
            new Uri(uri.GetLeftPart(UriPartial.Path), UriKind.Absolute),
            [UrlPromptAction.Open, UrlPromptAction.Cancel])
        {
            LaunchUri = uri,
            SessionId = session,
            Blocking = true,
        };
        await using var lease = await prompts.ShowUrlActionAsync(prompt, cancellationToken).ConfigureAwait(false);
        // Open and any other action keep the prompt waiting; only Cancel ends it, so this method
        // never returns normally.
        while (await lease.ReadActionAsync(cancellationToken).ConfigureAwait(false) != UrlPromptAction.Cancel)
        {
        }
        throw new OperationCanceledException("The sign-in was cancelled.");
    }

    private async Task CancelAsync(RelayClientInfo destination, Guid flowId)
    {
        try
        {
            // Unsolicited (the Destination may not know the flow by then), so
            // it's fired and never read back.
            _ = await link
                .RequestAsync(destination.ClientId, "signin.cancel", new RemoteSignInCancel(flowId), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            // Best effort: the Destination's own page close and 10-minute
            // expiry are the ground rule.
        }
    }

    private Channel<RemoteMessage> Flow(string destination, Guid flowId)
    {
        lock (gate)
        {
            // Both the starting reply and the receive loop can reach here first for a flow, so
            // whichever comes second gets the same queue.
            if (flows.TryGetValue((destination, flowId), out var existing))
                return existing.Queue;
            var now = time.GetUtcNow();
            // Stale entries are swept only when a new flow is opened, so one opened more than ten
            // minutes ago stays until the next opening.
            foreach (var stale in flows
                .Where(flow => now - flow.Value.Opened > Unclaimed)
                .Select(flow => flow.Key)
                .ToArray())
                flows.Remove(stale);
            // SingleReader matches the single SignInAsync loop that reads a flow; writes can come
            // from the receive loop at any time.
            var queue = Channel.CreateUnbounded<RemoteMessage>(new UnboundedChannelOptions { SingleReader = true });
            flows[(destination, flowId)] = (queue, now);
            return queue;
        }
    }

    private Task OnReceivedAsync(string from, RemoteMessage message)
    {
        // Replies to a request are left to RemoteLink's own correlation; only unsolicited open and
        // result messages are routed here.
        if (message.ReplyTo is not null || message.Type is not ("signin.open" or "signin.result"))
            return Task.CompletedTask;
        var flowId = message.Type == "signin.open"
            ? message.Read<RemoteSignInOpen>().FlowId
            : message.Read<RemoteSignInResult>().FlowId;
        // Keyed by sender as well as FlowId, so another machine reusing a FlowId cannot feed this
        // flow. TryWrite fails quietly once Dispose has completed the queue.
        Flow(from, flowId).Writer.TryWrite(message);
        return Task.CompletedTask;
    }
}
