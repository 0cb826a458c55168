using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

// The core's run for an asker of a typed operation that waits for the work to stop first, and the
// ways out: the owner's choice while the work lingers and the abandonment of the wait.
// `ICoreSessions.BeginWorkStopAsync` holds the request; its end is written here.
public sealed class WorkStops(ICoreSessions sessions, CoreSettings settings, TimeProvider time, ILogger logger,
    INotifier? notifier = null)
{
    // The run of one typed operation under a work-stop, waiting for the work to
    // stop first. The label goes to a toast when the request ends, while a
    // notifier can show it.
    public async Task<Guid> StopWorkAsync(WorkStopOperation operation, string label, bool offersProceedNow = true,
        Action? halting = null, Guid? requesterId = null, CancellationToken cancellationToken = default)
    {
        var requestId = await sessions.BeginWorkStopAsync(operation, label, offersProceedNow, requesterId, cancellationToken).ConfigureAwait(false);
        lock (waiting)
        {
            // The label is kept before the wait so the toast can find it even when the wait fails
            // at once.
            labels[requestId] = label;
        }
        // Called after the request is held and before the wait begins; an exception thrown here
        // ends the request as not completed.
        try
        {
            halting?.Invoke();
        }
        catch
        {
            await EndQuietlyAsync(requestId, completed: false).ConfigureAwait(false);
            throw;
        }
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (waiting)
        {
            waiting[requestId] = cancel;
        }
        try
        {
            // Started before the settings read so a stop that happens during that read is not
            // missed.
            var stopped = sessions.WaitForWorkStoppedAsync(requestId, cancel.Token);
            // The patience a work-stop has before the remaining work is stopped, or
            // none. The time is read from settings when the request waits.
            var wait = await settings.ReadWorkStopForceAfterAsync(cancel.Token).ConfigureAwait(false);
            // With no setting there is no forced stop, and the wait lasts until the work stops or
            // the token ends.
            if (wait is { } after)
            {
                
                lock (waiting)
                {
                    // Recorded so ForcesAt can show the deadline; for example, an after of 30
                    // seconds read at 12:00:00 gives 12:00:30.
                    forcing[requestId] = time.GetUtcNow() + after;
                }
                var expiry = Task.Delay(after, time, cancel.Token);
                // The delay must have run out on its own; a delay that ended through cancellation
                // fails the check, so nothing is forced and the cancellation surfaces from
                // stopped.
                if (await Task.WhenAny(stopped, expiry).ConfigureAwait(false) == expiry && expiry.IsCompletedSuccessfully)
                {
                    logger.Information("Work-stop request {RequestId} stops the turns still running after {Wait}", requestId, after);
                    await sessions.StopRemainingWorkAsync(requestId, cancel.Token).ConfigureAwait(false);
                }
            }
            await stopped.ConfigureAwait(false);
            // The wait is over: the run carries on.
            await sessions.MarkWorkStopProceedingAsync(requestId, cancellationToken).ConfigureAwait(false);
            return requestId;
        }
        catch (Exception error)
        {
            // The wait ended without the run: the request cannot be left holding
            // the turn queues, so it ends as not completed.
            await EndQuietlyAsync(requestId, completed: false).ConfigureAwait(false);
            // A cancellation the asker did not request came through Cancel and is reported with
            // its request id; the asker's own cancellation is rethrown unchanged.
            if (error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The wait was abandoned through `Cancel`, not by the asker's token.
                throw new WorkStopCancelledException(requestId);
            }
            throw;
        }
        finally
        {
            // Removed on every path, so Cancel and ForcesAt see no wait once the run has returned
            // or thrown.
            lock (waiting)
            {
                waiting.Remove(requestId);
                forcing.Remove(requestId);
            }
        }
    }

    // When a wait in progress stops the remaining work if it does not end;
    // `null` for one that has no such time.
    public DateTimeOffset? ForcesAt(Guid requestId)
    {
        lock (waiting)
        {
            return forcing.TryGetValue(requestId, out var at) ? at : null;
        }
    }

    // The owner's choice while a request waits: stop the remaining work now.
    public Task ProceedNowAsync(Guid requestId, CancellationToken cancellationToken = default)
        => sessions.StopRemainingWorkAsync(requestId, cancellationToken);

    // The abandonment of a request's wait in progress.
    public void Cancel(Guid requestId)
    {
        CancellationTokenSource? cancel;
        lock (waiting)
        {
            waiting.TryGetValue(requestId, out cancel);
        }
        // Cancelled outside the lock, so callbacks on the token cannot run while the lock is held;
        // an unknown or finished request does nothing.
        cancel?.Cancel();
    }

    // The end of a request, followed by the toast that announces its outcome.
    public async Task EndAsync(Guid requestId, bool completed, CancellationToken cancellationToken = default)
    {
        try
        {
            await sessions.EndWorkStopAsync(requestId, completed, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The toast is shown even when ending throws, and it takes the label, so a second end
            // finds no label and shows no second toast.
            await AnnounceAsync(requestId, completed).ConfigureAwait(false);
        }
    }

    // Ends a request whose wait failed or was cancelled, logging instead of
    // throwing when the end itself fails.
    private async Task EndQuietlyAsync(Guid id, bool completed)
    {
        try
        {
            await EndAsync(id, completed).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            logger.Warning("Work-stop request {RequestId} could not end: {ErrorDetails}", id, LiveDiagnostics.ExceptionText(error));
        }
    }

    // The toast for a finished or abandoned work-stop, when a notifier exists to
    // show one and the label is still kept. Best effort — an unshown toast is not a
    // broken end.
    private async Task AnnounceAsync(Guid id, bool completed)
    {
        string? label;
        lock (waiting)
        {
            labels.Remove(id, out label);
        }
        if (notifier is null || label is null)
        {
            return;
        }
        try
        {
            await notifier.NotifyAsync(completed
                    ? new ToastNotification(label, "Finished.", ToastLevel.Success)
                    : new ToastNotification(label, "Did not finish.", ToastLevel.Warning))
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            logger.Warning("Work-stop request {RequestId} could not show its toast: {ErrorDetails}", id, LiveDiagnostics.ExceptionText(error));
        }
    }

    // The work's label by request: kept until its end, for the toast.
    private readonly Dictionary<Guid, string> labels = new();

    // The wait in progress by request, so one can be abandoned.
    private readonly Dictionary<Guid, CancellationTokenSource> waiting = new();

    // The instant at which a wait in progress stops the remaining work, by request.
    private readonly Dictionary<Guid, DateTimeOffset> forcing = new();
}

// The abandonment of a work-stop's wait while its run stayed.
public sealed class WorkStopCancelledException(Guid requestId) : OperationCanceledException("The owner cancelled the wait for running work.")
{
    // The request, for the toast that reports the abandonment.
    public Guid RequestId { get; } = requestId;
}
