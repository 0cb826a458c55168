/*
 * Settles, discards and recovers prompt-queue state for conversations held by the session store.
 * Each mutation here runs inside TransactAsync: it reads the queue rows for the owners involved,
 * loads a QueueView, changes input rows and queue rows through that view, advances the queue when
 * something changed, then writes under a method name and returns snapshots built from the written
 * result. Run completion closes one run's attempts and can apply a context commit and usage
 * settlement. Recovery closes every open attempt in every session. Work-stop enqueueing appends
 * new inputs. Static helpers turn transcript DTOs into rows and attachment descriptors.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
    IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Drops pending or claimed rows, or only the row for promptId when one is given. Work-stop
    /// inputs are never dropped. Each dropped input is flagged discarded, its bytes are released
    /// and its row is removed. The decide callback's true result is ignored; only the written queue
    /// snapshot is returned.
    /// </summary>
    private async Task<StoredPromptQueueSnapshot> DiscardPendingAsync(
        string method, ConversationOwner owner, Guid? promptId, AttachmentOmission omission,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(omission);
        return (await QueueTransactionAsync(method, owner, (tx, queue) =>
        {
            // The selection is materialized before the loop because the loop removes rows from the
            // queue it was read from.
            var discarded = queue.Pending.Where(row => row.State is PromptState.Pending or PromptState.Claimed
                && (!promptId.HasValue || row.PromptId == promptId.Value)
                && queue.Inputs[row.PromptId].Kind is not InputOriginKind.WorkStop)
                .ToArray();
            foreach (var row in discarded)
            {
                var input = queue.Inputs[row.PromptId];
                input.Discarded = true;
                input.Diagnostic = "Pending input explicitly discarded.";
                queue.ReleaseBytes(input, omission);
                queue.Remove(row);
            }
            // The queue advances only when at least one row was removed.
            if (discarded.Length != 0) queue.Advance();
            return true;
        }, cancellationToken).ConfigureAwait(false)).Queue;
    }

    /// <summary>
    /// Every argument is validated before the transaction opens, so invalid input fails without
    /// reading storage. Inside the transaction the order is: lifecycle, then the context commit,
    /// then usage, then the attempts for runId. Every matching attempt is completed with the
    /// outcome. Confirmations are checked, and the queue advances only if some attempt actually
    /// changed.
    /// </summary>
    public Task<StoredQueueChange<StoredExecutionContext>> CompleteRunAsync(
        ConversationOwner owner, Guid runId, InputRunOutcome outcome, AttachmentOmission omission,
        StoredSessionLifecycle lifecycle,
        ContextCommit? context = null, IReadOnlyList<Guid>? confirmedInputIds = null,
        UsageSettlement? usage = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(runId);
        ArgumentNullException.ThrowIfNull(omission);
        if (!Enum.IsDefined(outcome)) throw new ArgumentOutOfRangeException(nameof(outcome));
        // Duplicate confirmed ids collapse in the set. Each id is removed once it matches an input
        // of this run. For example, confirming {A, B} when only A has an attempt for the run
        // leaves B and throws at the check below.
        var confirmed = new HashSet<Guid>(confirmedInputIds ?? []);
        foreach (var id in confirmed) SessionRowCodec.ValidateId(id);
        var prepared = context is null ? null : SessionRowCodec.PrepareContextCommit(context);
        SessionRowCodec.ValidateSessionLifecycle(lifecycle);
        SessionRowCodec.ValidateOwner(owner);
        return TransactAsync(async (tx, token) =>
        {
            await tx.ReadAsync<QueueReadArguments>("queue", new([owner.Id]), token).ConfigureAwait(false);
            // Usage rows are read only when a settlement will happen, either directly or through
            // the context commit. The same flag decides whether the usage summary is rewritten
            // before the write.
            var settlesUsage = usage is not null || prepared?.Commit.Usage is not null;
            if (settlesUsage) await ReadUsageRowsAsync(tx, owner, token).ConfigureAwait(false);
            var queue = QueueView.Load(tx, owner);
            SessionRowCodec.ApplySessionLifecycle(queue.Principal, lifecycle);
            ContextCommitDto? context = null;
            if (prepared is not null)
            {
                var beforeCommit = tx;
                context = await PrepareCommitAsync(tx, prepared, owner, token, true)
                    .ConfigureAwait(false);
                beforeCommit.Commit(context);
            }
            if (usage is not null) SettleUsage(tx, owner, usage);
            var changed = false;
            var matchedInAttempt = false;
            foreach (var input in queue.Inputs.Values)
            {
                // Attempts are stored as JSON on the input row. They are decoded into a mutable
                // list, rewritten in place, and re-serialized only when something changed.
                var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
                var inputChanged = false;
                var inputMatched = false;
                var confirmedAttempt = false;
                var wantsConfirmation = confirmed.Contains(input.Id);
                for (var i = 0; i < attempts.Count; i++)
                {
                    if (attempts[i].RunId != runId) continue;
                    matchedInAttempt = inputMatched = true;
                    var original = attempts[i];
                    var settled = SessionRowCodec.CompleteInputAttempt(original, outcome, wantsConfirmation);
                    // A submission of unknown acceptance may never have reached the run. The
                    // queue row is touched only while it is still claimed under the same claim id,
                    // so a row claimed again later is left alone.
                    if (original.Acceptance == InputAcceptance.Unknown)
                    {
                        var queueRow = queue.QueuedOf(input.Id);
                        if (queueRow is not null && queueRow.ClaimId == original.ClaimId
                            && queueRow.State == PromptState.Claimed)
                        {
                            if (SessionRowCodec.ReturnsWhenUnsent(input.Kind)) SessionRowCodec.ReturnToPending(queueRow);
                            else queue.SettleUnsent(input, queueRow, UncertainDiagnostic);
                        }
                    }
                    // The attempts are records, compared by value, so an input counts as changed
                    // only when completion actually altered an attempt.
                    inputChanged |= settled != original;
                    attempts[i] = settled;
                    // Confirmation depends on acceptance as it stood before completion. At least
                    // one attempt of this run must already have been Accepted.
                    confirmedAttempt |= original.Acceptance == InputAcceptance.Accepted;
                }
                // Confirmation is checked only for inputs that have an attempt in this run.
                // Confirmed ids belonging to other inputs stay in the set and trigger the error
                // after the loop.
                if (inputMatched && wantsConfirmation)
                {
                    if (!confirmedAttempt)
                        throw new ArgumentException(
                            "Consumption confirmation requires an accepted submission.", nameof(confirmedInputIds));
                    confirmed.Remove(input.Id);
                }
                if (inputChanged)
                {
                    input.Attempts = JsonSerializer.Serialize(attempts);
                    // Bytes are released only once the input has no queue row left, and only when
                    // the run accepted it or it was discarded. Inputs still queued keep their
                    // bytes.
                    if (confirmedAttempt || input.Discarded)
                    {
                        if (queue.QueuedOf(input.Id) is null) queue.ReleaseBytes(input, omission);
                    }
                    changed = true;
                }
            }
            // Both checks throw before WriteAsync, after all confirmations have been matched. A
            // leftover confirmation is reported ahead of a run with no attempts.
            if (confirmed.Count > 0)
                throw new ArgumentException(
                    "Confirmed inputs must belong to this conversation and run.", nameof(confirmedInputIds));
            if (!matchedInAttempt) throw new KeyNotFoundException("The run has no input attempt in this conversation.");
            if (changed) queue.Advance();
            if (settlesUsage) WriteUsageSummary(tx, owner);
            var written = await tx.WriteAsync("CompleteRun", [owner.Id],
                token).ConfigureAwait(false);
            // A prepared commit is expected to yield exactly one written context. Single throws if
            // there are zero or several.
            var storedContext = prepared is null ? null : ContextOf(written.Contexts.Single(), prepared.Context);
            return new StoredQueueChange<StoredExecutionContext>(owner, storedContext, QueueOf(written, owner.Id));
        }, cancellationToken);
    }

    /// <summary>
    /// Runs at restart across every session. Open attempts become Interrupted, and an Unknown
    /// acceptance becomes Rejected. Each input's queue row is then handled in one branch: work-stop
    /// inputs are settled, returnable inputs go back to pending, and other claimed or inserted rows
    /// are settled as uncertain.
    /// </summary>
    public Task<IReadOnlyDictionary<ConversationOwner, StoredPromptQueueSnapshot>> RecoverQueuesAsync(
        AttachmentOmission omission, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(omission);
        return TransactAsync<IReadOnlyDictionary<ConversationOwner, StoredPromptQueueSnapshot>>(async (tx, token) =>
        {
            // A null owner list reads the queue rows of all conversations rather than a single
            // one.
            await tx.ReadAsync<QueueReadArguments>("queue", new(null), token).ConfigureAwait(false);
            var sessions = tx.All<SessionRow>().Select(row => row.Id).ToArray();
            foreach (var id in sessions)
            {
                var queue = QueueView.Load(tx, new ConversationOwner(id));
                var changed = false;
                foreach (var input in queue.Inputs.Values)
                {
                    var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
                    var inputChanged = false;
                    for (var i = 0; i < attempts.Count; i++)
                    {
                        var attempt = attempts[i];
                        // Attempts that already have an outcome are final. Any open attempt at
                        // restart is marked interrupted, and an unknown acceptance becomes
                        // rejected because its run can no longer report.
                        if (attempt.Outcome is not null) continue;
                        attempts[i] = attempt with
                        {
                            Acceptance = attempt.Acceptance == InputAcceptance.Unknown
                                ? InputAcceptance.Rejected : attempt.Acceptance,
                            Outcome = InputRunOutcome.Interrupted
                        };
                        inputChanged = true;
                    }
                    var queued = queue.QueuedOf(input.Id);
                    var queueSettled = false;
                    // A work-stop input that is still queued is always settled with the run-ended
                    // diagnostic. This holds whether or not any of its attempts were open.
                    if (input.Kind is InputOriginKind.WorkStop
                        && queued is not null)
                    {
                        queue.SettleUnsent(input, queued, RunEndedDiagnostic);
                        queued = null;
                        queueSettled = changed = true;
                    }
                    else if (SessionRowCodec.ReturnsWhenUnsent(input.Kind) && inputChanged && !input.Discarded)
                    {
                        if (queued is null) { queue.Requeue(input); queued = queue.QueuedOf(input.Id); }
                        else SessionRowCodec.ReturnToPending(queued);
                        changed = true;
                    }
                    else if (queued?.State is PromptState.Claimed or PromptState.Inserted)
                    {
                        queue.SettleUnsent(input, queued, UncertainDiagnostic);
                        queued = null;
                        queueSettled = changed = true;
                    }
                    if (inputChanged || queueSettled)
                    {
                        input.Attempts = JsonSerializer.Serialize(attempts);
                        // Bytes are freed only when the input ends up with no queue row. Requeued
                        // inputs keep theirs.
                        if (queued is null) queue.ReleaseBytes(input, omission);
                        changed = true;
                    }
                }
                if (changed) queue.Advance();
            }
            // Every session id is written, including sessions nothing changed in, so the result
            // holds a snapshot for each conversation returned by the write.
            var written = await tx.WriteAsync("RecoverQueues", sessions, token).ConfigureAwait(false);
            return written.Queues.ToDictionary(queue => new ConversationOwner(queue.OwnerId), QueueOf).AsReadOnly();
        }, cancellationToken);
    }

    /// <summary>
    /// An empty capture returns an empty list without opening a transaction. Otherwise one
    /// transaction reads each distinct owner once and appends one work-stop input per target, each
    /// with a fresh id and the target's run id. The result has one entry per target in captured
    /// order, and each entry carries its owner's written queue snapshot.
    /// </summary>
    public Task<IReadOnlyList<StoredQueueChange<Guid>>> EnqueueWorkStopInputsAsync(
        IReadOnlyList<WorkStopTarget> targets, CancellationToken cancellationToken = default)
    {
        var captured = SessionRowCodec.CaptureWorkStopTargets(targets);
        if (captured.Length == 0) return Task.FromResult<IReadOnlyList<StoredQueueChange<Guid>>>([]);
        return TransactAsync<IReadOnlyList<StoredQueueChange<Guid>>>(async (tx, token) =>
        {
            var owners = captured.Select(target => target.Owner.Id).Distinct().ToArray();
            await tx.ReadAsync<QueueReadArguments>("queue", new(owners), token).ConfigureAwait(false);
            var inputs = new List<(ConversationOwner Owner, Guid InputId)>();
            foreach (var target in captured)
            {
                var queue = QueueView.Load(tx, target.Owner);
                var origin = new InputOrigin(InputOriginKind.WorkStop, null, null, null, null, null)
                {
                    TargetRunId = target.RunId
                };
                inputs.Add((target.Owner, queue.Append(Guid.NewGuid(), target.Text, origin).Id));
            }
            var written = await tx.WriteAsync("EnqueueWorkStopInputs", owners, token).ConfigureAwait(false);
            return inputs.Select(input => new StoredQueueChange<Guid>(
                input.Owner, input.InputId, QueueOf(written, input.Owner.Id))).ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Shared shape for single-owner queue operations: validate the owner, read its queue, let
    /// decide change the view, then write under the method name. Whatever decide changes through tx
    /// or the view is included in that write.
    /// </summary>
    private Task<StoredQueueChange<T>> QueueTransactionAsync<T>(
        string method, ConversationOwner owner, Func<SessionTransaction, QueueView, T> decide,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        return TransactAsync(async (tx, token) =>
        {
            await tx.ReadAsync<QueueReadArguments>("queue", new([owner.Id]), token).ConfigureAwait(false);
            var result = decide(tx, QueueView.Load(tx, owner));
            var written = await tx.WriteAsync(method, [owner.Id], token).ConfigureAwait(false);
            return new StoredQueueChange<T>(owner, result, QueueOf(written, owner.Id));
        }, cancellationToken);
    }

    /// <summary>
    /// Optimistic concurrency check. The revision must be non-negative and equal to the stored
    /// QueueRevision. For example, with a stored value of 5 and a caller value of 4, this throws
    /// "Queue revision is 5, not 4."
    /// </summary>
    private static void CompareQueue(QueueView queue, long revision)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(revision);
        if (queue.Principal.QueueRevision != revision)
            throw new SessionStoreConcurrencyException(
                $"Queue revision is {queue.Principal.QueueRevision}, not {revision}.");
    }

    /// <summary>
    /// A conversation is available when the session exists and is not archived, and its project
    /// exists and is not archived. A worker session also needs an originating session that exists
    /// and is not archived. Non-worker sessions skip that last check.
    /// </summary>
    private static bool Available(SessionTransaction tx, Guid owner)
    {
        var session = tx.Get<SessionRow>(owner);
        if (session is null || session.Archived || tx.Get<ProjectRow>(session.ProjectId) is not { } project
            || project.Archived) return false;
        return session.Kind != ConversationKind.Worker
            || session.OriginatingSessionId is { } parent && tx.Get<SessionRow>(parent) is { } parentRow
            && !parentRow.Archived;
    }

    private static T Row<T>(TranscriptRowDto dto) => SessionRowWire.FromDto<T>(dto);
    private static TDto Dto<TDto>(object row) where TDto : TranscriptRowDto => SessionRowWire.ToDto<TDto>(row);

    private static SessionRow SessionOf(StoredSessionDto stored)
    {
        var row = Row<SessionRow>(stored.Row);
        // Turns are ordered by number, so callers see them in sequence regardless of the order
        // they were stored in.
        row.Turns = stored.Turns.Select(Row<WorkerTurnRow>).OrderBy(turn => turn.Number).ToList();
        return row;
    }

    private static StoredSession ReadStored(StoredSessionDto stored) =>
        SessionRowCodec.ReadSession(SessionOf(stored));

    /// <summary>
    /// Classification and status are cast straight from their stored numbers to the enums, without
    /// a range check.
    /// </summary>
    private static AttachmentPreviewDescriptor DescribePreview(PreviewDescriptorDto preview) =>
        new(preview.PreviewId, preview.Position, preview.Name,
            (AttachmentClassification)preview.Classification, (AttachmentPreviewStatus)preview.Status);

    /// <summary>
    /// Only previews owned by the given holder are kept, sorted by position. A holder with none
    /// yields an empty array.
    /// </summary>
    private static AttachmentPreviewDescriptor[] DescribeHolder(
        IEnumerable<PreviewDescriptorDto> previews, Guid holder) =>
        previews.Where(preview => preview.HolderId == holder).OrderBy(preview => preview.Position)
            .Select(DescribePreview).ToArray();

    /// <summary>
    /// Each grant keeps only its preview id and path.
    /// </summary>
    private static IReadOnlyList<AttachmentGrant> Grants(IEnumerable<AttachmentGrantRowDto> grants) =>
        [.. grants.Select(grant => new AttachmentGrant(grant.PreviewId, grant.Path))];
}
