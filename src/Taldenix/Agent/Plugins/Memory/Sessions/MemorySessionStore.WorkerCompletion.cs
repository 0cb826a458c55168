/*
 * Runs the worker lifecycle steps of the memory session store, each inside one session transaction
 * that reads the worker's rows, changes them in memory and ends with a named write. Completion can
 * check the worker's own queue, commits context and usage, applies the outcome and may append the
 * final response to the originating conversation's queue. Workspace begin, finish and cleanup
 * share one skeleton that reads the worker, lets a callback change or reject it, then writes.
 * Import batches transcript rows to the search backend and finishes with per-session usage
 * summaries, while QueueView gives one conversation's inputs and pending prompts within a
 * transaction.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts.Sessions;
using Serilog;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

/// <summary>Memory plugin session backend.</summary>
public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>Commits the worker's content, usage, and outcome together and, when its outcome goes to the conversation, queues its final response as input to the conversation that started it.</summary>
    public Task<StoredQueueChange<StoredSession>> CompleteWorkerAsync(WorkerCompletion completion, CancellationToken cancellationToken = default)
    {
        // Preparation and id validation run before TransactAsync is called, so bad input throws
        // before any worker rows are read.
        SessionRowCodec.PreparedWorkerCompletion prepared = SessionRowCodec.PrepareWorkerCompletion(completion);
        SessionRowCodec.ValidateId(completion.WorkerId);
        return TransactAsync(async (tx, token) =>
        {
            SessionRow worker = await ReadWorkerRowsAsync(tx, completion.WorkerId, token).ConfigureAwait(false);
            ConversationOwner owner = new ConversationOwner(worker.Id);
            // A worker row must carry its originating session; if it is null, Nullable.Value
            // throws InvalidOperationException.
            Guid origin = worker.OriginatingSessionId!.Value;
            // Loads the conversation rows touching the worker and its origin into the transaction,
            // so the later Get and All lookups in this body, such as QueueView.Load on the origin,
            // can find them.
            await tx.ReadAsync<ConversationReadArguments>("conversation", new ConversationReadArguments(null, null, [worker.Id], null, null, null, [worker.Id, origin]), token).ConfigureAwait(false);
            // The worker's own queue is loaded only when idleness is required; with a null view
            // both busy tests below lift to false, so the codec sees the worker as not busy.
            QueueView? queue = completion.RequireIdle ? QueueView.Load(tx, owner) : null;
            // When the codec does not admit the completion, nothing below changes, but the write
            // still runs and the unchanged worker snapshot is returned.
            bool intercepted = SessionRowCodec.AdmitWorkerCompletion(worker, prepared, queue?.QuestionHeld == true || queue?.Pending.Count > 0);
            if (intercepted)
            {
                if (prepared.Context is not null)
                {
                    // The context commit comes before usage settlement and before the outcome is
                    // applied to the worker row.
                    tx.Commit(await PrepareCommitAsync(tx, prepared.Context, owner, token, true).ConfigureAwait(false));
                }
                UsageSettlement? usage = completion.Usage;
                if (usage is not null)
                {
                    // Usage rows must be in the transaction before settling, and the summary is
                    // rewritten after settling so it reflects the new totals.
                    await ReadUsageRowsAsync(tx, owner, token).ConfigureAwait(false);
                    SettleUsage(tx, owner, usage);
                    WriteUsageSummary(tx, owner);
                }
                // The delivery mode is decoded before ApplyWorkerOutcome changes the worker row.
                WorkerOutcomeDelivery delivery = SessionRowCodec.Decode<SessionRowCodec.WorkerConfiguration>(worker.WorkerConfiguration).OutcomeDelivery;
                SessionRowCodec.ApplyWorkerOutcome(worker, prepared, timeProvider.GetUtcNow());
                ResolveUnavailableQuestions(tx, worker.Id, new HashSet<Guid>());
                if (delivery is WorkerOutcomeDelivery.Conversation)
                {
                    // The response is tied to the highest-numbered turn, so the worker needs at
                    // least one turn here; the input is tagged with the worker as its origin.
                    QueueView target = QueueView.Load(tx, new ConversationOwner(origin));
                    target.Append(
                        worker.Turns.MaxBy(turn => turn.Number)!.ResponseId,
                        completion.Response,
                        new InputOrigin(InputOriginKind.Worker, worker.Id, worker.OwnerPluginId, null, null, null),
                        completion.Diagnostic);
                }
            }
            // Passing the origin id lets QueueOf pick the origin's queue out of the write result,
            // whether or not anything was appended.
            SessionWriteResult written = await tx.WriteAsync("CompleteWorker", [origin], token).ConfigureAwait(false);
            return new StoredQueueChange<StoredSession>(
                new ConversationOwner(origin),
                SessionRowCodec.ReadSession(worker),
                QueueOf(written, origin));
        }, cancellationToken);
    }

    /// <summary>Marks a planned worker workspace as being acquired, provided the worker's conversation is still available.</summary>
    public Task<StoredSession> BeginWorkerWorkspaceAsync(
        Guid workerId, long expectedRevision, CancellationToken cancellationToken = default) =>
        WorkerTransactionAsync(
            "BeginWorkerWorkspace",
            workerId,
            (tx, worker) =>
            {
                // The revision check runs first, so a stale caller fails before the acquisition
                // state is looked at.
                SessionRowCodec.CompareWorkerVersion(worker, expectedRevision);
                SessionRowCodec.WorkerConfiguration configuration =
                    SessionRowCodec.Decode<SessionRowCodec.WorkerConfiguration>(worker.WorkerConfiguration);
                // Only a workspace still NotStarted (as planned) may start acquiring; calling again
                // while Attempting throws.
                if (configuration.Workspace.Acquisition != WorkerWorkspaceAcquisitionState.NotStarted)
                {
                    throw new InvalidOperationException(
                        "Workspace acquisition requires a starting worker with a recorded plan.");
                }
                // Even a valid NotStarted workspace is refused when the originating conversation
                // is no longer available.
                RequireWorkerSchedulable(tx, worker);
                // The nested with expressions copy the configuration and change only the
                // acquisition state to Attempting.
                SessionRowCodec.SaveWorkspace(
                    worker,
                    configuration with { Workspace = configuration.Workspace with { Acquisition = WorkerWorkspaceAcquisitionState.Attempting } });
            },
            cancellationToken);

    /// <summary>Records the completed workspace acquisition against the expected revision.</summary>
    public Task<StoredSession> FinishWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceAcquisition acquisition,
        CancellationToken cancellationToken = default) =>
        WorkerTransactionAsync(
            "FinishWorkerWorkspace",
            workerId,
            (_, worker) => SessionRowCodec.ApplyWorkerAcquisition(worker, expectedRevision, acquisition),
            cancellationToken);

    /// <summary>Records the workspace cleanup result against the expected revision.</summary>
    public Task<StoredSession> RecordWorkerWorkspaceCleanupAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceCleanup cleanup,
        CancellationToken cancellationToken = default)
    {
        // The cleanup is captured once, outside the transaction, and the callback applies that
        // captured value.
        WorkerWorkspaceCleanup captured = SessionRowCodec.CaptureWorkerCleanup(cleanup);
        return WorkerTransactionAsync(
            "RecordWorkerWorkspaceCleanup",
            workerId,
            (_, worker) => SessionRowCodec.ApplyWorkerCleanup(worker, expectedRevision, captured),
            cancellationToken);
    }

    /// <summary>
    /// Shared skeleton: validate the id, read the worker, let decide change the row in place or
    /// throw, write under the method name with no affected conversations, then return a snapshot of
    /// the changed row. If decide throws, the write is never reached.
    /// </summary>
    private Task<StoredSession> WorkerTransactionAsync(
        string method,
        Guid workerId,
        Action<SessionTransaction, SessionRow> decide,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateId(workerId);
        return TransactAsync<StoredSession>(async (tx, token) =>
        {
            SessionRow worker = await ReadWorkerRowsAsync(tx, workerId, token).ConfigureAwait(false);
            decide(tx, worker);
            await tx.WriteAsync(method, [], token).ConfigureAwait(false);
            return SessionRowCodec.ReadSession(worker);
        }, cancellationToken);
    }

    /// <summary>
    /// The worker read must come before Get; if the row is still missing, this throws
    /// KeyNotFoundException.
    /// </summary>
    private static async Task<SessionRow> ReadWorkerRowsAsync(SessionTransaction tx, Guid workerId, CancellationToken token)
    {
        await tx.ReadAsync<WorkerReadArguments>("worker", new WorkerReadArguments(workerId), token).ConfigureAwait(false);
        return tx.Get<SessionRow>(workerId)
            ?? throw new KeyNotFoundException("The worker does not exist.");
    }

    private static void RequireWorkerSchedulable(SessionTransaction tx, SessionRow worker)
    {
        if (!Available(tx, worker.OriginatingSessionId!.Value))
        {
            throw new InvalidOperationException("Cannot schedule a worker for an archived conversation.");
        }
    }

    /// <summary>
    /// Dispose calls Exit on the store; a default instance has a null store, so disposing it does
    /// nothing.
    /// </summary>
    private readonly struct Operation(MemorySessionStore? store) : IDisposable
    {
        public void Dispose() => store?.Exit();
    }

    /// <summary>
    /// Streams imported rows to the backend in batches of one row type each. Session rows are held
    /// back until FinishAsync, so they can be given usage flags and summaries built from the
    /// operations and receipts gathered along the way.
    /// </summary>
    private sealed class ImportRows(MemorySessionStore store, Guid operation)
    {
        private readonly List<TranscriptRowDto> batch = new();
        private readonly List<SessionRow> sessions = new();
        private readonly List<UsageOperationRow> operations = new();
        private readonly List<UsageReceiptRow> receipts = new();
        private readonly HashSet<Guid> measuredHistory = new();
        private long bytes;
        private int orphans;

        internal async Task AddAsync(object row, CancellationToken token)
        {
            switch (row)
            {
                case SessionRow session:
                    sessions.Add(session);
                    return;
                // A peer message is kept only if its sender or recipient is a session already
                // added, so session rows must come before their messages; any other message is
                // counted and dropped.
                case ConversationMessageRow message when sessions.Exists(session => session.Id == message.SenderId || session.Id == message.RecipientId):
                    break;
                case ConversationMessageRow:
                    orphans++;
                    return;
                case UsageOperationRow operation:
                    operations.Add(operation);
                    break;
                case UsageReceiptRow receipt:
                    receipts.Add(receipt);
                    break;
                case ModelResponseRow response:
                    measuredHistory.Add(response.OriginId);
                    break;
                // Only assistant and tool history nodes mark their origin as having history; other
                // roles fall through to be sent without marking.
                case HistoryNodeRow node when node.Role is "assistant" or "tool":
                    measuredHistory.Add(node.OriginId);
                    break;
                case ExecutionContextRow context:
                    measuredHistory.Add(context.OwnerId);
                    break;
            }
            TranscriptRowDto dto = SessionRowWire.ToDto(row);
            // The flush happens before the new row is added, so a batch may exceed
            // ImportBatchBytes by its last row: with a limit of 1,000 and 900 bytes batched, a
            // 500-byte row makes 1,400, sent on the next add.
            if (batch.Count > 0 && (batch[0].GetType() != dto.GetType()
                                    || batch.Count == ImportBatchRows
                                    || bytes >= ImportBatchBytes))
            {
                await SendAsync(token).ConfigureAwait(false);
            }
            batch.Add(dto);
            bytes += Bytes(dto);
        }

        internal async Task FinishAsync(CancellationToken token)
        {
            // The flush empties the batch, so the session rows that follow form batches of one
            // type and need no type check.
            await SendAsync(token).ConfigureAwait(false);
            if (orphans > 0)
            {
                Log.ForContext<MemorySessionStore>().Information(
                    "The session import left out {Count} peer messages with no participant", orphans);
            }
            List<UsageSummaryRowDto> summaries = new();
            foreach (SessionRow session in sessions)
            {
                // The flag is set only once: a session that any response, assistant or tool node,
                // or context names is marked as having history not yet measured.
                if (!session.UsageHistoryInitialized)
                {
                    session.HasUnmeasuredUsageHistory = measuredHistory.Contains(session.Id);
                    session.UsageHistoryInitialized = true;
                }
                Guid id = session.Id;
                SessionRow main = session;
                List<UsageOperationRow> ownOperations = new();
                ownOperations.AddRange(operations.Where(row => row.OwnerId == session.Id));
                // Each summary is built from the operations and receipts whose owner is this
                // session, by scanning the full lists once per session.
                summaries.Add(MemorySessionStore.SummaryRow(
                    id,
                    SessionRowCodec.ReadUsageSummary(
                        main,
                        ownOperations,
                        receipts.Where(row => row.OwnerId == session.Id).ToList())));
                TranscriptRowDto dto = SessionRowWire.ToDto(session);
                if (batch.Count == ImportBatchRows || bytes >= ImportBatchBytes)
                {
                    await SendAsync(token).ConfigureAwait(false);
                }
                batch.Add(dto);
                bytes += Bytes(dto);
            }
            await SendAsync(token).ConfigureAwait(false);
            // The complete call goes only after every row batch has been sent, and it carries all
            // the summaries at once.
            await store.CallAsync<ImportCompleteArguments, NoResult>(
                "sessions.import.complete",
                new ImportCompleteArguments(operation, summaries),
                token).ConfigureAwait(false);
        }

        private async Task SendAsync(CancellationToken token)
        {
            // An empty batch makes no backend call, so an import with no rows still reaches the
            // complete call.
            if (batch.Count == 0)
            {
                return;
            }
            await store.CallAsync<ImportRowsArguments, NoResult>(
                "sessions.import.rows",
                new ImportRowsArguments(operation, [.. batch]),
                token).ConfigureAwait(false);
            // The batch is cleared only after the call returns; if the call throws, the rows stay
            // in the batch.
            batch.Clear();
            bytes = 0;
        }

        /// <summary>
        /// Estimates a row's size from its main payload field only; any other row type counts as a
        /// flat 256.
        /// </summary>
        private static long Bytes(TranscriptRowDto row) => row switch
        {
            ContextDeltaRowDto delta => delta.Header.Length,
            ContextDeltaEntryRowDto entry => entry.Data.Length,
            InputAttachmentRowDto attachment => attachment.Data.Length,
            ContextMediaRowDto media => media.Data.Length,
            ContextPromptOriginalRowDto prompt => prompt.Content.Length,
            PreviewRecordRowDto preview => preview.Png?.Length ?? 0,
            _ => 256
        };
    }

    private sealed partial class QueueView
    {
        private readonly SessionTransaction tx;
        internal Dictionary<Guid, InputDeliveryRow> Inputs { get; private set; } = new();
        internal List<PromptQueueRow> Pending { get; private set; } = new();
        private QueueView(SessionTransaction tx, SessionRow principal) => (this.tx, Principal) = (tx, principal);
        internal SessionRow Principal { get; }
        internal bool QuestionHeld { get; private set; }

        /// <summary>
        /// Takes a snapshot of the owner's rows at load time: inputs keyed by id, pending prompts
        /// ordered by Sequence, and a held question when the owner has an open message awaiting a
        /// reply.
        /// </summary>
        internal static QueueView Load(SessionTransaction tx, ConversationOwner owner)
        {
            // The principal row must already be in the transaction; otherwise
            // KeyNotFoundException.
            SessionRow principal = tx.Get<SessionRow>(owner.Id) ?? throw new KeyNotFoundException($"Conversation {owner} does not exist.");
            return new QueueView(tx, principal)
            {
                Inputs = tx.All<InputDeliveryRow>().Where(row => row.OwnerId == owner.Id).ToDictionary(row => row.Id),
                Pending = tx.All<PromptQueueRow>().Where(row => row.OwnerId == owner.Id).OrderBy(row => row.Sequence).ToList(),
                QuestionHeld = tx.All<ConversationMessageRow>().Any(row => row.SenderId == owner.Id && row.WaitForReply && row.QuestionState == ConversationQuestionState.Open)
            };
        }
        internal InputDeliveryRow RequiredInput(Guid id)
            => Inputs.GetValueOrDefault(id) ?? throw new KeyNotFoundException("The input does not belong to this conversation.");
        internal PromptQueueRow? QueuedOf(Guid input)
            => Pending.Find(row => row.PromptId == input);
        internal InputAttachmentRow[] AttachmentsOf(Guid input)
            => tx.All<InputAttachmentRow>().Where(row => row.InputId == input).OrderBy(row => row.Index).ToArray();
        /// <summary>
        /// The checked add throws OverflowException rather than wrapping at long.MaxValue.
        /// </summary>
        internal void Advance()
            => Principal.QueueRevision = checked(Principal.QueueRevision + 1);
        /// <summary>
        /// Removes from both the in-memory list and the transaction, so later lookups in this view
        /// match what will be written.
        /// </summary>
        internal void Remove(PromptQueueRow queued)
        {
            Pending.Remove(queued);
            tx.Delete(queued);
        }
        /// <summary>
        /// An unsent input is kept as a discarded row with its diagnostic, while its queue entry is
        /// deleted.
        /// </summary>
        internal void SettleUnsent(InputDeliveryRow input, PromptQueueRow queued, string diagnostic)
        {
            input.Discarded = true;
            input.Diagnostic = diagnostic;
            Remove(queued);
        }
        /// <summary>
        /// The new entry reuses the input's Sequence, and sorting after the add puts it back in its
        /// original place among the pending prompts.
        /// </summary>
        internal void Requeue(InputDeliveryRow input)
        {
            PromptQueueRow queued = new() { PromptId = input.Id, OwnerId = input.OwnerId, Sequence = input.Sequence, State = PromptState.Queued };
            tx.Insert(queued);
            Pending.Add(queued);
            Pending.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
        }
    }
}
