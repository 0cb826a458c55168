/*
 * Drives durable worker runs through the session manager. RunScheduledWorkerAsync validates the
 * model and acquires a workspace. It then either executes the worker or settles it unexecuted with
 * a diagnostic. If it still owns the slot and the worker holds no resources, it completes the
 * schedule and may wake the originating session's prompt pump. RunOwnedWorkerAsync opens and
 * starts a runtime under the worker's prompt gate, runs either queued communication claims or the
 * last turn's prompt, then finalizes the execution and resolves owned.Settled with the settled
 * session or the finalization failure.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Schedules and commits durable worker runs from preparation to terminal outcome.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    // Prepares a scheduled worker's model and workspace, then executes it or settles it unexecuted.
    private async Task RunScheduledWorkerAsync(ScheduledWorker scheduled)
    {
        // Either branch or the failure handler fills these, and they are read only after the
        // try/catch, so a worker settled unexecuted after a failure still reaches completion and
        // notification.
        StoredSession? settled = null;
        Action? notify = null;
        try
        {
            await workerPlanner.ValidateModelAsync(scheduled.Worker.Model, scheduled.Cancellation.Token)
                .ConfigureAwait(false);
            var prepared = await AcquireWorkerWorkspaceAsync(
                    scheduled.Worker.Id,
                    scheduled.Worker.Revision,
                    scheduled.RunId,
                    workerPlanner.Git,
                    scheduled.Cancellation.Token)
                .ConfigureAwait(false);
            // A cancel requested while the workspace was being acquired stops the run here instead
            // of executing it.
            scheduled.Cancellation.Token.ThrowIfCancellationRequested();
            var status = prepared.Status;
            // Execution happens only for status Idle, Queued or Activating with a Confirmed
            // acquisition; any other combination settles the worker unexecuted, using the
            // workspace diagnostic as the reason.
            if ((status == SessionStatus.Idle || status == SessionStatus.Queued || status == SessionStatus.Activating) &&
                prepared.Worker.Workspace.Acquisition == WorkerWorkspaceAcquisitionState.Confirmed)
            {
                settled = await ExecuteWorkerAsync(
                        prepared.Id, prepared.Revision, scheduled.RunId, scheduled.Cancellation.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                (settled, notify) = await FinishUnexecutedWorkerAsync(
                        scheduled, prepared.Worker.Workspace.Diagnostic)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception failure)
        {
            // A failure in an entry that no longer owns the worker slot is dropped without
            // settling or reporting.
            if (!OwnsWorkerSlot(scheduled))
            {
                return;
            }
            // While the worker still holds resources it is not settled unexecuted; the failure is
            // only reported.
            if (WorkerHasResources(scheduled.Worker.Id))
            {
                ReportWorkerSchedulingFailure(
                    scheduled.Worker.Id, scheduled.Worker.Worker.OriginatingSessionId, failure);
                return;
            }
            // Settling after a failure can itself throw; that second failure is reported and the
            // schedule is not completed.
            try
            {
                (settled, notify) = await FinishUnexecutedWorkerAsync(
                        scheduled, string.Concat("Worker preparation failed ", ExceptionLogText.Cause(failure)))
                    .ConfigureAwait(false);
            }
            catch (Exception finishFailure)
            {
                ReportWorkerSchedulingFailure(
                    scheduled.Worker.Id, scheduled.Worker.Worker.OriginatingSessionId, finishFailure);
                return;
            }
        }

        // Re-checked after both paths so completion runs only for a slot this entry still owns and
        // a worker with no remaining resources.
        if (!OwnsWorkerSlot(scheduled) || WorkerHasResources(scheduled.Worker.Id))
        {
            return;
        }

        try
        {
            // Completion runs before notify, so the notification observes a completed schedule.
            await CompleteScheduledWorkerAsync(scheduled).ConfigureAwait(false);
            notify?.Invoke();
            // Outcome of the last turn; null when nothing was settled or that turn has no outcome.
            var outcome = settled?.Worker.Turns[^1].Outcome;
            // The originating session is woken only for an existing outcome whose delivery is
            // still Pending, and never during shutdown.
            if (outcome != null &&
                settled!.Worker.OutcomeDelivery == WorkerOutcomeDelivery.Pending &&
                !lifetime.ShuttingDown)
            {
                await WakePromptPumpAsync(
                        settled.Worker.OriginatingSessionId,
                        PromptControlFor(settled.Worker.OriginatingSessionId))
                    .ConfigureAwait(false);
            }
            Raise(null, null);
        }
        catch (Exception failure)
        {
            ReportWorkerSchedulingFailure(
                scheduled.Worker.Id, scheduled.Worker.Worker.OriginatingSessionId, failure);
        }
    }

    // Opens and starts an owned worker runtime, runs its turn, and settles the execution.
    private async Task RunOwnedWorkerAsync(OwnedWorkerExecution owned)
    {
        try
        {
            owned.Cancellation.Token.ThrowIfCancellationRequested();
            var control = PromptControlFor(owned.Worker.Id);
            // Opening and starting the runtime happen under the worker's prompt gate, which the
            // finally releases even if opening or starting throws.
            await control.Gate.WaitAsync(owned.Cancellation.Token).ConfigureAwait(false);
            try
            {
                owned.Runtime = await OpenRuntimeAsync(owned.Worker, owned.Cancellation.Token)
                    .ConfigureAwait(false);
                owned.Runtime.AdoptWorker(owned.Worker);
                await owned.Runtime.StartWorkerAsync(owned.Cancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                ReleasePromptControl(control, null);
            }

            // With communication claims the queued-prompt path runs the turn and receives owned;
            // otherwise only the last turn's prompt is sent.
            if (owned.CommunicationClaims.Count > 0)
            {
                await RunQueuedPromptAsync(
                        owned.Worker.Id,
                        PromptControlFor(owned.Worker.Id),
                        owned.Runtime,
                        owned.CommunicationClaims,
                        owned.Cancellation.Token,
                        owned)
                    .ConfigureAwait(false);
            }
            else
            {
                var startedAt = clock.GetUtcNow();
                var turns = owned.Worker.Worker.Turns;
                // The uptake callback settles the worker turn as the runtime reports it.
                var result = await owned.Runtime.PromptAsync(
                        [new SessionPromptPart(turns[^1].Prompt, Array.Empty<Attachment>(), null, null)],
                        null,
                        uptake => SettleWorkerTurnAsync(owned, uptake),
                        owned.RunId,
                        owned.Cancellation.Token)
                    .ConfigureAwait(false);
                // Keeps any result already stored on owned instead of replacing it with the
                // returned one.
                owned.Result ??= result;

                // Reacquired without the cancellation token, so a cancel arriving now cannot skip
                // recording the settled run.
                await control.Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    RecordSettledRun(control, owned.RunId, result, Array.Empty<StoredPromptClaim>(), startedAt);
                }
                finally
                {
                    ReleasePromptControl(control, null);
                }

                // A completion diagnostic turns the run into a failure handled below, even when
                // the outcome is Succeeded.
                if (result.CompletionDiagnostic is { } diagnostic)
                {
                    throw new InvalidOperationException(diagnostic);
                }
                if (owned.Committed == null && result.Outcome == InputRunOutcome.Succeeded)
                {
                    await WakePromptPumpAsync(owned.Worker.Id, control).ConfigureAwait(false);
                }
            }
        }
        catch (Exception failure)
        {
            owned.Failure = failure;
            // A Succeeded result with no completion is cleared so the fallback records a failure.
            // Example: Succeeded plus a completion diagnostic with Completion null gives Rejected
            // with Failed, or Interrupted if the token was cancelled.
            if (owned.Completion == null && owned.Result?.Outcome == InputRunOutcome.Succeeded)
            {
                owned.Result = null;
            }
            // Outcome follows the token and message follows the exception type, so an
            // OperationCanceledException with an uncancelled token yields Failed with "Stopped
            // before dispatch.".
            owned.Result ??= new SessionRunResult(
                InputAcceptance.Rejected,
                owned.Cancellation.Token.IsCancellationRequested
                    ? InputRunOutcome.Interrupted
                    : InputRunOutcome.Failed,
                failure is OperationCanceledException
                    ? "Stopped before dispatch."
                    : string.Concat("Worker execution failed ", ExceptionLogText.Cause(failure)),
                null,
                null,
                null,
                null,
                null);
        }

        try
        {
            // Settled is resolved before notify runs; any exception in finalizing, preparing the
            // notification or forgetting the execution resolves Settled with that exception
            // instead.
            var settled = await FinalizeWorkerExecutionAsync(owned, false).ConfigureAwait(false);
            var notify = PrepareWorkerCompletionNotification(owned, settled, false);
            ForgetWorkerExecution(owned, false);
            owned.Settled.TrySetResult(settled);
            notify?.Invoke();
        }
        catch (Exception failure)
        {
            owned.Settled.TrySetException(failure);
        }

        // After a committed result the originating session's communication queue is refreshed,
        // except during shutdown.
        if (owned.Committed != null && !lifetime.ShuttingDown)
        {
            await RefreshCommunicationQueueAsync(
                    new ConversationOwner(owned.Worker.Worker.OriginatingSessionId),
                    default)
                .ConfigureAwait(false);
        }
        // Raised whether finalization succeeded or failed.
        Raise(null, null);
    }
}
