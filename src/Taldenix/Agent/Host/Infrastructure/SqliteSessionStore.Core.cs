/*
 * Reads a conversation's stored turns and keeps token-usage and worker-session records in SQLite
 * through short-lived EF Core contexts. Each public method creates its own context and
 * transaction, validates its input, does its queries or changes, saves, and commits before
 * returning. Turn reads find the owner's head, walk the history path back from it, then join each
 * node with its tool result, payload, question state and previews. Usage accounting runs as begin,
 * then one dispatch receipt per request, then a settlement; once an operation has settled it
 * refuses new dispatches and ignores further settlements. Worker methods pass a callback that
 * changes the worker row to WorkerTransactionAsync.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Host.Core.Session;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Pages backwards through the current history: it returns up to limit turns that come before
    /// beforeTurnId on the owner's path, and throws KeyNotFoundException when that turn is unknown
    /// or not on the path.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> ReadTurnsBeforeAsync(ConversationOwner owner, Guid beforeTurnId, int limit, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(beforeTurnId);
        // A limit of zero or less is rejected, so every walk asks for at least one row.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // All the reads below share one deferred transaction, which takes no write lock up front.
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var before = await data.HistoryNodes.AsNoTracking().SingleOrDefaultAsync(row => row.Id == beforeTurnId, cancellationToken).ConfigureAwait(false);
        var head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // A node with this id may exist but sit in another conversation or on a branch off the
        // current path; OnPathAsync rules that out before any paging.
        if (before is null || !await OnPathAsync(data, head, before, cancellationToken).ConfigureAwait(false)) throw new KeyNotFoundException("The turn is not in this conversation's history.");
        // The walk starts at the parent, so the beforeTurnId node itself is left out of the page;
        // a root node with no parent yields an empty page.
        var rows = before.ParentId is { } parent ? await WalkAsync(data, head, parent, limit, 0, cancellationToken).ConfigureAwait(false) : [];
        var messages = await ReadTurnMessagesAsync(data, owner, rows, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return messages;
    }

    /// <summary>
    /// Returns every turn on the current path from position fromSequence on, with no count limit,
    /// together with the number of visible turns.
    /// </summary>
    public async Task<StoredTurnWindow> ReadTurnsFromAsync(ConversationOwner owner, int fromSequence, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentOutOfRangeException.ThrowIfNegative(fromSequence);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // With no head there is no history, so the window is empty and its count is zero.
        var rows = head is null ? [] : await WalkAsync(data, head, head.Id, int.MaxValue, fromSequence, cancellationToken).ConfigureAwait(false);
        var messages = await ReadTurnMessagesAsync(data, owner, rows, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredTurnWindow(messages, VisibleCount(head));
    }
    /// <summary>
    /// Counts the positions from Floor to Position inclusive: Position 9 and Floor 4 give 9 + 1 - 4
    /// = 6. A floor past the head clamps to zero, so Position 2 and Floor 5 give 0 rather than -2.
    /// </summary>
    private static int VisibleCount(PathHead? head) => head is null ? 0 : Math.Max(head.Position + 1 - head.Floor, 0);

    /// <summary>
    /// Opens the connection explicitly so a SqliteConnection exists to begin the transaction on,
    /// then enlists that transaction so the context's queries run inside it; the cast requires the
    /// context to use the SQLite provider.
    /// </summary>
    private static async Task<SqliteTransaction> BeginReadAsync(AgentDbContext data, CancellationToken cancellationToken)
    {
        await data.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var transaction = ((SqliteConnection)data.Database.GetDbConnection())
            .BeginTransaction(deferred: true);
        await data.Database.UseTransactionAsync(transaction, cancellationToken)
            .ConfigureAwait(false);
        return transaction;
    }

    private static async Task<IReadOnlyList<ChatMessage>> ReadTurnMessagesAsync(AgentDbContext data, ConversationOwner owner, IReadOnlyList<HistoryNodeRow> rows, CancellationToken cancellationToken)
    {
        // Each node is joined with its tool result and payload, the state of the questions its
        // run asked, and its attachment previews; the nodes keep their order.
        var resultIds = rows.Where(row => row.ToolResultId is not null).Select(row => row.ToolResultId!.Value).Distinct().ToArray();
        // One query per table loads every result the rows point at, rather than one query per row;
        // Distinct drops ids shared by several rows.
        var results = await data.ToolResults.AsNoTracking().Where(row => resultIds.Contains(row.Id))
            .ToDictionaryAsync(row => row.Id, cancellationToken).ConfigureAwait(false);
        var payloadIds = results.Values.Select(row => row.PayloadId).ToArray();
        var payloads = await data.ToolResultPayloads.AsNoTracking().Where(row => payloadIds.Contains(row.Id))
            .ToDictionaryAsync(row => row.Id, row => row.Payload, cancellationToken).ConfigureAwait(false);
        // Questions are read for every run that produced one of the loaded tool results.
        var question = await ReadQuestionsAsync(data, owner, [.. results.Values.Select(row => row.RunId).Distinct()], cancellationToken).ConfigureAwait(false);
        var previews = await HistoryDescriptorsAsync(data, [.. rows.Select(row => row.Id)], cancellationToken).ConfigureAwait(false);
        // A row whose tool result id is missing from the loaded results gets null for its result;
        // each loaded result's payload is read from the payload dictionary by indexer, which
        // throws if that payload was not loaded.
        return Array.AsReadOnly(rows.Select(row => SessionRowCodec.ToMessage(row,
                row.ToolResultId is { } resultId && results.TryGetValue(resultId, out var result)
                    ? (result, payloads[result.PayloadId]) : null,
                question.Human, question.Peer) with { Previews = [.. previews[row.Id]] }).ToArray());
    }

    /// <summary>
    /// Questions are keyed by (run id, invocation id), the pair that ToMessage uses to join each
    /// question to the tool call that raised it.
    /// </summary>
    private static async Task<(Dictionary<(Guid, string), HumanQuestionView> Human, Dictionary<(Guid, string), PeerQuestionView> Peer)> ReadQuestionsAsync(AgentDbContext data, ConversationOwner owner, Guid[] runIds, CancellationToken cancellationToken)
    {
        // With no runs both question queries are skipped and two empty dictionaries come back.
        if (runIds.Length == 0) return ([], []);
        Dictionary<(Guid, string), HumanQuestionView> human = [];
        // Human questions are limited to this session and to the runs asked for.
        foreach (var row in await data.HumanQuestions.AsNoTracking().Where(row => row.SessionId == owner.Id && runIds.Contains(row.RunId))
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            human.TryAdd((row.RunId, row.InvocationId), new HumanQuestionView(row.State, row.AnswerDisplay));
        Dictionary<(Guid, string), PeerQuestionView> peer = [];
        // Peer questions are messages this owner sent that carry a question state; each reply is
        // the text of the first message whose ReplyTo points at it, or null when none has replied
        // yet.
        foreach (var row in await data.ConversationMessages.AsNoTracking()
            .Where(row => row.SenderId == owner.Id && runIds.Contains(row.RunId) && row.QuestionState != null)
            .Select(row => new { row.RunId, row.InvocationId, row.QuestionState,
                Reply = data.ConversationMessages.Where(reply => reply.ReplyTo == row.Id).Select(reply => reply.Text).FirstOrDefault() })
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            peer.TryAdd((row.RunId, row.InvocationId), new PeerQuestionView(row.QuestionState!.Value, row.Reply));
        return (human, peer);
    }

    /// <summary>
    /// Registers a usage operation idempotently: the first call inserts the row, a repeat with the
    /// same identity changes nothing, and a repeat with any differing identity field throws
    /// SessionStoreConcurrencyException.
    /// </summary>
    public async Task BeginUsageAsync(UsageOperation operation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        SessionRowCodec.ValidateOwner(operation.Owner);
        SessionRowCodec.ValidateId(operation.Id);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Fails with KeyNotFoundException when the owner's session row does not exist, and marks
        // its usage history as initialized before the first operation is stored.
        await InitializeUsageHistoryAsync(data, operation.Owner, cancellationToken).ConfigureAwait(false);
        // The route is compared as its serialized JSON string, so two routes count as equal only
        // when they serialize to the same text.
        var route = System.Text.Json.JsonSerializer.Serialize(operation.Route);
        var row = await data.UsageOperations.SingleOrDefaultAsync(row => row.OwnerId == operation.Owner.Id && row.Id == operation.Id, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            // Created and updated times start as the same tick value.
            var now = DateTimeOffset.UtcNow.UtcTicks;
            data.UsageOperations.Add(new UsageOperationRow { OwnerId = operation.Owner.Id, Id = operation.Id, ParentRunId = operation.ParentRunId, Purpose = operation.Purpose, ExecutionContextId = operation.ExecutionContextId, Route = route, Native = operation.Native, CreatedTicks = now, UpdatedTicks = now });
        }
        else if (row.Route != route || row.Native != operation.Native || row.Purpose != operation.Purpose || row.ExecutionContextId != operation.ExecutionContextId || row.ParentRunId != operation.ParentRunId)
            throw new SessionStoreConcurrencyException("The usage operation already has a different identity.");
        // Saving is needed even when the operation already existed, because
        // InitializeUsageHistoryAsync may have changed the session row.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records that a request was sent under an operation; the same request id dispatched twice
    /// adds only one receipt.
    /// </summary>
    public async Task DispatchUsageAsync(ConversationOwner owner, Guid operationId, string requestId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var operation = await UsageOperationAsync(data, owner, operationId, cancellationToken).ConfigureAwait(false);
        // A settled operation takes no new receipts, so usage cannot be charged after its totals
        // are closed.
        if (operation.Settled) throw new SessionStoreConcurrencyException("The usage operation has settled.");
        if (!await data.UsageReceipts.AnyAsync(row => row.OwnerId == owner.Id && row.OperationId == operationId && row.RequestId == requestId, cancellationToken).ConfigureAwait(false))
            data.UsageReceipts.Add(SessionRowCodec.NewReceipt(operation, requestId, DateTimeOffset.UtcNow));
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a finished request in two separate transactions, dispatch and then a complete
    /// settlement; if the settlement fails the receipt written by the dispatch stays committed.
    /// </summary>
    public async Task RecordUsageAsync(ConversationOwner owner, Guid operationId, string requestId, LlmUsage usage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(usage);
        await DispatchUsageAsync(owner, operationId, requestId, cancellationToken).ConfigureAwait(false);
        await SettleUsageAsync(owner, new UsageSettlement(operationId, Complete: true, RunTotals: usage), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Settles an operation in its own transaction; calling it on an operation that has already
    /// settled saves nothing new.
    /// </summary>
    public async Task SettleUsageAsync(ConversationOwner owner, UsageSettlement settlement, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await ApplyUsageSettlementAsync(data, owner, settlement, cancellationToken).ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ApplyUsageSettlementAsync(AgentDbContext data, ConversationOwner owner, UsageSettlement settlement, CancellationToken cancellationToken)
    {
        var operation = await UsageOperationAsync(data, owner, settlement.OperationId, cancellationToken).ConfigureAwait(false);
        // An already settled operation returns unchanged, which makes repeated settlement a no-op.
        if (operation.Settled) return;
        // Receipts are loaded with tracking so the changes SettleUsageRows makes to them are
        // written by the caller's SaveChangesAsync.
        var receipts = await data.UsageReceipts.Where(row => row.OwnerId == owner.Id && row.OperationId == settlement.OperationId).ToListAsync(cancellationToken).ConfigureAwait(false);
        SessionRowCodec.SettleUsageRows(operation, receipts, settlement, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Builds the owner's usage summary from its session row, every operation and every receipt; it
    /// runs in a write transaction and saves because the first read may initialize the
    /// usage-history flags.
    /// </summary>
    public async Task<TokenUsageSummary> ReadUsageAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var principal = await InitializeUsageHistoryAsync(data, owner, cancellationToken).ConfigureAwait(false);
        var operations = await data.UsageOperations.AsNoTracking().Where(row => row.OwnerId == owner.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        var receipts = await data.UsageReceipts.AsNoTracking().Where(row => row.OwnerId == owner.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadUsageSummary(principal, operations, receipts);
    }

    /// <summary>
    /// On its first use for a session, flags it as having unmeasured usage when any model response,
    /// assistant or tool history node, or execution context already exists for it; the checks stop
    /// at the first match, and the initialized flag stops the test from running again.
    /// </summary>
    private static async Task<SessionRow> InitializeUsageHistoryAsync(AgentDbContext data, ConversationOwner owner, CancellationToken cancellationToken)
    {
        var principal = await data.Sessions.SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The usage owner does not exist.");
        if (!principal.UsageHistoryInitialized)
        {
            principal.HasUnmeasuredUsageHistory = await data.ModelResponses.AnyAsync(row => row.OriginId == owner.Id, cancellationToken).ConfigureAwait(false)
                || await data.HistoryNodes.AnyAsync(row => row.OriginId == owner.Id && (row.Role == "assistant" || row.Role == "tool"), cancellationToken).ConfigureAwait(false)
                || await data.ExecutionContexts.AnyAsync(row => row.OwnerId == owner.Id, cancellationToken).ConfigureAwait(false);
            principal.UsageHistoryInitialized = true;
        }
        return principal;
    }

    private static async Task<UsageOperationRow> UsageOperationAsync(AgentDbContext data, ConversationOwner owner, Guid id, CancellationToken cancellationToken)
        => await data.UsageOperations.SingleOrDefaultAsync(row => row.OwnerId == owner.Id && row.Id == id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The usage operation does not belong to this owner.");

    public Task<StoredSession> RecordWorkerActiveTimeAsync(Guid workerId, long turnNumber, DateTimeOffset started,
        TimeSpan activeTime, CancellationToken cancellationToken = default)
    {
        // Negative active time is rejected before the worker transaction starts.
        ArgumentOutOfRangeException.ThrowIfNegative(activeTime.Ticks);
        return WorkerTransactionAsync(workerId, (_, worker) =>
        {
            SessionRowCodec.RecordWorkerTime(worker, turnNumber, started, activeTime);
            return Task.CompletedTask;
        }, cancellationToken);
    }

    public Task<StoredSession> ArchiveWorkerAsync(Guid workerId, long expectedRevision,
        CancellationToken cancellationToken = default)
        => WorkerTransactionAsync(workerId,
            (_, worker) =>
            {
                // The codec checks expectedRevision against the worker row before archiving it.
                SessionRowCodec.ArchiveWorkerRow(worker, expectedRevision);
                return Task.CompletedTask;
            }, cancellationToken);

    public Task<StoredSession> ContinueWorkerAsync(Guid workerId, long expectedRevision, string ownerPluginId,
        string prompt, IReadOnlyList<Guid> attachmentPreviewIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attachmentPreviewIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerPluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        return WorkerTransactionAsync(workerId, async (data, worker) =>
        {
            // The codec validates and builds the new turn first, then the schedulability check
            // runs; only after both succeed are the turn and its attachment previews added to the
            // context.
            var turn = SessionRowCodec.ContinueWorkerRow(worker, expectedRevision, ownerPluginId, prompt, DateTimeOffset.UtcNow);
            await RequireWorkerSchedulableAsync(data, worker, cancellationToken).ConfigureAwait(false);
            data.WorkerTurns.Add(turn);
            AddWorkerTurnPreviews(data, turn.ResponseId, attachmentPreviewIds);
        }, cancellationToken);
    }

    public Task<StoredSession> SettleWorkerRunAsync(Guid workerId, ContextCommit? context,
        UsageSettlement? usage, CancellationToken cancellationToken = default)
    {
        // The context commit is prepared before the transaction, so a commit that cannot be
        // prepared throws before any database work.
        var prepared = context is null ? null : SessionRowCodec.PrepareContextCommit(context);
        return WorkerTransactionAsync(workerId, async (data, worker) =>
        {
            // Settling is allowed only while the highest-numbered turn has started and has no
            // outcome yet.
            if (worker.Turns.MaxBy(turn => turn.Number)!.Started is null || worker.Turns.MaxBy(turn => turn.Number)!.Outcome is not null)
                throw new InvalidOperationException("Only an executing worker can settle a model turn.");
            // The worker's own id is the owner under which the context commit and usage settlement
            // are applied.
            var owner = new ConversationOwner(worker.Id);
            if (prepared is not null)
                await ApplyContextCommitAsync(data, prepared, owner, cancellationToken).ConfigureAwait(false);
            if (usage is not null)
                await ApplyUsageSettlementAsync(data, owner, usage, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<StoredQueueChange<StoredSession>> CompleteWorkerAsync(WorkerCompletion completion,
        CancellationToken cancellationToken = default)
    {
        var prepared = SessionRowCodec.PrepareWorkerCompletion(completion);
        // This call passes a second callback, run with the same context and worker, that builds
        // the queue change returned instead of the worker session alone.
        return WorkerTransactionAsync(completion.WorkerId,
            (data, worker) => ApplyWorkerCompletionAsync(data, worker, prepared, cancellationToken),
            async (data, worker) => await ReadWorkerQueueChangeAsync(data, worker, cancellationToken).ConfigureAwait(false),
            cancellationToken);
    }

    private static async Task<StoredQueueChange<StoredSession>> ReadWorkerQueueChangeAsync(AgentDbContext data, SessionRow worker, CancellationToken cancellationToken)
    {
        // The worker's originating session is the master whose queue is returned; SingleAsync
        // throws if that session row is absent.
        var master = await data.Sessions.SingleAsync(row => row.Id == worker.OriginatingSessionId, cancellationToken).ConfigureAwait(false);
        var owner = new ConversationOwner(master.Id);
        var session = SessionRowCodec.ReadSession(worker);
        var queue = await ReadQueueAsync(data, master, cancellationToken).ConfigureAwait(false);
        return new StoredQueueChange<StoredSession>(owner, session, queue);
    }
}
