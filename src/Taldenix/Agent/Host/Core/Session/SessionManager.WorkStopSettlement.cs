/*
 * Coordinates work stops and related session shutdown steps, with one open stop held in a field
 * guarded by roster.Gate. Settling a stop waits for the target runs, then for each session's
 * prompt pump and running operations, then for worker activities. It then flushes, saves retained
 * context and moves Closing sessions to Paused under each session's prompt-control gate, and
 * completes or faults the stop's Stopped signal. Waiters match the open stop by request id, join
 * it and then resume. Workspace preparation can be cancelled and awaited, a live background worker
 * can be asked to finish, and folders can be appended to a session's policy directories.
 */
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns live session registration, metadata mutations, lifecycle admission, runtime
/// construction, and termination.
/// </summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier,
    ISessionManager, IToolReturnSource
{

    /// <summary>
    /// The single open work stop, or null; it is read under roster.Gate.
    /// </summary>
    private OpenWorkStop? workStop;

    /// <summary>
    /// Returns at once when no open stop has this request id; otherwise it joins that stop's
    /// attempt and only then resumes after it.
    /// </summary>
    private async Task WaitForWorkStopAsync(Guid requestId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        OpenWorkStop? stop;
        // The stop is captured under the lock so that both awaits below run without holding
        // roster.Gate.
        lock (roster.Gate)
            stop = workStop is not null && workStop.Id == requestId ? workStop : null;
        if (stop is null)
            return;

        await JoinWorkStopAttemptAsync(stop, cancellationToken).ConfigureAwait(false);
        await ResumeAfterWorkStopAsync(stop).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels and awaits the session's in-flight workspace preparation; a session with no prompt
    /// control has nothing to fence.
    /// </summary>
    private async Task FenceSessionWorkspacePreparationAsync(Guid sessionId)
    {
        var control = executions.ExistingControl(sessionId);
        if (control is null)
            return;

        Task? preparation;
        CancellationTokenSource? cancellation;
        // The pair is read under the gate, which is released again before cancelling and awaiting
        // so the gate is not held during the wait.
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            preparation = control.WorkspacePreparation;
            cancellation = control.WorkspaceCancellation;
        }
        finally
        {
            ReleasePromptControl(control);
        }

        if (cancellation is not null)
            await cancellation.CancelAsync().ConfigureAwait(false);
        if (preparation is not null)
            await preparation.ConfigureAwait(false);

        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another preparation may be installed while the gate is free; it and its cancellation
            // source are left alone, and only the awaited one is cleared and disposed.
            if (ReferenceEquals(control.WorkspacePreparation, preparation))
            {
                control.WorkspacePreparation = null;
                control.WorkspaceCancellation = null;
                cancellation?.Dispose();
            }
        }
        finally
        {
            ReleasePromptControl(control);
        }
    }

    /// <inheritdoc />
    public async Task<ConversationCommandStatus> FinishBackgroundWorkerAsync(
        Guid workerId,
        string? response,
        WorkerCommandAuthority authority,
        CancellationToken cancellationToken = default)
    {
        using var activity = BeginCommand(false);
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentException.ThrowIfNullOrWhiteSpace(response);
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await store.ReadWorkerAsync(workerId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker does not exist.");
            RequireWorkerAuthority(authority, stored, allowSelf: true);
            var lastTurn = stored.Worker.Turns[^1];
            // An already completed last turn, any other recorded outcome, or an idle stored status
            // all give Unavailable.
            if (lastTurn.Outcome?.State == InputRunOutcome.Completed)
                return ConversationCommandStatus.Unavailable;
            if (lastTurn.Outcome is not null || stored.Status == SessionStatus.Idle)
                return ConversationCommandStatus.Unavailable;
            var execution = workers.Execution(workerId);
            // Only a live execution that is not closing can accept the finish; a rejected request
            // gives Unavailable, and no usable execution gives Closed.
            if (execution is not null && !execution.Closing)
            {
                if (!execution.RequestFinish(response))
                    return ConversationCommandStatus.Unavailable;
                // Wake is called only after RequestFinish has accepted the response.
                execution.Wake();
                return ConversationCommandStatus.Accepted;
            }
            return ConversationCommandStatus.Closed;
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
    }

    /// <summary>
    /// Runs on its own to completion: every failure is caught and moved into open.Stopped, and
    /// Raise is called whether it succeeded or failed.
    /// </summary>
    private async Task SettleWorkStopAsync(WorkStopTarget[] targets, OpenWorkStop open)
    {
        try
        {
            foreach (var target in targets)
            {
                var runtime = RuntimeFor(target.Owner);
                // Targets whose owner has no runtime are skipped rather than waited for.
                if (runtime is null) continue;
                await runtime.WaitForRunSettlementAsync(target.RunId,
                    CancellationToken.None).ConfigureAwait(false);
            }

            foreach (var session in open.Sessions)
            {
                await WaitForPromptPumpAsync(session.Id).ConfigureAwait(false);
                var runtime = RuntimeFor(session);
                if (runtime is not null)
                    await runtime.WaitForRunningOperationsAsync().ConfigureAwait(false);
            }

            Task[] settled;
            // The completion tasks are snapshotted under roster.Gate and awaited after the lock is
            // released.
            lock (roster.Gate)
                settled = workers.ActivityCompletions();
            await Task.WhenAll(settled).ConfigureAwait(false);

            await FlushAsync().ConfigureAwait(false);
            foreach (var session in open.Sessions)
            {
                var control = executions.ExistingControl(session.Id);
                // Sessions without prompt control are still saved, just without taking a gate.
                if (control is not null)
                    await control.Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var runtime = RuntimeFor(session);
                    if (runtime is not null)
                        await runtime.SaveRetainedContextAsync().ConfigureAwait(false);
                    var lifecycle = await store.ReadSessionLifecycleAsync(session,
                        CancellationToken.None).ConfigureAwait(false);
                    // Closing becomes Paused, Initializing faults the whole stop, and any other
                    // status or a missing lifecycle is left unchanged.
                    if (lifecycle is not null &&
                        lifecycle.Status == SessionStatus.Closing)
                    {
                        await SaveSessionLifecycleAsync(
                            lifecycle with { Status = SessionStatus.Paused },
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    else if (lifecycle is not null &&
                        lifecycle.Status == SessionStatus.Initializing)
                    {
                        // This exception ends the loop, so later sessions are not saved and
                        // Stopped is faulted.
                        throw new InvalidOperationException(
                            "The session has not finished initialization.");
                    }
                }
                finally
                {
                    if (control is not null)
                        ReleasePromptControl(control);
                }
            }
            open.Stopped.TrySetResult();
        }
        catch (Exception exception)
        {
            open.Stopped.TrySetException(exception);
        }
        Raise();
    }

    /// <summary>
    /// Appends folders to the session's policy directories and returns the resulting revision.
    /// </summary>
    private async Task<long> UpdateRecordAsync(
        StoredSession record,
        IReadOnlyList<string> folders)
    {
        // The new list is the existing directories followed by the folders, with no de-duplication
        // here: for example, [a, b] plus [c] gives [a, b, c]. Mode, primary and read directories
        // are carried over unchanged.
        var snapshot = (await ApplySessionUpdateAsync(new SessionUpdate(
                record.Id,
                record.Revision)
            {
                Policy = new SessionPolicyEdit(
                    record.Mode,
                    [
                        .. record.Directories,
                        .. folders
                    ])
                    {
                        PrimaryDirectory = record.PrimaryDirectory,
                        ReadDirectories = record.ReadDirectories
                    }
            },
            CancellationToken.None).ConfigureAwait(false)).Snapshot;
        return snapshot.Revision;
    }
}
