/*
 * Turns a settled worker run into a WorkerCompletion and commits it to the session store. It
 * retries on a store concurrency conflict only while the stored turn is still this worker's
 * unsettled turn. The completion is built once and kept on the owned execution, so each retry
 * reuses it and changes only the expected revision.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    private async Task CommitWorkerExecutionAsync(OwnedWorkerExecution owned, bool requireIdle)
    {
        StoredSession? current = null;
        SessionRunResult result = owned.Result
            ?? throw new InvalidOperationException("Execution has not settled.");
        if (result.CompletionDiagnostic is { } negotiation) throw new InvalidOperationException(negotiation);

        InputRunOutcome outcome = result.Outcome;
        // Once a turn settle has been attempted, the completion carries neither the settled
        // context nor the usage.
        bool abort = owned.TurnSettleAttempted;
        owned.Completion ??= new WorkerCompletion(
            owned.Worker.Id,
            owned.Worker.Revision,
            outcome,
            outcome switch
            {
                InputRunOutcome.Completed => owned.FinishResponse ??
                    owned.Runtime?.Messages.LastOrDefault(message => message.Role == "assistant" && message.Text.Length > 0)?.Text ??
                    result.Diagnostic ?? "Worker finished without a text response.",
                _ => result.Diagnostic ?? "The worker's turn did not complete.",
            },
            result.Diagnostic,
            abort ? null : result.SettledContext)
        {
            Usage = abort ? null : result.Usage,
            RequireIdle = requireIdle && abort && outcome == InputRunOutcome.Completed &&
                          !owned.Closing && owned.FinishResponse is null,
        };
        while (true)
        {
            try
            {
                StoredQueueChange<StoredSession> change = await store.CompleteWorkerAsync(
                    owned.Completion,
                    CancellationToken.None).ConfigureAwait(false);
                current = ObserveQueue(change);
                // If the stored last turn still has no outcome, the completion is cleared so a
                // later call builds a fresh one.
                if (current.Worker.Turns[^1].Outcome is not null) owned.Committed = current;
                else owned.Completion = null;
                break;
            }
            catch (SessionStoreConcurrencyException)
            {
                // Reread only when the completion identity still matches; otherwise the original
                // conflict belongs to a different settlement and must not be masked as this worker's result.
                StoredSession actual = await store.ReadWorkerAsync(owned.Worker.Id).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("The executing worker was removed before settlement.");
                // Retry only when the stored last turn has this worker's response id, still has no
                // outcome, and its revision differs from the expected one; every other conflict is
                // rethrown unchanged.
                if (actual.Worker.Turns[^1].ResponseId != owned.Worker.Worker.Turns[^1].ResponseId ||
                    !(actual.Worker.Turns[^1].Outcome is null &&
                      actual.Revision != owned.Completion.ExpectedRevision))
                    throw;
                owned.Completion = owned.Completion with { ExpectedRevision = actual.Revision };
            }
        }
    }
}
