/*
 * Tracks a conversation's queued prompts and input deliveries through the SQLite store. It
 * completes a run's input attempts, repairs every queue after a restart, deletes a conversation's
 * input data, and keeps the set of conversations to resume. Queue writers go through
 * QueueTransactionAsync, which opens a context and transaction, loads the owner row, runs the
 * caller's action, saves, reads a queue snapshot and commits. Each call that changes queue or
 * input rows bumps the owner's QueueRevision, and CompareQueueVersion checks that counter against
 * what a caller last saw. When an input reaches a final state, ReleaseInputBytesAsync deletes its
 * attachment rows and first lets the omission callback choose which names to record.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
{
    /// <summary>
    /// Records the outcome of each input attempt tagged with runId. The lifecycle update, optional
    /// context commit and optional usage settlement go in the same queue transaction. Returns the
    /// committed context, or null when none was given, with the queue snapshot. This method is not
    /// async, so the argument checks before QueueTransactionAsync throw at call time rather than
    /// through the returned task.
    /// </summary>
    public Task<StoredQueueChange<StoredExecutionContext>> CompleteRunAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        AttachmentOmission omission,
        StoredSessionLifecycle lifecycle,
        ContextCommit? context = null,
        IReadOnlyList<Guid>? confirmedInputIds = null,
        UsageSettlement? usage = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(runId);
        ArgumentNullException.ThrowIfNull(omission);
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }
        // Duplicate ids collapse in the set. Each id is removed once its input matches the run, so
        // any id still present after the scan names no attempt of this run in this conversation.
        var confirmed = (confirmedInputIds ?? []).ToHashSet();
        // The whole batch is validated before any byte tree is written.
        foreach (var input in confirmed)
        {
            SessionRowCodec.ValidateId(input);
        }

        // The commit is prepared before the transaction opens, so that work happens outside the
        // database transaction.
        var prepared = context is null
            ? null
            : SessionRowCodec.PrepareContextCommit(context);
        SessionRowCodec.ValidateSessionLifecycle(lifecycle);
        return QueueTransactionAsync<StoredExecutionContext>(owner, async (data, session) =>
        {
            var row = await data.Sessions.SingleAsync(
                    item => item.Id == owner.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            SessionRowCodec.ApplySessionLifecycle(row, lifecycle);
            StoredExecutionContext? committed = prepared is null
                ? null
                : await ApplyContextCommitAsync(data, prepared, owner, cancellationToken)
                    .ConfigureAwait(false);
            if (usage is not null)
            {
                await ApplyUsageSettlementAsync(data, owner, usage, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The run id is matched against each input's decoded attempt list rather than in the
            // query, so every input of the conversation is loaded.
            var inputs = await data.InputDeliveries
                .Where(item => item.OwnerId == owner.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            var changed = false;
            var foundRun = false;
            foreach (var input in inputs)
            {
                var attempts =
                    SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
                var touched = false;
                var accepted = false;
                var settledHere = false;
                var confirmInput = confirmed.Contains(input.Id);
                var matched = false;
                for (var index = 0; index < attempts.Count; index++)
                {
                    var attempt = attempts[index];
                    if (attempt.RunId != runId)
                    {
                        continue;
                    }

                    foundRun = true;
                    matched = true;
                    // CompleteInputAttempt gets the confirmation flag, so a confirmed input's
                    // attempt is completed differently from an unconfirmed one.
                    var updated = SessionRowCodec.CompleteInputAttempt(
                        attempt,
                        outcome,
                        confirmInput);
                    if (attempt.Acceptance == InputAcceptance.Unknown)
                    {
                        // The store atomically decides: an Unknown that still holds
                        // its claim returned pending if unsent, settled otherwise.
                        var queued = await data.PromptQueue
                            .SingleOrDefaultAsync(
                                item => item.PromptId == input.Id,
                                cancellationToken)
                            .ConfigureAwait(false);
                        // Only a queue row that is still Claimed under this attempt's ClaimId is
                        // acted on. A missing row, a row claimed by another attempt, or a row in
                        // any other state is left alone.
                        if (queued?.ClaimId == attempt.ClaimId &&
                            queued.State == PromptState.Claimed)
                        {
                            if (SessionRowCodec.ReturnsWhenUnsent(input.Kind))
                            {
                                SessionRowCodec.ReturnToPending(queued);
                            }
                            else
                            {
                                SettleUnsent(
                                    data,
                                    input,
                                    queued,
                                    "This prompt may not have been sent. It is not sent again.");
                                // SettleUnsent only marks the queue row for removal, so the
                                // terminal check below must not rely on a database query to see it
                                // gone.
                                settledHere = true;
                            }
                        }
                    }

                    // touched reflects changes to the attempt record only. accepted reads the
                    // acceptance from before CompleteInputAttempt ran.
                    touched |= updated != attempt;
                    attempts[index] = updated;
                    accepted |= attempt.Acceptance == InputAcceptance.Accepted;
                }

                // Confirming consumption is allowed only when at least one of this input's
                // attempts for the run was accepted; otherwise the whole call fails.
                if (matched && confirmInput)
                {
                    if (!accepted)
                    {
                        throw new ArgumentException(
                            "Consumption confirmation requires an accepted submission.",
                            nameof(confirmedInputIds));
                    }

                    _ = confirmed.Remove(input.Id);
                }

                if (!touched)
                {
                    continue;
                }

                // The attempt list is re-encoded only when some attempt actually changed.
                input.Attempts = JsonSerializer.Serialize(attempts);
                // An input is final when it was accepted or discarded and no queue row remains.
                // AnyAsync queries the database, where a row removed by SettleUnsent still exists
                // until save, so settledHere covers that case. A row returned to pending still
                // exists, so that input is not final.
                var terminal = (accepted || input.Discarded) &&
                    (settledHere ||
                    !await data.PromptQueue.AnyAsync(
                            item => item.PromptId == input.Id,
                            cancellationToken)
                        .ConfigureAwait(false));
                if (terminal)
                {
                    await ReleaseInputBytesAsync(data, input, omission, cancellationToken)
                        .ConfigureAwait(false);
                }

                changed = true;
            }

            // Throwing here leaves before SaveContextChangesAsync and commit. None of this call's
            // tracked changes, including lifecycle, context and usage, are saved by it.
            if (confirmed.Count > 0)
            {
                throw new ArgumentException(
                    "Confirmed inputs must belong to this conversation and run.",
                    nameof(confirmedInputIds));
            }

            if (!foundRun)
            {
                throw new KeyNotFoundException(
                    "The run has no input attempt in this conversation.");
            }

            if (changed)
            {
                // The revision rises once per call however many inputs changed. checked makes it
                // throw at long.MaxValue instead of wrapping.
                session.QueueRevision = checked(session.QueueRevision + 1);
            }

            return committed;
        }, cancellationToken);
    }

    /// <summary>
    /// Runs over every conversation in one transaction. Attempts left without an outcome are closed
    /// as cancelled, each queue row is settled or returned to pending by input kind, and the fresh
    /// snapshots are returned keyed by owner.
    /// </summary>
    public async Task<IReadOnlyDictionary<ConversationOwner, StoredPromptQueueSnapshot>>
        RecoverQueuesAsync(
            AttachmentOmission omission,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(omission);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var sessions = await data.Sessions.ToListAsync(cancellationToken).ConfigureAwait(false);
        var queues = new Dictionary<ConversationOwner, StoredPromptQueueSnapshot>();
        foreach (var session in sessions)
        {
            var queued = await data.PromptQueue
                .Where(item => item.OwnerId == session.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            var changed = false;
            var inputs = await data.InputDeliveries
                .Where(item => item.OwnerId == session.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            foreach (var input in inputs)
            {
                var attempts = SessionRowCodec
                    .Decode<List<InputSubmissionAttempt>>(input.Attempts);
                var unfinished = false;
                for (var index = 0; index < attempts.Count; index++)
                {
                    var attempt = attempts[index];
                    // Attempts that already have an outcome are kept as they are.
                    if (attempt.Outcome.HasValue)
                    {
                        continue;
                    }

                    // After a restart, any attempt with no outcome counts as cancelled. An Unknown
                    // acceptance becomes Rejected because its run can no longer report.
                    attempts[index] = attempt with
                    {
                        Acceptance = attempt.Acceptance == InputAcceptance.Unknown
                            ? InputAcceptance.Rejected
                            : attempt.Acceptance,
                        Outcome = InputRunOutcome.Cancelled
                    };
                    unfinished = true;
                }

                // The local list mirrors the tracked queue rows, so lookups and removals here
                // match what will be saved.
                var queuedInput = queued.Find(row => row.PromptId == input.Id);
                var settled = false;
                // Stop notices belong to a run that no longer exists after a restart, so they are
                // never queued again. Any queue row they still have is settled as discarded.
                if (input.Kind == InputOriginKind.WorkStop &&
                    queuedInput is not null)
                {
                    SettleUnsent(data, input, queuedInput, RunEndedDiagnostic);
                    _ = queued.Remove(queuedInput);
                    queuedInput = null;
                    settled = true;
                    changed = true;
                }
                else if (SessionRowCodec.ReturnsWhenUnsent(input.Kind) && unfinished &&
                    !input.Discarded)
                {
                    // A returning input with no queue row gets a new Pending row carrying the
                    // input's own Sequence.
                    if (queuedInput is null)
                    {
                        queuedInput = new PromptQueueRow
                        {
                            PromptId = input.Id,
                            OwnerId = session.Id,
                            Sequence = input.Sequence,
                            State = PromptState.Pending
                        };
                        _ = data.PromptQueue.Add(queuedInput);
                        queued.Add(queuedInput);
                    }
                    else
                    {
                        SessionRowCodec.ReturnToPending(queuedInput);
                    }

                    changed = true;
                }
                else if (queuedInput?.State is PromptState.Claimed or PromptState.Sending)
                {
                    SettleUnsent(
                        data,
                        input,
                        queuedInput,
                        "This prompt may not have been sent. It is not sent again.");
                    _ = queued.Remove(queuedInput);
                    queuedInput = null;
                    settled = true;
                    changed = true;
                }

                // Attachment bytes are released only when no queue row remains. An input put back
                // to pending keeps its attachments.
                if (unfinished || settled)
                {
                    input.Attempts = JsonSerializer.Serialize(attempts);
                    if (queuedInput is null)
                    {
                        await ReleaseInputBytesAsync(data, input, omission, cancellationToken)
                            .ConfigureAwait(false);
                    }

                    changed = true;
                }
            }

            if (changed)
            {
                session.QueueRevision = checked(session.QueueRevision + 1);
            }
        }

        // Saving before the snapshot reads lets them reflect the repairs made above, while still
        // inside the transaction.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var session in sessions)
        {
            queues.Add(
                new ConversationOwner(session.Id),
                await ReadQueueAsync(data, session, cancellationToken).ConfigureAwait(false));
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return queues.AsReadOnly();
    }

    /// <summary>
    /// Runs a queue action and returns only the resulting snapshot; the action's bool result is
    /// dropped.
    /// </summary>
    private async Task<StoredPromptQueueSnapshot> UpdateQueueAsync(
        ConversationOwner owner,
        Func<AgentDbContext, IInputQueueOwner, Task<bool>> action,
        CancellationToken cancellationToken)
    {
        return (await QueueTransactionAsync(owner, action, cancellationToken).ConfigureAwait(false))
            .Queue;
    }

    /// <summary>
    /// The order matters: the owner row is loaded first, then the action runs, then changes are
    /// saved before the snapshot is read and the transaction commits. If the action throws, nothing
    /// after it runs and the transaction is disposed uncommitted.
    /// </summary>
    private async Task<StoredQueueChange<T>> QueueTransactionAsync<T>(
        ConversationOwner owner,
        Func<AgentDbContext, IInputQueueOwner, Task<T>> action,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var session = await QueueOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
        var result = await action(data, session).ConfigureAwait(false);
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        var queue = await ReadQueueAsync(data, session, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredQueueChange<T>(owner, result, queue);
    }

    /// <summary>
    /// Scheduling is allowed exactly when the owner's conversation is available.
    /// </summary>
    private static async Task<bool> CanScheduleAsync(
        AgentDbContext data,
        IInputQueueOwner owner,
        CancellationToken cancellationToken)
    {
        return await IsOwnerActiveAsync(data, owner, cancellationToken).ConfigureAwait(false);
    }

    private static Task<bool> IsOwnerActiveAsync(
        AgentDbContext data,
        IInputQueueOwner owner,
        CancellationToken cancellationToken)
    {
        return ConversationAvailableAsync(data, new ConversationOwner(owner.Id), cancellationToken);
    }

    /// <summary>
    /// SingleOrDefaultAsync returns null for a missing conversation, which becomes a
    /// KeyNotFoundException naming the owner.
    /// </summary>
    private static async Task<IInputQueueOwner> QueueOwnerAsync(
        AgentDbContext data,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        return await data.Sessions.SingleOrDefaultAsync(
                   item => item.Id == owner.Id,
                   cancellationToken)
               .ConfigureAwait(false) ??
               throw new KeyNotFoundException($"Conversation {owner} does not exist.");
    }

    /// <summary>
    /// Optimistic check: a caller that last saw revision 4 fails with
    /// SessionStoreConcurrencyException once another change has raised it to 5. A negative expected
    /// value is rejected as out of range.
    /// </summary>
    private static void CompareQueueVersion(IInputQueueOwner session, long expected)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expected);
        if (session.QueueRevision != expected)
        {
            throw new SessionStoreConcurrencyException(
                $"Queue revision is {session.QueueRevision}, not {expected}.");
        }
    }

    /// <summary>
    /// Reads attachments untracked and in Index order, so the decoded input lists them in their
    /// stored order.
    /// </summary>
    private static async Task<StoredPromptInput> ReadInputAsync(
        AgentDbContext data,
        InputDeliveryRow input,
        CancellationToken cancellationToken)
    {
        var attachments = await data.InputAttachments.AsNoTracking()
            .Where(item => item.InputId == input.Id)
            .OrderBy(item => item.Index)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return SessionRowCodec.ReadInput(input, attachments);
    }

    /// <summary>
    /// Marks the input discarded with the diagnostic and schedules its queue row for deletion;
    /// nothing reaches the database until the caller saves.
    /// </summary>
    private static void SettleUnsent(
        AgentDbContext data,
        InputDeliveryRow input,
        PromptQueueRow queued,
        string diagnostic)
    {
        input.Discarded = true;
        input.Diagnostic = diagnostic;
        _ = data.PromptQueue.Remove(queued);
    }

    /// <summary>
    /// Without attachment rows it returns at once, leaving the omitted names and previews untouched
    /// and never calling omission.
    /// </summary>
    private static async Task ReleaseInputBytesAsync(
        AgentDbContext data,
        InputDeliveryRow input,
        AttachmentOmission omission,
        CancellationToken cancellationToken)
    {
        var attachments = await data.InputAttachments
            .Where(item => item.InputId == input.Id)
            .OrderBy(item => item.Index)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (attachments.Length == 0)
        {
            return;
        }

        // The callback sees only kind, file name and index for each attachment. The names it
        // returns are stored on the input before the rows are removed.
        var released = attachments.Select(row => new ReleasedAttachment(
                SessionRowCodec.AttachmentKind(row),
                row.FileName,
                row.Index))
            .ToArray();
        var omittedNames = omission(released.AsReadOnly());
        SessionRowCodec.SetOmittedAttachments(input, omittedNames);
        data.InputAttachments.RemoveRange(attachments);
        var inputId = input.Id;
        // The id is passed as a query so this shares the query-based preview release used by
        // DeleteInputsAsync.
        await ReleasePendingPreviewsAsync(
                data,
                data.InputDeliveries.Where(row => row.Id == inputId).Select(row => row.Id),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes all prompt-queue, attachment, preview and input-delivery rows for the given
    /// conversations. Open questions are resolved first.
    /// </summary>
    private static async Task DeleteInputsAsync(
        AgentDbContext data,
        IQueryable<Guid> sessionIds,
        CancellationToken cancellationToken)
    {
        var owners = await data.Sessions
            .Where(row => sessionIds.Contains(row.Id))
            .Select(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var ownerId in owners)
        {
            await ResolveUnavailableQuestionsAsync(
                    data,
                    new ConversationOwner(ownerId),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // ExecuteDeleteAsync runs directly against the database and bypasses the change tracker,
        // so pending tracked changes are saved first.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        // inputIds is a deferred query over InputDeliveries, so every delete that uses it must run
        // before the input rows themselves are deleted.
        var inputIds = data.InputDeliveries
            .Where(row => sessionIds.Contains(row.OwnerId))
            .Select(row => row.Id);
        await data.PromptQueue.Where(row => sessionIds.Contains(row.OwnerId))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.InputAttachments.Where(row => inputIds.Contains(row.InputId))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await ReleasePendingPreviewsAsync(data, inputIds, cancellationToken)
            .ConfigureAwait(false);
        // Input deliveries go last; deleting them earlier would empty inputIds and leave
        // attachments and previews behind.
        await data.InputDeliveries.Where(row => sessionIds.Contains(row.OwnerId))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a resume marker for each captured conversation that lacks one, all in one transaction.
    /// An unknown conversation aborts the batch before anything is saved.
    /// </summary>
    public async Task SaveResumeSessionsAsync(
        IReadOnlyList<ConversationOwner> sessions,
        CancellationToken cancellationToken = default)
    {
        var captured = SessionRowCodec.CaptureResumeSessions(sessions);
        // An empty capture returns without opening a context.
        if (captured.Length == 0)
        {
            return;
        }

        await using var data = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var owner in captured)
        {
            if (!await data.Sessions.AnyAsync(row => row.Id == owner.Id, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new KeyNotFoundException("The conversation does not exist.");
            }

            // A conversation that already has a marker is left as it is, so repeated saves of one
            // id add no second row.
            if (!await data.SessionResumes.AnyAsync(row => row.Id == owner.Id, cancellationToken)
                    .ConfigureAwait(false))
            {
                data.SessionResumes.Add(new SessionResumeRow { Id = owner.Id });
            }
        }

        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the stored resume markers untracked, ordered by id.
    /// </summary>
    public async Task<IReadOnlyList<ConversationOwner>> ReadResumeSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        return await data.SessionResumes.AsNoTracking()
            .OrderBy(row => row.Id)
            .Select(row => new ConversationOwner(row.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
