using System.Runtime.ExceptionServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Lets a phone that drives this device sign in to a provider. The sign-in runs against a
/// presenter that sends the authorization URL over the session to the phone. The flow outlives
/// the request that started it, so each one is tracked by a guid and answered later over
/// <c>signin.open</c>/<c>signin.result</c>. The phone can cancel a flow it started with
/// <c>signin.cancel</c>.
/// </summary>
internal sealed class RemoteSignIns(RemoteLink link, Microsoft.Extensions.Logging.ILogger logger) :
    IRemoteSignIns, IAsyncDisposable
{
    /// <summary>The message a provider's sign-in raises when the person cancels the browser.</summary>
    internal const string CancelledMessage = "The sign-in was cancelled.";

    /// <summary>
    /// Types must list exactly the request types HandleAsync accepts, because Handles routes
    /// messages here by this set.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "signin.cancel",
    };

    /// <summary>
    /// Guards both flows and running, since walkthroughs finish on pool threads while requests and
    /// disposal touch the same collections.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Flow> flows = [];
    private readonly List<Task> running = [];
    private readonly CancellationTokenSource lifetime = new();
    private RemoteLink link = link;
    private Microsoft.Extensions.Logging.ILogger logger = logger;

    /// <inheritdoc/>
    public static bool Handles(string type) => Types.Contains(type);

    /// <inheritdoc/>
    public async Task StartAsync(
        string controller,
        RemoteMessage request,
        Func<IAuthorizationPresenter, CancellationToken, Task<RemoteSignInOutcome>> run,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(run);

        // The guid is the only handle the phone holds, so it is fresh per start and never taken
        // from the request.
        var flow = new Flow(Guid.NewGuid(), controller);
        lock (gate)
        {
            // Registered before signin.started goes out, so a cancel that arrives right after the
            // phone learns the id can find the flow.
            flows[flow.Id] = flow;
        }

        try
        {
            await link.SendAsync(
                controller,
                "signin.started",
                new RemoteSignInStarted(flow.Id),
                request.Id,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // If the phone never learned the id, nothing could cancel or answer the flow, so it is
            // dropped and its token source disposed.
            Forget(flow);
            throw;
        }

        // Detached from the request: the outcome reaches the phone as its own frame whenever the
        // person finishes, and the plugin's lifetime, not the request's, bounds the walkthrough.
        CancellationToken token = lifetime.Token;
        // CancellationToken.None keeps the walkthrough from being skipped when the request's token
        // is already cancelled; only the lifetime token stops it.
        Task walkthrough = Task.Run(() => RunAsync(flow, run, token), CancellationToken.None);
        lock (gate)
        {
            // Completed walkthroughs are pruned here, so the list grows only with flows still
            // running.
            running.RemoveAll(item => item.IsCompleted);
            running.Add(walkthrough);
        }
    }

    /// <inheritdoc/>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        if (message.Type != "signin.cancel")
        {
            throw new ArgumentException($"The request type {message.Type} is not a sign-in request.");
        }

        // An unknown id, or a flow that already finished, leaves flow null, and the reply is still
        // "ok".
        Guid flowId = message.Read<RemoteSignInCancel>().FlowId;
        Flow? flow;
        lock (gate)
        {
            flows.TryGetValue(flowId, out flow);
            if (flow is not null && flow.Controller != from)
            {
                // Only the device that started a sign-in may cancel it.
                flow = null;
            }
        }

        // Cancel runs outside the lock, because it runs the flow's token callbacks, which could
        // otherwise run while the lock is held.
        flow?.Cancel();
        // The phone gets "ok" whether or not a flow was cancelled, so it cannot tell a stale id
        // from one that belongs to another device.
        await link.SendAsync(from, "ok", RemoteEmpty.Value, message.Id, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Stops live walkthroughs and waits for them before returning.</summary>
    public async ValueTask DisposeAsync()
    {
        // Lifetime is cancelled first, so a walkthrough that starts after the snapshot below still
        // sees a cancelled token.
        await lifetime.CancelAsync().ConfigureAwait(false);

        Task[] live;
        lock (gate)
        {
            foreach (Flow flow in flows.Values)
            {
                flow.Cancel();
            }

            // Snapshot taken under the lock; waiting happens outside it, because finishing
            // walkthroughs call Forget, which takes the same lock.
            live = [.. running];
        }

        await Task.WhenAll(live).ConfigureAwait(false);
        // Disposed only after every walkthrough in the snapshot has finished with the token.
        lifetime.Dispose();
    }

    private async Task RunAsync(
        Flow flow,
        Func<IAuthorizationPresenter, CancellationToken, Task<RemoteSignInOutcome>> run,
        CancellationToken cancellationToken)
    {
        RemoteSignInOutcome outcome;
        try
        {
            var presenter = new Presenter(link, flow);
            outcome = await run(presenter, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether by the phone, disposal or a lost link, reaches the phone
            // as this fixed message, not as an error.
            outcome = new RemoteSignInOutcome(false, false, CancelledMessage);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            outcome = new RemoteSignInOutcome(false, false, ex.Message);
        }
        finally
        {
            // The flow is forgotten before the result is sent, so a cancel racing the send finds
            // nothing and Cancel never touches a disposed source.
            Forget(flow);
        }

        try
        {
            // CancellationToken.None lets the result still go out while the plugin is being
            // disposed.
            await link.SendAsync(
                flow.Controller,
                "signin.result",
                new RemoteSignInResult(flow.Id, outcome.Succeeded, outcome.InProgress, outcome.Message),
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RemoteUnavailableException or OperationCanceledException)
        {
            // A result that cannot be delivered is only logged; the walkthrough always ends
            // without throwing.
            RemoteLog.Warning(logger, $"The sign-in result {flow.Id} for {flow.Controller} was not sent", ex);
        }
    }

    private void Forget(Flow flow)
    {
        lock (gate)
        {
            flows.Remove(flow.Id);
        }

        flow.Dispose();
    }

    /// <summary>Forwards the authorization URL to the phone.</summary>
    private sealed class Presenter(RemoteLink link, Flow flow) : IAuthorizationPresenter
    {
        public async Task PresentAsync(Uri authorize, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(authorize);

            // The linked token ends the wait when the caller cancels or the flow is cancelled.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, flow.Cancelled);
            try
            {
                // The send uses the linked token, so a cancel during delivery of the link stops
                // it.
                await link.SendAsync(
                    flow.Controller,
                    "signin.open",
                    new RemoteSignInOpen(flow.Id, authorize.AbsoluteUri),
                    cancellationToken: stop.Token).ConfigureAwait(false);
            }
            catch (RemoteUnavailableException ex)
            {
                // Losing the phone is turned into cancellation, so RunAsync reports
                // CancelledMessage instead of a transport error.
                throw new OperationCanceledException("The device that started the sign-in went away.", ex);
            }

            // Waits until the caller or the flow cancels; the provider's run decides when sign-in
            // is complete.
            await Task.Delay(Timeout.InfiniteTimeSpan, stop.Token).ConfigureAwait(false);
        }
    }

    /// <summary>A walkthrough that has not yet written its result.</summary>
    private sealed class Flow : IDisposable
    {
        private readonly CancellationTokenSource cancel = new();

        public Flow(Guid id, string controller)
        {
            Id = id;
            Controller = controller;
        }

        public Guid Id { get; }

        public string Controller { get; }

        public CancellationToken Cancelled => this.cancel.Token;

        public void Cancel()
        {
            try
            {
                // Cancel can race Forget's Dispose; a flow disposed in between has already
                // finished, so the exception is ignored.
                this.cancel.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Disposed immediately after the walkthrough finished on its own.
            }
        }

        public void Dispose() => this.cancel.Dispose();
    }
}
