namespace Taldenix.Search.Service.Sessions;

using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

/// <summary>
/// The store's state, its dispatch and its transactions (moved here from TranscriptStore.cs and
/// TranscriptStore.ExecutionContexts.cs, whose other members are of another version and wait out of the build).
/// </summary>
internal sealed partial class TranscriptStore
{
    private readonly MemoryDbContextFactory contexts;
    private readonly StoreDatabase database;
    private readonly string stagingPath;
    private readonly ConcurrentDictionary<Guid, HeldTransaction> held;

    private readonly ConcurrentDictionary<Guid, (Guid Owner, string Path)> exports;
    private readonly ConcurrentDictionary<Guid, Guid> imports;

    internal const string UnknownTransaction = "The session transaction does not exist on this connection.";

    internal const int PageRows = 1000;
    internal const long PageBytes = 8388608L;

    /// <summary>
    /// Walks from the requested delta toward the root, narrowing the live window at each step. Lo
    /// is the lowest index still needed and Hi is the end of what this delta may supply. Each
    /// parent can only contribute indexes below the child's Lo, so Hi becomes LEAST(EntryCount,
    /// child Lo) and Lo becomes LEAST(KeptEntries, child Lo). The walk stops once Lo reaches 0.
    /// Example: a child with KeptEntries 3 and EntryCount 5 supplies 3..4; its parent with
    /// KeptEntries 0 and EntryCount 4 then supplies 0..2, not 0..3.
    /// </summary>
    private const string ChainPrefix = """
WITH RECURSIVE chain(Id, ParentDeltaId, Lo, Hi) AS (
    SELECT Id, ParentDeltaId, KeptEntries, EntryCount FROM context_deltas WHERE Id = @id
    UNION ALL
    SELECT p.Id, p.ParentDeltaId, LEAST(p.KeptEntries, c.Lo), LEAST(p.EntryCount, c.Lo)
    FROM context_deltas p JOIN chain c ON p.Id = c.ParentDeltaId
    WHERE c.Lo > 0)

""";

    /// <summary>
    /// Each index is taken from exactly one chain member, because the [Lo, Hi) windows do not
    /// overlap. The result is ordered by index so that RequireContiguous can check it position by
    /// position.
    /// </summary>
    private const string ChainSuffix = """
FROM chain c JOIN context_delta_entries e
  ON e.DeltaId = c.Id AND e."index" >= c.Lo AND e."index" < c.Hi
ORDER BY e."index";
""";

    /// <summary>
    /// The data and hash reads share one chain walk and differ only in the selected column, so both
    /// see the same rows for the same delta.
    /// </summary>
    private const string ChainDataQuery = ChainPrefix + "SELECT e.\"index\", e.Data\n" + ChainSuffix;
    private const string ChainHashQuery = ChainPrefix + "SELECT e.\"index\", e.Hash\n" + ChainSuffix;

    public TranscriptStore(MemoryDbContextFactory contexts, string stagingPath, StoreDatabase database)
    {
        this.contexts = contexts;
        this.database = database;
        this.stagingPath = stagingPath;
        held = new ConcurrentDictionary<Guid, HeldTransaction>();
        exports = new ConcurrentDictionary<Guid, (Guid, string)>();
        imports = new ConcurrentDictionary<Guid, Guid>();
    }

    internal static IReadOnlyCollection<string> Operations => [.. Handlers.Keys];

    internal System.Action? Indexed { get; set; }

    internal static ServiceRequestClass ClassOf(string operation) => Handlers[operation].Class;

    internal Task<byte[]> HandleAsync(string operation, Guid connectionId, ReadOnlyMemory<byte> body,
        CancellationToken token) => Handlers[operation].Run(this, operation, connectionId, body, token);

    internal async Task ReleaseAsync(Guid connectionId)
    {
        ReleaseExports(connectionId);

        // Iterates over a snapshot. TryRemove makes sure only one caller disposes a given
        // transaction, without committing it, even if End runs at the same time.
        foreach ((Guid id, HeldTransaction transaction) in held.ToArray())
        {
            if (transaction.ConnectionId != connectionId || !held.TryRemove(id, out _))
                continue;

            await transaction.DisposeAsync(false).ConfigureAwait(false);
        }
    }

    private static async Task<WriteTransaction> BeginWriteAsync(MemoryDbContext data, CancellationToken token) =>
        new WriteTransaction(await data.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, token).ConfigureAwait(false));

    private static Entry Read<TArgs, TResult>(Func<Call, TArgs, Task<TResult>> run) =>
        new Entry(Op(ServiceRequestClass.Read, run), ServiceRequestClass.Read);

    private static Entry Write<TArgs, TResult>(Func<Call, TArgs, Task<TResult>> run) =>
        new Entry(Op(ServiceRequestClass.Write, run), ServiceRequestClass.Write);

    private static async Task<IDbContextTransaction> BeginReadAsync(MemoryDbContext data, CancellationToken token)
    {
        // Repeatable-read snapshot: every query in one read call sees the same committed state,
        // even while writers commit in between.
        IDbContextTransaction transaction = await data.Database.BeginTransactionAsync(IsolationLevel.RepeatableRead, token).ConfigureAwait(false);
        // Must run right after the transaction begins, before any other statement; any write
        // attempted inside this read transaction then fails at the database.
        await data.Database.ExecuteSqlRawAsync("SET TRANSACTION READ ONLY", token).ConfigureAwait(false);
        return transaction;
    }

    private static byte[] Reply<T>(T? value, SessionError? error) => SessionWire.Write(new SessionReply<T>(value, error));

    private static async Task<byte[]> BeginAsync(TranscriptStore store, string operation, Guid connection, ReadOnlyMemory<byte> body,
        CancellationToken token)
    {
        SessionWire.Read<SessionRequest<NoArguments>>(body);
        // Each held transaction owns its own database context. If beginning the transaction fails,
        // the context is disposed here because nothing else holds it.
        MemoryDbContext data = store.contexts.CreateDbContext();
        try
        {
            WriteTransaction transaction = await BeginWriteAsync(data, token).ConfigureAwait(false);
            Guid id = Guid.NewGuid();
            store.held[id] = new HeldTransaction(connection, data, transaction);
            return Reply(new TransactionResult(id), null);
        }
        catch
        {
            await data.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static Entry End(bool commit) => new Entry(new Handler(async (store, operation, connection, body, token) =>
    {
        Guid id = SessionWire.Read<SessionRequest<TransactionArguments>>(body).Arguments.TxId;
        // A transaction can be ended only by the connection that opened it. Removal happens before
        // disposal, so a second End reports it as not found.
        if (!store.held.TryGetValue(id, out HeldTransaction? transaction) || transaction.ConnectionId != connection ||
            !store.held.TryRemove(id, out _))
            return Reply<NoResult>(null, new SessionError(SessionErrorKind.NotFound, UnknownTransaction));

        // Waits for any operation still using the transaction. The wait ignores cancellation so
        // that the transaction is always disposed.
        await transaction.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        // Read before disposal, since the flag belongs to the transaction object.
        bool indexed = transaction.IndexChanged;
        await transaction.DisposeAsync(commit).ConfigureAwait(false);
        if (commit && indexed)
            store.Indexed?.Invoke();

        return Reply<NoResult>(new NoResult(), null);
    }), ServiceRequestClass.Write);

    private static async Task<List<(int Index, byte[] Data)>> ReadChainAsync(Call call, Guid deltaId, string query)
    {
        // The connection is opened explicitly because a raw command is run on the context's
        // connection.
        await call.Data.Database.OpenConnectionAsync(call.Token).ConfigureAwait(false);
        await using var command = Command(call, query);
        Parameter(command, "id", deltaId);
        var rows = new List<(int, byte[])>();
        var reader = await command.ExecuteReaderAsync(call.Token).ConfigureAwait(false);
        try
        {
            while (await reader.ReadAsync(call.Token).ConfigureAwait(false))
            {
                // The index is read as Int32, so entry indexes are expected to fit in an int.
                rows.Add((reader.GetInt32(0), (byte[])reader.GetValue(1)));
            }
        }
        finally
        {
            await reader.DisposeAsync();
        }
        return rows;
    }

    private static void RequireContiguous(List<(int Index, byte[] Data)> rows, int count, Guid id)
    {
        // Checking the count first catches extra rows as well as missing ones. The loop after it
        // catches gaps and duplicates even when the total happens to match.
        if (rows.Count != count)
        {
            throw Fail.Damaged($"Context delta {id:D} is damaged.");
        }
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Index != i)
            {
                throw Fail.Damaged($"Context delta {id:D} is damaged.");
            }
        }
    }
    /// <summary>
    /// The routes of TranscriptStore.RoutingTable.cs whose handlers are in the build: the held transaction,
    /// the reads a Memory transaction runs before it writes, the export and import, the deletion steps, the projects and sessions, and the context,
    /// transcript and turn reads and writes of the pieces that compile against this entity model. The full table there
    /// is of another version; its other handlers stand in pieces of that version.
    /// </summary>
    private static Dictionary<string, Entry> Build()
    {
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal)
        {
        ["sessions.open"] = Write<OpenArguments, OpenResult>(OpenAsync),
        ["sessions.tx.begin"] = new Entry(BeginAsync, ServiceRequestClass.Write),
        ["sessions.tx.commit"] = End(true),
        ["sessions.tx.rollback"] = End(false),
        ["sessions.export"] = Read<NoArguments, ExportResult>(ExportAsync),
        ["sessions.export.read"] = new Entry(ExportReadAsync, ServiceRequestClass.Read),
        ["sessions.export.release"] = new Entry(ExportReleaseAsync, ServiceRequestClass.Read),
        ["sessions.read.queue"] = Read<QueueReadArguments, SessionRowSet>(ReadQueueRowsAsync),
        ["sessions.read.worker"] = Read<WorkerReadArguments, SessionRowSet>(ReadWorkerRowsAsync),
        ["sessions.read.conversation"] = Read<ConversationReadArguments, SessionRowSet>(ReadConversationRowsAsync),
        ["sessions.read.human"] = Read<HumanReadArguments, SessionRowSet>(ReadHumanRowsAsync),
        ["sessions.read.usage"] = Read<UsageReadArguments, SessionRowSet>((call, args) => call.Store.UsageReadAsync(call, args)),
        ["sessions.ReadWorker"] = Read<IdArguments, SessionResult>((call, args) => call.Store.SessionAsync(call, args)),
        ["sessions.CreateSession"] = Write<CreateSessionArguments, StoredSessionDto>((call, args) => CreateSessionCoreAsync(args, call)),
        ["sessions.ClearSessionHistory"] = Write<ClearHistoryArguments, SessionRowDto>((call, args) => ClearHistoryCoreAsync(args, call)),
        ["sessions.ReadTurnPoints"] = Read<OwnerArguments, TurnWindow>(ReadTurnPointsAsync),
        ["sessions.ReadAttachmentGrants"] = Read<OwnerArguments, GrantList>((call, args) => ListGrantsAsync(args, call)),
        ["sessions.CreateExecutionContext"] = Write<CreateContextArguments, ExecutionContextRowDto>((call, args) => CreateContextCoreAsync(args, call)),
        ["sessions.ListContexts"] = Read<OwnerArguments, ContextList>((call, args) => call.Store.ListContextsAsync(args, call)),
        ["sessions.ReadContext"] = Read<IdArguments, ContextResult>((call, args) => ReadContextAsync(args, call)),
        ["sessions.ReadCurrentContext"] = Read<OwnerArguments, ContextSelectionDto>((call, args) => SelectionAsync(args, call)),
        ["sessions.ReadCheckpoint"] = Read<IdArguments, CheckpointResult>(ReadCheckpointAsync),
        ["sessions.ReadNativeCheckpoint"] = Read<NativeCheckpointArguments, NativeCheckpointResult>(ReadNativeCheckpointAsync),
        ["sessions.ActivateContext"] = Write<ActivateContextArguments, ContextSelectionDto>(ActivateContextAsync),
        ["sessions.CommitContext"] = Write<CommitContextArguments, ContextStateDto>(CommitContextAsync),
        ["sessions.AppendTurn"] = Write<AppendTurnArguments, AppendedTurn>(AppendAsync),
        ["sessions.RecordModelResponse"] = Write<RecordResponseArguments, RecordedTurnRows>((call, args) => call.Store.AppendTurnAsync(call, args)),
        ["sessions.CreateWorker"] = Write<CreateWorkerArguments, StoredSessionDto>((call, args) => call.Store.CreateWorkerAsync(call, args)),
        ["sessions.RecordToolResult"] = Write<RecordToolResultArguments, RecordedToolResultRows>((call, args) => RecordToolResultAsync(args, call)),
        ["sessions.ReadTurns"] = Read<OwnerArguments, TurnWindow>(ReadTurnsAsync),
        ["sessions.ReadRecentTurns"] = Read<TurnWindowArguments, TurnWindow>(ReadRecentTurnsAsync),
        ["sessions.ReadTurnsBefore"] = Read<TurnWindowArguments, TurnWindow>((call, args) => call.Store.TurnWindowAsync(args, call)),
        ["sessions.ReadTurnsFrom"] = Read<TurnWindowArguments, TurnWindow>(ReadTurnsFromAsync),
        ["sessions.ReadUsage"] = Read<OwnerArguments, UsageResult>((call, args) => call.Store.UsageAsync(args, call)),
        ["sessions.ReadQueue"] = Read<OwnerArguments, QueueSnapshotDto>((call, args) => QueueAsync(call, args.OwnerId)),
        ["sessions.Enqueue"] = Write<EnqueueArguments, EnqueuedInput>((call, args) => call.Store.EnqueueAsync(call, args)),
        ["sessions.EnqueueFromApplication"] = Write<EnqueueArguments, EnqueuedInput>((call, args) => call.Store.EnqueueAsync(call, args)),
        ["sessions.EnqueueToolReturn"] = Write<EnqueueArguments, EnqueuedInput>((call, args) => call.Store.EnqueueAsync(call, args)),
        ["sessions.DeleteProject"] = Write<OwnerChangeArguments, DeleteProgress>((call, args) => call.Store.DeleteSessionsAsync(call, args)),
        ["sessions.DeleteSession"] = Write<OwnerChangeArguments, DeleteProgress>(DeleteAsync),
        ["sessions.DeleteWorker"] = Write<OwnerChangeArguments, DeleteProgress>(OwnerChangeAsync),
        ["sessions.ReadTranscript"] = Read<TranscriptArguments, TranscriptRows>(ReadTranscriptAsync),
        ["sessions.ReadModelContext"] = Read<OwnerContextArguments, ModelContextRows>((call, args) => call.Store.ModelContextAsync(call, args)),
        ["sessions.ReadModelResponses"] = Read<ResponsesArguments, ResponseRows>((call, args) => PathResponsesAsync(call, args.OwnerId, args.ContextId)),
        ["sessions.import.begin"] = new Entry(ImportBeginAsync, ServiceRequestClass.LongSave),
        ["sessions.import.rows"] = new Entry(ImportRowsAsync, ServiceRequestClass.Write),
        ["sessions.import.complete"] = new Entry(ImportCompleteAsync, ServiceRequestClass.LongSave),
        ["sessions.ReadSession"] = Read<IdArguments, SessionWithProject>(ReadSessionAsync),
        ["sessions.ListAllSessions"] = Read<NoArguments, SessionList>(ListAllSessionsAsync),
        ["sessions.ListSessions"] = Read<ListSessionsArguments, SessionList>(ListSessionsAsync),
        ["sessions.ListProjects"] = Read<ListProjectsArguments, ProjectList>(ListProjectsAsync),
        ["sessions.CreateProject"] = Write<CreateProjectArguments, ProjectRowDto>(CreateProjectAsync),
        ["sessions.SaveProject"] = Write<SaveArguments<ProjectRowDto>, ProjectWithSession>((call, args) => SaveProjectAsync(args, call)),
        ["sessions.ArchiveProject"] = Write<OwnerChangeArguments, NoResult>((call, args) => ArchiveAsync(args, call, true)),
        ["sessions.RestoreProject"] = Write<OwnerChangeArguments, NoResult>((call, args) => ArchiveAsync(args, call, false)),
        ["sessions.ArchiveSession"] = Write<OwnerChangeArguments, NoResult>((call, args) => ApplyOwnerChangeAsync(args, call, true)),
        ["sessions.RestoreSession"] = Write<OwnerChangeArguments, NoResult>((call, args) => ApplyOwnerChangeAsync(args, call, false)),
        ["sessions.SaveResumeSessions"] = Write<IdsArguments, NoResult>((call, args) => PinAsync(args, call)),
        ["sessions.ReadResumeSessions"] = Read<NoArguments, IdList>(ReadResumeSessionsAsync),
        ["sessions.ReadSessionLifecycle"] = Read<OwnerArguments, LifecycleDto>(ReadSessionLifecycleAsync),
        ["sessions.read.forkSource"] = Read<ForkSourceReadArguments, ForkSourceRows>(ForkSourcesAsync),
        ["sessions.SaveSession"] = Write<SaveArguments<SessionRowDto>, StoredSessionDto>(SaveSessionAsync),
        ["sessions.SetSessionWorkspaceState"] = Write<WorkspaceStateArguments, StoredSessionDto>(SetSessionWorkspaceStateAsync),
        ["sessions.SetSessionLifecycle"] = Write<LifecycleDto, LifecycleDto>(SetSessionLifecycleAsync),
        ["sessions.ReorderProject"] = Write<ReorderArguments, ReorderResult>(ReorderProjectAsync),
        ["sessions.ReorderSession"] = Write<ReorderArguments, ReorderResult>(ReorderSessionAsync),
        ["sessions.ListActiveSessions"] = Read<NoArguments, SessionList>(ListActiveSessionsAsync),
        ["sessions.ReadPeers"] = Read<ReadPeersArguments, PeerList>(ReadPeersAsync),
        ["sessions.ListWorkers"] = Read<ListWorkersArguments, SessionList>(ListWorkersAsync),
        ["sessions.ReadOpenHumanQuestions"] = Read<PluginArguments, HumanQuestionList>(ReadOpenHumanQuestionsAsync),
        ["sessions.TouchHumanQuestionSessions"] = Write<PluginArguments, IdList>(TouchHumanQuestionSessionsAsync),
        ["sessions.ReadSessionAttention"] = Read<AttentionArguments, AttentionList>(ReadSessionAttentionAsync),
        ["sessions.ReadSessionAttentionOfSession"] = Read<AttentionArguments, AttentionList>(ReadSessionAttentionAsync),
        ["sessions.ReadConversationMessage"] = Read<IdArguments, MessageResult>(ReadConversationMessageAsync),
        ["sessions.ReadConversationQuestionDeadline"] = Read<NoArguments, DeadlineResult>(ReadConversationQuestionDeadlineAsync),
        ["sessions.ReadConversationQuestions"] = Read<OwnerArguments, MessageList>(ReadConversationQuestionsAsync),
        ["sessions.ReadConversationContext"] = Read<OwnerArguments, ConversationContextRows>(ReadConversationContextAsync),
        ["sessions.ReadToolResults"] = Read<ToolResultsArguments, ToolResultRows>(ReadToolResultsAsync),
        ["sessions.ReadToolResultIds"] = Read<OwnerArguments, ToolResultIdList>(ReadToolResultIdsAsync),
        ["sessions.ReadToolResult"] = Read<ToolResultArguments, ToolResultRows>(ReadToolResultAsync),
        ["sessions.RecordToolProjection"] = Write<RecordProjectionArguments, ToolProjectionRowDto>(RecordToolProjectionAsync),
        ["sessions.ReadToolProjections"] = Read<IdArguments, ProjectionList>(ReadToolProjectionsAsync),
        ["sessions.ReadToolProjectionsOfResults"] = Read<IdsArguments, ProjectionList>(ReadToolProjectionsOfResultsAsync),
        ["sessions.SavePromptOriginals"] = Write<SaveOriginalsArguments, NoResult>(SavePromptOriginalsAsync),
        ["sessions.ReadPromptOriginalUnits"] = Read<OwnerIdsArguments, IdList>(ReadPromptOriginalUnitsAsync),
        ["sessions.ReadPromptOriginals"] = Read<OwnerIdsArguments, OriginalList>(ReadPromptOriginalsAsync),
        ["sessions.ReadContextMediaSources"] = Read<IdsArguments, IdList>(ReadContextMediaSourcesAsync),
        ["sessions.ReadContextMedia"] = Read<IdsArguments, MediaList>(ReadContextMediaAsync),
        ["sessions.ListExecutionContextSnapshots"] = Read<OwnerArguments, ContextSnapshots>(ListExecutionContextSnapshotsAsync),
        ["sessions.ReadContextReplacements"] = Read<ReplacementsArguments, ReplacementList>(ReadContextReplacementsAsync),
        ["sessions.ReadUnresolvedContextReplacements"] = Read<NoArguments, UnresolvedReplacementList>(ReadUnresolvedContextReplacementsAsync),
        ["sessions.ReadAttachmentPreview"] = Read<PreviewArguments, PreviewResult>(ReadAttachmentPreviewAsync),
        ["sessions.ReadWaitingPrompts"] = Read<OwnerArguments, WaitingPromptList>(ReadWaitingPromptsAsync),
        ["sessions.ReadInput"] = Read<IdArguments, InputResult>(ReadInputAsync),
        };
        // The decided-change writes of TranscriptStore.RoutingTable.cs: one handler, WriteAsync, for every name.
        foreach (string method in WriteMethods)
            entries["sessions." + method] = Write<SessionWriteArguments, SessionWriteResult>(WriteAsync);
        return entries;
    }

    /// <summary>The names that TranscriptStore.RoutingTable.cs routes to the one decided-change write handler.</summary>
    private static string[] WriteMethods => [
            "PrepareSessionResumption", "Fork", "ForkNative", "BindForkCheckpoint", "PrepareContextReplacement", "AcceptContextReplacement",
            "RejectContextReplacement", "TryClaim", "ResolveClaims", "ReconcileInput", "ClearPending", "RemovePending",
            "UpdatePending",
            "CompleteRun", "RecoverQueues", "EnqueueWorkStopInputs", "AcceptConversationMessage", "CancelConversationQuestion",
            "ExpireConversationQuestions", "AskHuman", "CloseHumanQuestion", "ClaimToolReturns", "SettleToolReturns", "RecordWorkerActiveTime", "ArchiveWorker",
            "ContinueWorker", "SettleWorkerRun", "CompleteWorker", "BeginWorkerWorkspace", "FinishWorkerWorkspace",
            "RecordWorkerWorkspaceCleanup", "BeginUsage", "DispatchUsage",
            "RecordUsage", "SettleUsage"
    ];

    /// <summary>
    /// Runs one typed operation: inside the connection's held transaction when the request names
    /// one, else in a transaction of its own (a read-only snapshot for reads) that commits when the
    /// operation succeeds. A SessionFailure answers with its wire error.
    /// </summary>
    private static Handler Op<TArgs, TResult>(ServiceRequestClass kind, Func<Call, TArgs, Task<TResult>> run) =>
        async (store, operation, connection, body, token) =>
        {
            SessionRequest<TArgs> request = SessionWire.Read<SessionRequest<TArgs>>(body);
            try
            {
                if (request.TxId is { } id)
                {
                    if (!store.held.TryGetValue(id, out HeldTransaction? transaction) || transaction.ConnectionId != connection)
                        return Reply<TResult>(default, new SessionError(SessionErrorKind.NotFound, UnknownTransaction));
                    await transaction.Gate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        var call = new Call(transaction.Data, request.AccountKey, store, connection, token) { Writing = kind != ServiceRequestClass.Read };
                        TResult value = await run(call, request.Arguments).ConfigureAwait(false);
                        await call.SaveAsync().ConfigureAwait(false);
                        transaction.IndexChanged |= call.IndexChanged;
                        return Reply(value, null);
                    }
                    finally
                    {
                        transaction.Gate.Release();
                    }
                }
                await using MemoryDbContext data = store.contexts.CreateDbContext();
                if (kind == ServiceRequestClass.Read)
                {
                    await using IDbContextTransaction snapshot = await BeginReadAsync(data, token).ConfigureAwait(false);
                    return Reply(await run(new Call(data, request.AccountKey, store, connection, token), request.Arguments).ConfigureAwait(false), null);
                }
                await using WriteTransaction write = await BeginWriteAsync(data, token).ConfigureAwait(false);
                var writer = new Call(data, request.AccountKey, store, connection, token) { Writing = true };
                TResult result = await run(writer, request.Arguments).ConfigureAwait(false);
                await writer.SaveAsync().ConfigureAwait(false);
                await write.Transaction.CommitAsync(token).ConfigureAwait(false);
                if (writer.IndexChanged)
                    store.Indexed?.Invoke();
                return Reply(result, null);
            }
            catch (SessionFailure failure)
            {
                return Reply<TResult>(default, failure.Error);
            }
            catch (DbUpdateConcurrencyException error)
            {
                return Reply<TResult>(default, new SessionError(SessionErrorKind.Concurrency, error.Message));
            }
        };
    /// <summary>The rows of one exported type that belong to the calling account, in key order.</summary>
    private static IQueryable<object> AccountRows(Call call, Type type) =>
        (IQueryable<object>)OrderByKeyMethod.MakeGenericMethod(type).Invoke(null, [call])!;

    private static IQueryable<T> OrderByKey<T>(Call call) where T : class
    {
        IQueryable<T> rows = call.Set<T>().AsNoTracking();
        string account = call.Account;
        IQueryable<SessionRow> sessions = call.Sessions;
        if (typeof(T).GetProperty("AccountKey") is not null)
            rows = rows.Where(row => EF.Property<string>(row, "AccountKey") == account);
        else if (typeof(T).GetProperty("SessionId")?.PropertyType == typeof(Guid))
            rows = rows.Where(row => sessions.Any(session => session.Id == EF.Property<Guid>(row, "SessionId")));
        IOrderedQueryable<T>? ordered = null;
        foreach (string key in call.Data.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties.Select(property => property.Name))
            ordered = ordered is null
                ? rows.OrderBy(row => EF.Property<object>(row, key))
                : ordered.ThenBy(row => EF.Property<object>(row, key));
        return ordered ?? rows;
    }

    private static DbCommand Command(Call call, string text)
    {
        var command = Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions
        .GetDbConnection(call.Data.Database).CreateCommand();
        command.CommandText = text;

        // The command joins the context's open transaction, if there is one, so it reads that
        // transaction's uncommitted rows.
        command.Transaction = call.Data.Database.CurrentTransaction?.GetDbTransaction();

        return command;
    }

    private static void Parameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    // The constants of TranscriptStore.cs and the context-state reads of TranscriptStore.ExecutionContexts.cs,
    // moved here from those pieces of another version (reads of a delta go through ChainAsync).
    private const int MaxDepth = 256;
    private const int ReplacementPrepared = 0;


    /// <summary>
    /// Expands the given delta ids to all their ancestors. UNION rather than UNION ALL keeps shared
    /// ancestors from repeating. Ordering by Depth descending puts children before their parents,
    /// which lets a release pass drop the deepest deltas first.
    /// </summary>
    private const string AncestorsQuery = """
WITH RECURSIVE candidates(Id) AS (
    SELECT unnest(@ids)
    UNION
    SELECT d.ParentDeltaId FROM context_deltas d JOIN candidates c ON d.Id = c.Id WHERE d.ParentDeltaId IS NOT NULL)
SELECT d.Id FROM context_deltas d JOIN candidates c ON d.Id = c.Id ORDER BY d.Depth DESC;
""";

    /// <summary>
    /// A delta's entries and its row are removed only while nothing refers to it: no checkpoint,
    /// native checkpoint, fork boundary or child delta. The entries are deleted before the delta
    /// row, and both deletes use the same guard, so a delta that is still referenced keeps all of
    /// its entries.
    /// </summary>
    private const string ReleaseStatement = """
DELETE FROM context_delta_entries WHERE DeltaId = @id AND NOT EXISTS (SELECT 1 FROM context_checkpoints WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM fork_boundaries WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM context_deltas WHERE ParentDeltaId = @id);
DELETE FROM context_deltas WHERE Id = @id AND NOT EXISTS (SELECT 1 FROM context_checkpoints WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM fork_boundaries WHERE ContextDeltaId = @id)
    AND NOT EXISTS (SELECT 1 FROM context_deltas WHERE ParentDeltaId = @id);
""";

    private const int StoredConfigurationVersion = 2;



    internal const int DeleteBatchNodes = 50;

    private const string UnreachedQuery = """
WITH RECURSIVE doomed(Id, ParentId) AS (
    SELECT n.Id, n.ParentId FROM history_nodes n WHERE n.Id = @head
        AND NOT EXISTS (SELECT 1 FROM sessions o WHERE o.HeadNodeId = n.Id
            AND o.Id <> ALL(@owners))
        AND NOT EXISTS (SELECT 1 FROM context_checkpoints k WHERE k.HeadNodeId = n.Id)
        AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints k WHERE k.HeadNodeId = n.Id)
        AND NOT EXISTS (SELECT 1 FROM fork_boundaries b WHERE b.HeadNodeId = n.Id)
        AND NOT EXISTS (SELECT 1 FROM history_nodes c WHERE c.ParentId = n.Id)
    UNION ALL
    SELECT p.Id, p.ParentId FROM history_nodes p JOIN doomed d ON p.Id = d.ParentId
    WHERE NOT EXISTS (SELECT 1 FROM sessions o WHERE o.HeadNodeId = p.Id
            AND o.Id <> ALL(@owners))
        AND NOT EXISTS (SELECT 1 FROM context_checkpoints k WHERE k.HeadNodeId = p.Id)
        AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints k WHERE k.HeadNodeId = p.Id)
        AND NOT EXISTS (SELECT 1 FROM fork_boundaries b WHERE b.HeadNodeId = p.Id
            AND NOT EXISTS (SELECT 1 FROM history_nodes u WHERE u.BoundaryId = b.Id AND u.Id = d.Id))
        AND NOT EXISTS (SELECT 1 FROM history_nodes c WHERE c.ParentId = p.Id AND c.Id <> d.Id))
SELECT d.Id FROM doomed d LIMIT @limit;
""";

    // Position 1 is the root; anchors step when a walk can afford it.
    private const int AnchorInterval = 256;

    private const int QuestionKind = 1;
    private const int QuestionOpen = 0;

    // Start at the node, answered only while the position has not passed it.
    private const string WalkQuery = """
WITH RECURSIVE walk(Id, ParentId, Steps) AS (
    SELECT Id, ParentId, 1 FROM history_nodes WHERE Id = {0} AND Position >= {2}
    UNION ALL
    SELECT n.Id, n.ParentId, w.Steps + 1 FROM history_nodes n JOIN walk w ON n.Id = w.ParentId
    WHERE w.Steps < {1} AND n.Position >= {2})
SELECT n.* FROM walk w JOIN history_nodes n ON n.Id = w.Id ORDER BY n.Position
""";

    /// <summary>
    /// Jumps by Anchor whenever the anchor's bucket start, ((Position - 1) / 256) * 256, is still
    /// at or above the target; otherwise it takes a single parent step. Example: from Position 600
    /// with target 300, the bucket start is 512, so the walk jumps to the anchor. Only the row
    /// whose Position exactly matches the target is returned, so an empty result means the target
    /// is not on this path. The 256 here must stay equal to AnchorInterval.
    /// </summary>
    private const string SeekQuery = """
WITH RECURSIVE seek(Id, ParentId, Anchor, Position) AS (
    SELECT Id, ParentId, Anchor, Position FROM history_nodes WHERE Id = {0}
    UNION ALL
    SELECT n.Id, n.ParentId, n.Anchor, n.Position FROM history_nodes n JOIN seek s
      ON n.Id = CASE WHEN ((s.Position - 1) / 256) * 256 >= {1} THEN s.Anchor ELSE s.ParentId END
    WHERE s.Position > {1})
SELECT n.* FROM seek s JOIN history_nodes n ON n.Id = s.Id WHERE s.Position = {1}
""";

    /// <summary>
    /// Follows Anchor links only. This visits roughly one node per AnchorInterval between the start
    /// node and the root.
    /// </summary>
    private const string AnchorChainQuery = """
WITH RECURSIVE chain(Id, Anchor) AS (
    SELECT Id, Anchor FROM history_nodes WHERE Id = {0}
    UNION ALL
    SELECT n.Id, n.Anchor FROM history_nodes n JOIN chain c ON n.Id = c.Anchor)
SELECT n.* FROM chain c JOIN history_nodes n ON n.Id = c.Id
""";

    /// <summary>
    /// Gathers preview files reachable from the session's visible history at or after Position {1},
    /// plus those linked from this worker's background turns. In the first branch, a preview is
    /// returned only if it has a source or a snapshot path. UNION removes duplicates when both
    /// branches find the same preview.
    /// </summary>
    private const string GrantQuery = """
WITH RECURSIVE path(Id, ParentId) AS (
    SELECT n.Id, n.ParentId FROM history_nodes n
    JOIN sessions o ON o.HeadNodeId = n.Id AND o.Id = {0}
    WHERE n.Position >= {1}
    UNION ALL
    SELECT n.Id, n.ParentId FROM history_nodes n JOIN path p ON n.Id = p.ParentId
    WHERE n.Position >= {1})
SELECT r.Id AS "Id", r.SourcePath AS "SourcePath", r.SnapshotPath AS "SnapshotPath" FROM path
    JOIN history_preview_links l ON l.NodeId = path.Id
    JOIN preview_records r ON r.Id = l.PreviewId
    WHERE r.SourcePath IS NOT NULL OR r.SnapshotPath IS NOT NULL
UNION
SELECT r.Id AS "Id", r.SourcePath AS "SourcePath", r.SnapshotPath AS "SnapshotPath" FROM worker_turn_preview_links w
    JOIN background_worker_turns t ON t.ResponseId = w.ResponseId AND t.WorkerId = {0}
    JOIN preview_records r ON r.Id = w.PreviewId
""";

    private const int FilterBatch = 256;
    private const int HumanOpen = 0;
    private const int PromptPending = 0;
    private const int UserOrigin = 0;

    internal const int SessionKind = 0;
    internal const int WorkerKind = 1;
    internal const int ProjectKind = 2;

    internal const int Stopped = 0;
    internal const int Starting = 1;
    internal const int Ready = 2;
    internal const int Working = 3;

    private const int CoverageComplete = 0;
    private const int CoverageUnavailable = 2;



    /// <summary>
    /// Starts from every delta referenced by the account's checkpoints and fork boundaries, then
    /// adds all of their ancestors. A delta counts as part of the account even when only a
    /// descendant of it is referenced directly.
    /// </summary>
    private const string AccountDeltasQuery = """
WITH RECURSIVE account(Id) AS (
    SELECT k.ContextDeltaId FROM context_checkpoints k JOIN execution_contexts c ON c.Id = k.ExecutionContextId
        JOIN sessions s ON s.Id = c.OwnerId WHERE s.AccountKey = {0}
    UNION
    SELECT k.ContextDeltaId FROM native_context_checkpoints k JOIN execution_contexts c ON c.Id = k.ExecutionContextId
        JOIN sessions s ON s.Id = c.OwnerId WHERE s.AccountKey = {0} AND k.ContextDeltaId IS NOT NULL
    UNION
    SELECT b.ContextDeltaId FROM fork_boundaries b JOIN history_nodes n ON n.BoundaryId = b.Id
        JOIN sessions s ON s.Id = n.OriginId WHERE s.AccountKey = {0}
    UNION
    SELECT d.ParentDeltaId FROM context_deltas d JOIN account a ON a.Id = d.Id WHERE d.ParentDeltaId IS NOT NULL)

""";
    private static async Task ReleaseDeltasAsync(Call call, IReadOnlyCollection<Guid> candidates)
    {
        // Nothing to release; returns before opening a connection or issuing any command.
        if (candidates.Count == 0)
            return;

        // Opened explicitly so the raw commands below share the connection, and with it the
        // transaction, that the context already holds.
        await call.Data.Database.OpenConnectionAsync(call.Token).ConfigureAwait(false);
        List<Guid> ordered = new();

        await using (DbCommand command = Command(call, AncestorsQuery))
        {
            // Duplicates are removed before the query so the same delta is not released twice in
            // one pass.
            Parameter(command, "ids", candidates.Distinct().ToArray());
            await using DbDataReader reader = await command.ExecuteReaderAsync(call.Token).ConfigureAwait(false);

            while (await reader.ReadAsync(call.Token).ConfigureAwait(false))
                ordered.Add(reader.GetGuid(0));
        }

        // Releases run one by one in the order the ancestors query returned them, so that order
        // decides which delta is released first.
        foreach (Guid id in ordered)
        {
            await using DbCommand command = Command(call, ReleaseStatement);
            Parameter(command, "id", id);
            await command.ExecuteNonQueryAsync(call.Token).ConfigureAwait(false);
        }
    }

    private static Task<ContextCheckpointRow?> LatestCheckpointAsync(Call call, Guid contextId) => call.Set<ContextCheckpointRow>().AsNoTracking()
        .Where(row => row.ExecutionContextId == contextId).OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(call.Token);

    private static Task<NativeContextCheckpointRow?> LatestNativeCheckpointAsync(Call call, Guid contextId) => call.Set<NativeContextCheckpointRow>().AsNoTracking()
        .Where(row => row.ExecutionContextId == contextId).OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(call.Token);

    private static async Task<ContextStateDto> StateAsync(Call call, ExecutionContextRow context, params Guid[] written)
    {
        ContextCheckpointRow? checkpoint = await LatestCheckpointAsync(call, context.Id).ConfigureAwait(false);
        NativeContextCheckpointRow? native = await LatestNativeCheckpointAsync(call, context.Id).ConfigureAwait(false);

        // A checkpoint written by this same call is not read back as a delta; its context comes
        // back null while the checkpoint row itself is still returned.
        ContextChainDto? checkpointContext = checkpoint is null || written.Contains(checkpoint.Id) ?
            null : await ChainAsync(checkpoint.ContextDeltaId, call).ConfigureAwait(false);

        // The live chain is read only when the native checkpoint has a delta and was not written
        // by this call; otherwise it stays null.
        ContextChainDto? live = native?.ContextDeltaId is { } id && !written.Contains(native.Id) ?
            await ChainAsync(id, call).ConfigureAwait(false) : null;

        return new(RowMap.Dto<ExecutionContextRowDto>(context),
            checkpoint is null ? null : RowMap.Dto<ContextCheckpointRowDto>(checkpoint), checkpointContext,
            native is null ? null : RowMap.Dto<NativeContextCheckpointRowDto>(native), live);
    }

    private static async Task<CheckpointResult> ReadCheckpointAsync(Call call, IdArguments args)
    {
        ContextCheckpointRow? row = await LatestCheckpointAsync(call, args.Id).ConfigureAwait(false);

        return await CheckpointAsync(call, row).ConfigureAwait(false);
    }


    private static async Task<CheckpointResult> CheckpointAsync(Call call, ContextCheckpointRow? row)
    {
        if (row is null)
            return new(null, null);

        ContextCheckpointRowDto dto = RowMap.Dto<ContextCheckpointRowDto>(row);

        ContextChainDto delta = await ChainAsync(row.ContextDeltaId, call).ConfigureAwait(false);

        return new(dto, delta);
    }

    private static async Task<NativeCheckpointResult> ReadNativeCheckpointAsync(Call call, NativeCheckpointArguments args)
    {
        NativeContextCheckpointRow? row = await LatestNativeCheckpointAsync(call, args.ContextId).ConfigureAwait(false);
        if (row is null)
            return new(null, null);

        NativeContextCheckpointRowDto dto = RowMap.Dto<NativeContextCheckpointRowDto>(row);
        ContextChainDto? delta = row.ContextDeltaId is null ? null : await ChainAsync(row.ContextDeltaId.Value, call).ConfigureAwait(false);

        return new(dto, delta);
    }

    // Moved here from TranscriptStore.SessionsAndProjects.cs, TranscriptStore.ToolRecords.cs and TranscriptStore.TurnAppending.cs (pieces of another version), and the
    // account's execution contexts and stored sessions that the pieces in the build read.

    private static ReorderResult Reorder<TRow>(
        List<TRow> active,
        TRow? source,
        int position,
        Func<TRow, long> read,
        Action<TRow, long> write) where TRow : class
    {
        if (source == null) return new ReorderResult(false, 0);
        var ordered = active.ToList();
        ordered.Remove(source);
        int index = Math.Clamp(position, 0, ordered.Count);
        ordered.Insert(index, source);
        Renumber(ordered, 0, read, write);
        return new ReorderResult(true, index);
    }

    private static async Task<long> TopPositionAsync<TRow>(
        IQueryable<TRow> scope,
        Guid excluded,
        CancellationToken token) where TRow : class
    {
        return (await scope.Where(row => EF.Property<Guid>(row, "Id") != excluded && EF.Property<bool>(row, "Archived") == false)
            .MaxAsync(row => (long?)EF.Property<long>(row, "Position"), token).ConfigureAwait(false) ?? -1) + 1;
    }

    private static void Renumber<TRow>(IReadOnlyList<TRow> ordered, long first, Func<TRow, long> read, Action<TRow, long> write)
    {
        for (int index = 0; index < ordered.Count; index++) if (read(ordered[index]) != first + index) write(ordered[index], first + index);
    }

    /// <summary>
    /// Gives the summary for a session with no usage row. Sessions with unmeasured history report
    /// Unavailable coverage instead of zero counts, so zero is never shown as a measured total.
    /// </summary>
    internal static UsageSummaryRow ZeroSummary(SessionRow session) => session.HasUnmeasuredUsageHistory ? new() { OwnerId = session.Id, Coverage = CoverageUnavailable, HasUnmeasuredHistory = true } : new() { OwnerId = session.Id, InputTokens = 0, OutputTokens = 0, TotalTokens = 0, KnownInputTokens = 0, KnownOutputTokens = 0, KnownTotalTokens = 0, Coverage = CoverageComplete };

    private static async global::System.Threading.Tasks.Task AppendNodeAsync(Call call, SessionRow principal, HistoryNodeRow node)
    {
        if (principal.HeadNodeId is Guid headId)
        {
            // SingleAsync throws if the head row is missing, so a dangling head id fails the
            // append.
            var parent = await call.Set<HistoryNodeRow>().AsNoTracking()
                .Where(row => row.Id == headId)
                .Select(row => new { row.Id, row.Position, row.Anchor })
                .SingleAsync(call.Token).ConfigureAwait(false);
            node.ParentId = parent.Id;
            // checked makes an overflowing position throw instead of wrapping to a negative value.
            node.Position = checked(parent.Position + 1);
            // Every node whose parent sits at a multiple of 256 anchors to that parent; others
            // inherit the parent's anchor. Example: parent at position 512 gives anchor = parent
            // id, parent at 513 passes its own anchor on.
            node.Anchor = parent.Position % AnchorInterval == 0 ? parent.Id : parent.Anchor;
        }
        else { node.ParentId = null; node.Position = 0; node.Anchor = null; }
        node.OriginKind = principal.Kind; node.OriginId = principal.Id;
        call.Set<HistoryNodeRow>().Add(node);
        // The head moves to the new node, so the next append attaches after it.
        principal.HeadNodeId = node.Id;
        call.IndexChanged = true;
    }

    /// <summary>The execution contexts of the calling account's sessions.</summary>
    private static IQueryable<ExecutionContextRow> Contexts(Call call) =>
        call.Set<ExecutionContextRow>().Where(context => call.Sessions.Any(session => session.Id == context.OwnerId));

    /// <summary>Each session with its background turns, in turn order.</summary>
    private static async Task<StoredSessionDto[]> StoredAsync(Call call, IReadOnlyList<SessionRow> rows)
    {
        Guid[] ids = [.. rows.Select(row => row.Id)];
        ILookup<Guid, WorkerTurnRow> turns = (await call.Set<WorkerTurnRow>().AsNoTracking().Where(turn => ids.Contains(turn.WorkerId))
            .OrderBy(turn => turn.Number).ToListAsync(call.Token).ConfigureAwait(false)).ToLookup(turn => turn.WorkerId);
        return [.. rows.Select(row => new StoredSessionDto(RowMap.Dto<SessionRowDto>(row), RowMap.Dtos<WorkerTurnRowDto>(turns[row.Id])))];
    }
}
