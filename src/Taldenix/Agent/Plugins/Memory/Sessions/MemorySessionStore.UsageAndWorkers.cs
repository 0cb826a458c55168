/*
 * Records token usage for conversation owners and manages worker sessions, with rows reached
 * through transactions and named calls. Each usage write goes through UsageTransactionAsync. It
 * loads the owner's usage rows once per transaction, runs a decision callback, recomputes the
 * owner's summary row, then writes everything under a method name. Worker creation and reads call
 * named endpoints directly. The other worker changes run inside WorkerTransactionAsync with a row
 * decision from SessionRowCodec. SettleWorkerRunAsync puts a context commit and a usage settlement
 * into one transaction that ends in a single write.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore
    : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Beginning is idempotent. A second call with the same operation id succeeds without touching
    /// the row if route, native flag, purpose, execution context and parent run all match. If any
    /// of them differs, it throws a concurrency exception.
    /// </summary>
    public Task BeginUsageAsync(UsageOperation operation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        SessionRowCodec.ValidateOwner(operation.Owner);
        SessionRowCodec.ValidateId(operation.Id);
        // Route is compared as serialized JSON text with default options, so a stored route only
        // matches if it was serialized the same way.
        var route = JsonSerializer.Serialize(operation.Route, (JsonSerializerOptions?)null);
        return UsageTransactionAsync("BeginUsage", operation.Owner,
            (tx, _) =>
            {
                var existing = tx.Get<UsageOperationRow>(operation.Owner.Id, operation.Id);
                if (existing is not null)
                {
                    var sameIdentity = existing.Route == route
                        && existing.Native == operation.Native
                        && existing.Purpose == operation.Purpose
                        && existing.ExecutionContextId == operation.ExecutionContextId
                        && existing.ParentRunId == operation.ParentRunId;
                    if (!sameIdentity)
                        throw new SessionStoreConcurrencyException("The usage operation already has a different identity.");
                    // The existing row stays as it is, but UsageTransactionAsync still recomputes
                    // and writes the summary afterwards.
                    return true;
                }
                // Created and updated ticks start equal, taken from one clock reading.
                var now = timeProvider.GetUtcNow().UtcTicks;
                tx.Insert(new UsageOperationRow
                {
                    OwnerId = operation.Owner.Id,
                    Id = operation.Id,
                    ParentRunId = operation.ParentRunId,
                    Purpose = operation.Purpose,
                    ExecutionContextId = operation.ExecutionContextId,
                    Route = route,
                    Native = operation.Native,
                    CreatedTicks = now,
                    UpdatedTicks = now
                });
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Each request id gets at most one receipt per operation, so repeating a dispatch with the
    /// same requestId inserts nothing new. The owner's existence is checked when the usage rows are
    /// first read.
    /// </summary>
    public Task DispatchUsageAsync(ConversationOwner owner, Guid operationId, string requestId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        return UsageTransactionAsync("DispatchUsage", owner,
            (tx, _) =>
            {
                var operation = tx.Get<UsageOperationRow>(owner.Id, operationId)
                    ?? throw new KeyNotFoundException(UsageOperationMissing);
                // This check comes before the receipt lookup, so once an operation has settled,
                // even a repeat of an already recorded request throws.
                if (operation.Settled)
                    throw new SessionStoreConcurrencyException("The usage operation has settled.");
                if (tx.Get<UsageReceiptRow>(owner.Id, operationId, requestId) is null)
                    tx.Insert(SessionRowCodec.NewReceipt(operation, requestId, timeProvider.GetUtcNow()));
                return true;
            },
            cancellationToken);
    }

    public async Task RecordUsageAsync(ConversationOwner owner, Guid operationId, string requestId, Taldenix.Agent.Sdk.Inference.LlmUsage usage, CancellationToken cancellationToken = default)
    {
        // A whole request in one go, as the SQLite store records it: dispatch, then settle.
        ArgumentNullException.ThrowIfNull(usage);
        await DispatchUsageAsync(owner, operationId, requestId, cancellationToken).ConfigureAwait(false);
        // The reported usage becomes the run totals and the settlement is marked complete.
        // Dispatch and settle are separate transactions, so if this step fails the receipt from
        // the first step is already written.
        await SettleUsageAsync(owner, new UsageSettlement(operationId, Complete: true, RunTotals: usage), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Settling an operation that has already settled changes no rows, but the summary is still
    /// rewritten.
    /// </summary>
    public Task SettleUsageAsync(ConversationOwner owner, UsageSettlement settlement, CancellationToken cancellationToken = default)
        => UsageTransactionAsync("SettleUsage", owner, (tx, _) => { SettleUsage(tx, owner, settlement); return true; }, cancellationToken);

    public async Task<TokenUsageSummary> ReadUsageAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // A missing stored summary is treated as corrupt data and throws rather than returning
        // zero counts.
        var summary = (await CallAsync<OwnerArguments, UsageResult>(
            "sessions.ReadUsage",
            new OwnerArguments(owner.Id),
            cancellationToken).ConfigureAwait(false)).Summary
            ?? throw new InvalidDataException($"Session {owner.Id} has no stored usage summary.");
        return new TokenUsageSummary(summary.InputTokens, summary.OutputTokens, summary.TotalTokens,
            summary.KnownInputTokens, summary.KnownOutputTokens, summary.KnownTotalTokens,
            (UsageCoverage)summary.Coverage, summary.HasUnmeasuredHistory)
        {
            CachedInputTokens = summary.CachedInputTokens, CacheWriteInputTokens = summary.CacheWriteInputTokens,
            ReasoningOutputTokens = summary.ReasoningOutputTokens
        };
    }

    /// <summary>
    /// The order matters. Rows are loaded first so the decision can see existing operations and
    /// receipts. The summary is computed after the decision so it includes the rows just inserted
    /// or settled. Only then is the batch written.
    /// </summary>
    private Task<T> UsageTransactionAsync<T>(string method, ConversationOwner owner, Func<SessionTransaction, CancellationToken, T> decide, CancellationToken cancellationToken)
        => TransactAsync(async (tx, token) =>
        {
            await ReadUsageRowsAsync(tx, owner, token).ConfigureAwait(false);
            var result = decide(tx, token);
            WriteUsageSummary(tx, owner);
            await tx.WriteAsync(method, [], token).ConfigureAwait(false);
            return result;
        }, cancellationToken);

    /// <summary>
    /// Loads an owner's usage rows into the transaction only on the first request for that owner
    /// key. Later calls within the same transaction, such as the one in SettleWorkerRunAsync, skip
    /// both the read and the existence check.
    /// </summary>
    private static async Task ReadUsageRowsAsync(SessionTransaction tx, ConversationOwner owner, CancellationToken token)
    {
        if (!tx.FirstRead($"usage/{owner.Id:D}")) return;
        await tx.ReadAsync("usage", new UsageReadArguments(owner.Id), token).ConfigureAwait(false);
        // The session row itself must be present after the usage read, otherwise the owner is
        // reported as missing.
        if (tx.Get<SessionRow>(owner.Id) is null)
            throw new KeyNotFoundException("The usage owner does not exist.");
    }

    private void SettleUsage(SessionTransaction tx, ConversationOwner owner, UsageSettlement settlement)
    {
        var operation = tx.Get<UsageOperationRow>(owner.Id, settlement.OperationId)
            ?? throw new KeyNotFoundException(UsageOperationMissing);
        // An already settled operation is left unchanged, which makes repeated settlements
        // harmless.
        if (operation.Settled) return;
        // Receipts are picked from all loaded rows by owner and operation id, so receipts of other
        // operations are not passed to the settlement.
        var receipts = tx.All<UsageReceiptRow>().Where(row => row.OwnerId == owner.Id && row.OperationId == operation.Id).ToList();
        SessionRowCodec.SettleUsageRows(operation, receipts, settlement, timeProvider.GetUtcNow());
    }

    private static void WriteUsageSummary(SessionTransaction tx, ConversationOwner owner)
    {
        // The summary is rebuilt from every operation and receipt row loaded for the owner, not
        // adjusted incrementally.
        var session = tx.Get<SessionRow>(owner.Id) ?? throw new KeyNotFoundException("The usage owner does not exist.");
        // The summary is always written as an update, which requires the row to exist for the
        // owner.
        tx.Write(RowChangeKind.Update, SummaryRow(owner.Id, SessionRowCodec.ReadUsageSummary(session,
            [.. tx.All<UsageOperationRow>().Where(row => row.OwnerId == owner.Id)],
            [.. tx.All<UsageReceiptRow>().Where(row => row.OwnerId == owner.Id)])));
    }

    private static UsageSummaryRowDto SummaryRow(Guid owner, TokenUsageSummary summary)
        => new()
        {
            OwnerId = owner, InputTokens = summary.InputTokens, OutputTokens = summary.OutputTokens,
            TotalTokens = summary.TotalTokens, KnownInputTokens = summary.KnownInputTokens,
            KnownOutputTokens = summary.KnownOutputTokens, KnownTotalTokens = summary.KnownTotalTokens,
            CachedInputTokens = summary.CachedInputTokens, CacheWriteInputTokens = summary.CacheWriteInputTokens,
            ReasoningOutputTokens = summary.ReasoningOutputTokens, Coverage = (int)summary.Coverage,
            HasUnmeasuredHistory = summary.HasUnmeasuredHistory
        };

    public async Task<StoredSession> CreateWorkerAsync(WorkerCreation creation, CancellationToken cancellationToken = default)
    {
        var configuration = SessionRowCodec.CaptureWorkerConfiguration(creation);
        // Configuration capture runs before the cancellation check, so invalid creation input
        // throws even if cancellation was already requested.
        cancellationToken.ThrowIfCancellationRequested();
        var now = timeProvider.GetUtcNow();
        // An explicit name is used trimmed and is never shortened. Without a name, the title is
        // the first line of the trimmed task. For example, a 100-character single-line task
        // becomes its first 77 characters plus "...", which is 80 characters.
        var title = creation.Name?.Trim() ?? creation.Task.Trim().Split(['\r', '\n'], 2)[0];
        if (creation.Name is null && title.Length > 80)
            title = title[..77] + "...";
        var row = new SessionRow
        {
            Id = creation.Id,
            ProjectId = Guid.Empty,
            Kind = ConversationKind.Worker,
            Title = title,
            OriginatingSessionId = creation.OriginatingSessionId,
            Model = creation.Model,
            Mode = creation.Policy.Mode,
            OwnerPluginId = creation.OwnerPluginId,
            WorkerConfiguration = configuration,
            Created = now,
            Updated = now
        };
        // The first turn is number 1 and gets a fresh response id, which the preview links below
        // refer to.
        var first = new WorkerTurnRow
        {
            WorkerId = row.Id,
            ResponseId = Guid.NewGuid(),
            Number = 1,
            Prompt = creation.Task,
            Created = now.UtcTicks
        };
        // Each preview link's position is its zero-based index in AttachmentPreviewIds, so
        // attachment order is kept.
        var previewRows = creation.AttachmentPreviewIds.Select((previewId, position) => Dto<WorkerTurnPreviewLinkRowDto>(new WorkerTurnPreviewLinkRow
        {
            ResponseId = first.ResponseId,
            Position = position,
            PreviewId = previewId
        })).ToArray();
        return ReadStored(await CallAsync<CreateWorkerArguments, StoredSessionDto>(
            "sessions.CreateWorker",
            new CreateWorkerArguments(Dto<SessionRowDto>(row), Dto<WorkerTurnRowDto>(first), previewRows,
                creation.ExpectedOwner is { } expected
                    ? new WorkerOwnerVersionDto(expected.SessionRevision, expected.ProjectRevision)
                    : null),
            cancellationToken).ConfigureAwait(false));
    }

    public async Task<StoredSession?> ReadWorkerAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(workerId);
        var stored = (await CallAsync<IdArguments, SessionResult>(
            "sessions.ReadWorker",
            new IdArguments(workerId),
            cancellationToken).ConfigureAwait(false)).Session;
        // An unknown worker id yields null instead of an exception.
        return stored is null ? null : ReadStored(stored);
    }


    public Task<StoredSession> RecordWorkerActiveTimeAsync(
        Guid workerId,
        long turnNumber,
        DateTimeOffset started,
        TimeSpan activeTime,
        CancellationToken cancellationToken = default)
    {
        // Negative active time is rejected, while zero is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(activeTime.Ticks);
        return WorkerTransactionAsync("RecordWorkerActiveTime", workerId,
            (_, worker) => SessionRowCodec.RecordWorkerTime(worker, turnNumber, started, activeTime), cancellationToken);
    }

    public Task<StoredSession> ArchiveWorkerAsync(Guid workerId, long expectedRevision, CancellationToken cancellationToken = default)
        => WorkerTransactionAsync("ArchiveWorker", workerId,
            (_, worker) => SessionRowCodec.ArchiveWorkerRow(worker, expectedRevision), cancellationToken);

    public Task<StoredSession> ContinueWorkerAsync(Guid workerId, long expectedRevision, string ownerPluginId, string prompt, IReadOnlyList<Guid> attachmentPreviewIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attachmentPreviewIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerPluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // The preview ids are copied before the transaction starts, so later changes to the
        // caller's list do not alter what is inserted.
        var previews = attachmentPreviewIds.ToArray();
        return WorkerTransactionAsync("ContinueWorker", workerId,
            (tx, worker) =>
            {
                // The next turn row is built and checked against expectedRevision and the owner
                // plugin first. Only then is the worker required to be schedulable, and only after
                // both checks pass are rows inserted.
                var turn = SessionRowCodec.ContinueWorkerRow(worker, expectedRevision, ownerPluginId, prompt, timeProvider.GetUtcNow());
                RequireWorkerSchedulable(tx, worker);
                tx.Insert(turn);
                // Preview positions are zero-based, the same as in CreateWorkerAsync.
                for (var position = 0; position < previews.Length; position++)
                    tx.Insert(new WorkerTurnPreviewLinkRow { ResponseId = turn.ResponseId, Position = position, PreviewId = previews[position] });
            }, cancellationToken);
    }

    public Task DeleteWorkerAsync(Guid workerId, long expectedRevision, string ownerPluginId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(workerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerPluginId);
        return DeleteAsync("sessions.DeleteWorker", workerId,
            async (tx, token) =>
            {
                await tx.ReadAsync("worker", new WorkerReadArguments(workerId), token).ConfigureAwait(false);
                var row = tx.Get<SessionRow>(workerId) ?? throw new KeyNotFoundException("The worker does not exist.");
                // A session id that exists but is not a worker is reported exactly like a missing
                // worker.
                if (row.Kind != ConversationKind.Worker)
                    throw new KeyNotFoundException("The worker does not exist.");
                SessionRowCodec.RequireWorkerDeletion(row, expectedRevision, ownerPluginId);
                // The worker id is passed in two argument slots so the worker's conversation rows
                // are loaded before unavailable questions are resolved.
                await tx.ReadAsync("conversation",
                    new ConversationReadArguments(null, null, [workerId], null, null, null, [workerId]),
                    token).ConfigureAwait(false);
                ResolveUnavailableQuestions(tx, workerId, new HashSet<Guid>());
                return true;
            }, cancellationToken);
    }

    public Task<StoredSession> SettleWorkerRunAsync(Guid workerId, ContextCommit? context, UsageSettlement? usage, CancellationToken cancellationToken = default)
    {
        var prepared = context is null ? null : SessionRowCodec.PrepareContextCommit(context);
        SessionRowCodec.ValidateId(workerId);
        return TransactAsync(async (tx, token) =>
        {
            var worker = await ReadWorkerRowsAsync(tx, workerId, token).ConfigureAwait(false);
            // The current turn is the one with the highest number.
            var current = worker.Turns.MaxBy(turn => turn.Number)!;
            // Settling requires the current turn to have started and have no outcome yet. A
            // finished or not yet started turn throws.
            if (current.Started is null || current.Outcome is not null)
                throw new InvalidOperationException("Only an executing worker can settle a model turn.");
            var owner = new ConversationOwner(worker.Id);
            if (prepared is not null)
                tx.Commit(await PrepareCommitAsync(tx, prepared, owner, token, true).ConfigureAwait(false));
            if (usage is not null)
            {
                // If the owner's usage rows were already read in this transaction, this read is
                // skipped.
                await ReadUsageRowsAsync(tx, owner, token).ConfigureAwait(false);
                SettleUsage(tx, owner, usage);
                WriteUsageSummary(tx, owner);
            }
            // One write covers both the context commit and the usage settlement, so both are
            // persisted together.
            await tx.WriteAsync("SettleWorkerRun", [], token).ConfigureAwait(false);
            // The returned session is built from the worker rows read at the start of this
            // transaction.
            return SessionRowCodec.ReadSession(worker);
        }, cancellationToken);
    }
}
