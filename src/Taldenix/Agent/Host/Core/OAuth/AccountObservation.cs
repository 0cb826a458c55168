/*
 * Coalesces change notifications into serial callback runs: the first caller of NotifyAsync
 * becomes the runner and keeps calling the callback until a pass finds no new notification, while
 * concurrent callers only mark work pending. All fields are read and written under gate, but the
 * callback runs outside it. DisposeAsync clears the callback, which ends the runner's loop and
 * makes later notifications return at once, then disposes the bound subscription and cancels the
 * token given to the callback.
 */
using Taldenix.OAuthBroker.Client;
using Serilog;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// Runs the change callback for a broker notification subscription one call at a time; notifications that arrive
/// while it runs lead to one more call. Disposal detaches the subscription and cancels the running callback.
/// </summary>
internal sealed class AccountObservation : IAsyncDisposable
{
    private readonly Lock gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private ILogger logger;
    private Func<CancellationToken, ValueTask>? callback;
    private IAsyncDisposable? source;
    private bool running;
    private bool pending;

    public AccountObservation(Func<CancellationToken, ValueTask> changed, ILogger logger)
    {
        this.logger = logger; callback = changed;
    }
    internal void Bind(IAsyncDisposable subscription) => source = subscription;
    internal async ValueTask NotifyAsync()
    {
        using (var entered = gate.EnterScope())
        {
            if (callback is null) return;
            pending = true;
            // A caller that finds a runner already looping returns without waiting; the runner's
            // next pass serves its notification.
            if (running) return;
            running = true;
        }
        while (true)
        {
            Func<CancellationToken, ValueTask> callback;
            using (var entered = gate.EnterScope())
            {
                if (!pending || this.callback is null)
                {
                    running = false; break;
                }
                // Taking a local copy under the lock lets DisposeAsync null the field while a call
                // is in flight.
                pending = false; callback = this.callback;
            }
            // Cancellation during disposal is expected and swallowed; any other failure is logged
            // and the loop goes on, so one failed call does not stop later notifications.
            try { await callback(lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error)
            {
                logger.Error("OAuth account observer failed: {Error}", LiveDiagnostics.ExceptionText(error));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        IAsyncDisposable? subscription;
        using (var entered = gate.EnterScope())
        {
            // A second dispose finds callback null and returns, so the subscription is disposed
            // and the token cancelled only once.
            if (callback is null) return;
            callback = null; subscription = source; source = null;
        }
        if (subscription is not null) await subscription.DisposeAsync().ConfigureAwait(false);
        await lifetime.CancelAsync().ConfigureAwait(false);
    }
}
