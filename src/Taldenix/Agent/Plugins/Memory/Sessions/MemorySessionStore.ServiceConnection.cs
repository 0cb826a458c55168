/*
 * Keeps account sessions in a store on a host-supplied Search service and controls when calls may
 * reach it. EnterAsync and Exit count running operations under the pause lock. ReleaseAsync closes
 * the resumed gate, waits for the count to drain, then drops the client, while ReopenAsync and
 * InitializeAsync open the gate again and reconnect. Ordinary calls go through CallAsync, and
 * multi-step writes go through TransactAsync, which brackets a body with begin, commit or
 * rollback. Export reads the service's paged export twice to stream rows by type, import replays a
 * handoff through ImportRows, and fork binding runs its checks inside one transaction.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

/// <summary>
/// Durable account sessions stored by the host-supplied Search connection.
/// </summary>
public sealed partial class MemorySessionStore : ISessionStore, IUsageStore,
    ICoreDataStoreOpening,
    ISessionHistoryClearing,
    IDataStoreHolder
{
    /// <summary>
    /// Builds one link row per preview, in input order, each tying the given history node to that
    /// preview's id and position; an empty sequence gives an empty array.
    /// </summary>
    private static HistoryPreviewLinkRowDto[] HistoryLinks(
        Guid node, IEnumerable<PreparedAttachmentPreview> previews) =>
        previews.Select(preview => Dto<HistoryPreviewLinkRowDto>(new HistoryPreviewLinkRow
        {
            NodeId = node,
            Position = preview.Position,
            PreviewId = preview.Preview.Id,
        })).ToArray();

    /// <summary>
    /// InitializeAsync, CallAsync and TransactAsync set this to true before they reach
    /// EnsureOpenAsync. Being AsyncLocal, only that async flow and the calls it awaits see the
    /// value.
    /// </summary>
    private readonly AsyncLocal<bool> inOperation = new();
    /// <summary>
    /// Guards resumed, drained and the reading of operations, so that closing the gate, counting
    /// entries and completing the drain are seen in one consistent order.
    /// </summary>
    private readonly Lock pause = new();
    /// <summary>
    /// Single-entry gate that keeps ReleaseAsync's client teardown, ReopenAsync's gate opening and
    /// DisposeAsync from overlapping.
    /// </summary>
    private readonly SemaphoreSlim initialization = new(1, 1);
    private readonly object openingStateGate = new();
    /// <summary>
    /// Completes once a release has been asked for and no operation is running. Exit completes it
    /// while holding the pause lock, so continuations run asynchronously and the waiting release
    /// never resumes inside that lock.
    /// </summary>
    private TaskCompletionSource drained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Connection-based constructor. invoke and account are not set here, so AccountKey throws
    /// InvalidOperationException until account is assigned.
    /// </summary>
    public MemorySessionStore(
        Func<CancellationToken, Task<SearchClient>> connect,
        Func<CancellationToken, Task> stopService,
        Func<CancellationToken, Task<BrokerAccountView>> currentAccount,
        IInferencePayloadCodec codec, TimeProvider timeProvider,
        Func<CancellationToken, ValueTask<string>> attachmentsFolder)
    {
        ArgumentNullException.ThrowIfNull(connect);
        ArgumentNullException.ThrowIfNull(stopService);
        ArgumentNullException.ThrowIfNull(currentAccount);
        ArgumentNullException.ThrowIfNull(attachmentsFolder);
        ArgumentNullException.ThrowIfNull(codec);
        ArgumentNullException.ThrowIfNull(timeProvider);
        this.connect = connect;
        this.stopService = stopService;
        this.currentAccount = currentAccount;
        this.attachmentsFolder = attachmentsFolder;
        this.codec = codec;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Builds a store on a ready invoker and account scope. connect and stopService stay null, so
    /// ReleaseAsync keeps this invoker and stops no service.
    /// </summary>
    internal MemorySessionStore(
        SessionInvoker invoke, Guid applicationSourceId,
        SessionAccountScope account,
        Func<CancellationToken, Task<BrokerAccountView>> currentAccount,
        TimeProvider timeProvider, IInferencePayloadCodec codec,
        Func<CancellationToken, ValueTask<string>>? attachmentsFolder = null)
    {
        this.invoke = invoke;
        this.applicationSourceId = applicationSourceId;
        this.account = account;
        this.currentAccount = currentAccount;
        // Without a supplied folder, every call returns the default snapshot directory and ignores
        // the token.
        this.attachmentsFolder = attachmentsFolder ??
            (static _ => ValueTask.FromResult(
                UserAttachmentSnapshots.DefaultDirectory));
        this.codec = codec;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Any path that needs the account key, such as DataStoreState, throws until an account scope
    /// is present.
    /// </summary>
    private string AccountKey =>
        account?.Key ?? throw new InvalidOperationException(
            "The session store is not initialized.");

    /// <remarks>
    /// Opens the account's store on the Search service (EnsureOpenAsync) as an operation of its own,
    /// so its "sessions.open" does not wait at EnterAsync; then releases the callers parked on the
    /// resume gate, which a new store holds closed until it is open.
    /// </remarks>
    /// <param name="cancellationToken">Observed while waiting for initialization and while the Search connection opens.</param>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        this.inOperation.Value = true;
        await EnsureOpenAsync(cancellationToken).ConfigureAwait(false);
        // The gate is taken and cleared under the lock but completed outside it. When no gate is
        // set, waiter is null and nothing is released.
        TaskCompletionSource? waiter;
        using (this.pause.EnterScope())
        {
            waiter = this.resumed;
            this.resumed = null!;
        }
        waiter?.TrySetResult();
    }

    /// <summary>
    /// Every call opens the store once and then checks that the scoped account is still the
    /// signed-in account, so a store never serves data for a different sign-in.
    /// </summary>
    private Task RequireAccountAsync(CancellationToken token) => EnsureOpenAsync(token);

    /// <summary>
    /// Waits at the resumed gate, holds the counted operation for the whole call, opens the store,
    /// then sends without a transaction id.
    /// </summary>
    private async Task<TResult> CallAsync<TArgs, TResult>(
        string operation, TArgs arguments, CancellationToken token)
    {
        using var _ = await this.EnterAsync(token).ConfigureAwait(false);
        this.inOperation.Value = true;
        await this.RequireAccountAsync(token).ConfigureAwait(false);
        return await this.SendAsync<TArgs, TResult>(operation, arguments, null, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to the overload that carries a transaction id. It does not pass EnterAsync's gate
    /// and is not counted as an operation.
    /// </summary>
    internal Task<TResult> SendAsync<TArgs, TResult>(
        string operation, TArgs arguments, Guid? txId, CancellationToken token) =>
        this.CallAsync<TArgs, TResult>(operation, arguments, txId, token);

    /// <summary>
    /// Runs body against one service transaction inside a single counted operation. The body sends
    /// its calls through tx with the id from "sessions.tx.begin".
    /// </summary>
    private async Task<T> TransactAsync<T>(
        Func<SessionTransaction, CancellationToken, Task<T>> body, CancellationToken token)
    {
        using var _ = await this.EnterAsync(token).ConfigureAwait(false);
        this.inOperation.Value = true;
        await this.RequireAccountAsync(token).ConfigureAwait(false);
        var begun = await this.SendAsync<NoArguments, TransactionResult>(
            "sessions.tx.begin", new NoArguments(), null, token).ConfigureAwait(false);
        var tx = new SessionTransaction(this, begun.TxId);
        // Until the commit returns, leaving rolls the transaction back, so an exception in the body
        // or in commit never leaves it open.
        var committed = false;
        try
        {
            var result = await body(tx, token).ConfigureAwait(false);
            await this.SendAsync<TransactionArguments, NoResult>(
                "sessions.tx.commit", new(begun.TxId), null, token).ConfigureAwait(false);
            committed = true;
            return result;
        }
        finally
        {
            // Rollback also runs when the body or commit is cancelled, because RollbackAsync
            // ignores the caller's token.
            if (!committed) await this.RollbackAsync(begun.TxId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends with CancellationToken.None so a cancelled caller still ends the transaction. Any
    /// exception outside the filtered kinds escapes and, because this runs from TransactAsync's
    /// finally, replaces the body's exception.
    /// </summary>
    private async Task RollbackAsync(Guid txId)
    {
        try { await this.SendAsync<TransactionArguments, NoResult>(
                    "sessions.tx.rollback", new(txId), null, CancellationToken.None)
                .ConfigureAwait(false); }
        catch (Exception error) when (
            error is IOException or OperationCanceledException or InvalidOperationException or KeyNotFoundException)
        {
            // A transaction the service no longer holds needs no rollback.
        }
    }


    /// <remarks>Stops local use before host Search lifecycle.</remarks>
    /// <param name="cancellationToken">Observed while waiting for in-flight work or stopping the service.</param>
    public async ValueTask ReleaseAsync(CancellationToken cancellationToken)
    {
        Task drainedTask;
        // Under the pause lock, a non-null resumed gate makes EnterAsync park new callers, and a
        // fresh drained source is armed unless an earlier release still waits on the current one;
        // if no operation is running it completes at once, otherwise the last Exit completes it.
        using (this.pause.EnterScope())
        {
            // ??= keeps an existing gate, so repeated releases before a reopen share one gate and
            // one set of parked callers.
            this.resumed ??= new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (this.drained.Task.IsCompleted)
                this.drained = new(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            if (this.operations == 0) this.drained.TrySetResult();
            drainedTask = this.drained.Task;
        }
        // If this wait is cancelled, the gate stays closed and new callers stay parked until
        // ReopenAsync or InitializeAsync clears it.
        await drainedTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        await this.initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (this.client is not null)
                await this.client.DisposeAsync().ConfigureAwait(false);
            this.client = null;
            // Only a connection-based store drops its invoker. A store built on a given invoker
            // keeps it for later calls.
            if (this.connect is not null) this.invoke = null;
        }
        finally { this.initialization.Release(); }
        // The service stops only after the semaphore is released, so a slow stop does not block
        // ReopenAsync or DisposeAsync from taking it.
        if (this.stopService is not null)
            await this.stopService(cancellationToken).ConfigureAwait(false);
    }

    public async Task RestartServiceAsync(CancellationToken cancellationToken = default)
    {
        // A closed gate means a release is already under way or has not yet been reopened, so no
        // second restart starts.
        using (this.pause.EnterScope())
            if (this.resumed is not null) return;
        // Any failure here, including cancellation, is only logged, and the reopen below still
        // runs.
        try { await this.ReleaseAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception error)
        {
            Serilog.Log.ForContext<MemorySessionStore>().Warning(
                error, "The Search service did not stop for the Model files change; the store reopens");
        }
        await this.ReopenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <remarks>Resumes waiting callers and reopens the Search connection.</remarks>
    /// <param name="cancellationToken">Observed while reconnecting.</param>
    public async ValueTask ReopenAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource? callers;
        // The gate opens under the initialization semaphore so it cannot interleave with
        // ReleaseAsync's client teardown. Parked callers may then resume before InitializeAsync
        // finishes, but each of them opens the store through EnsureOpenAsync.
        await this.initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using (this.pause.EnterScope())
            {
                callers = this.resumed;
                this.resumed = null;
            }
            callers?.TrySetResult();
        }
        finally { this.initialization.Release(); }
        await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<Operation> EnterAsync(CancellationToken token)
    {
        // The loop repeats the check because another release can close the gate again between this
        // caller waking and retaking the lock.
        while (true)
        {
            Task release;
            using (this.pause.EnterScope())
            {
                if (this.resumed is null)
                {
                    // Counting under the lock keeps ReleaseAsync from seeing zero while this entry
                    // is being admitted.
                    Interlocked.Increment(ref this.operations);
                    return new Operation(this);
                }
                release = this.resumed.Task;
            }
            // A cancelled wait throws before anything is counted, so Exit must not run for it.
            await release.WaitAsync(token).ConfigureAwait(false);
        }
    }

    private void Exit()
    {
        using var _ = this.pause.EnterScope();
        // Reaching zero completes the drain only while a release is pending. For example, with two
        // operations running when a release closes the gate, the first Exit leaves 1 and the
        // second reaches 0 and completes drained.
        if (Interlocked.Decrement(ref this.operations) == 0 && this.resumed is not null)
            this.drained.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await this.initialization.WaitAsync().ConfigureAwait(false);
        try
        {
            // The flag makes a repeated dispose a no-op.
            if (this.disposed) return;
            this.disposed = true;
            try
            {
                // The finally below still drops the client and invoker when disposing the prepared
                // opening throws.
                if (this.preparedOpening is not null)
                    await this.preparedOpening.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // The client taken over from the prepared opening was disposed with it.
                if (this.client is not null && this.client != this.preparedOpening?.Client)
                    await this.client.DisposeAsync().ConfigureAwait(false);
                this.client = null;
                this.invoke = null;
            }
        }
        finally { this.initialization.Release(); }
    }

    /// <summary>
    /// Format and FormatVersion identify the store's data in DataStoreState. The version is written
    /// there as the invariant string "2".
    /// </summary>
    public string Format => "taldenix.sessions";

    public int FormatVersion => 2;

    /// <summary>
    /// Opens the store. When an opening was prepared, commits it, and if publishing the receipt
    /// returns true, restarts the service so it reopens. With prepareOpening set, any failure that
    /// is not already a CoreStoreOpeningException is replaced by the exception OpeningFailureAsync
    /// returns.
    /// </summary>
    public async ValueTask OpenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
            if (this.preparedOpening is null) return;
            var receipt = await this.preparedOpening.CommitAsync(cancellationToken).ConfigureAwait(false);
            if (this.PublishCommittedOpening(ReceiptFrom(receipt)))
                await this.RestartServiceAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (
            this.prepareOpening is not null &&
            error is not CoreStoreOpeningException)
        {
            throw await this.OpeningFailureAsync(error).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The location combines the store id in hyphenated "D" form with the account key, as
    /// "search:{id}/{key}", and it throws while no account is set.
    /// </summary>
    private CoreDataStoreState DataStoreState =>
        new($"search:{this.storeId:D}/{this.AccountKey}",
            this.FormatVersion.ToString(
                System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Opens an export on the service and writes it to destination in the session export format.
    /// The export is released in the finally with CancellationToken.None, whether the write
    /// succeeds, fails or is cancelled.
    /// </summary>
    public async ValueTask<CoreDataStoreState> ExportAsync(
        Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var export = await this.CallAsync<NoArguments, ExportResult>(
            "sessions.export", new NoArguments(), cancellationToken).ConfigureAwait(false);
        try
        {
            var pages = new List<(long Offset, Type Type)>();
            // The first pass walks the whole export once and records each page's offset and row
            // type (a page never mixes types); a page with no rows records nothing.
            for (long? at = 0; at is { } page;)
            {
                var read = await this.ReadExportPageAsync(
                    export.ExportId, page, cancellationToken).ConfigureAwait(false);
                if (read.Rows.Count > 0)
                    pages.Add((page, SessionRowWire.FromDto(read.Rows[0]).GetType()));
                at = read.NextOffset;
            }

            // Each call reads its pages again from the service instead of buffering them. For
            // example, with offsets 0, 100 and 200 holding types A, A and B, a request for A reads
            // 0 then 100, and a request for B reads 200.
            async IAsyncEnumerable<object> ReadRowsAsync(
                Type type, [EnumeratorCancellation] CancellationToken innerToken)
            {
                // A row type streams from the pages recorded for it, in export order; a type with
                // no rows has none and yields nothing.
                foreach (var (offset, _) in pages.Where(
                    value => value.Type == type))
                {
                    var read = await this.ReadExportPageAsync(
                        export.ExportId, offset,
                        innerToken).ConfigureAwait(false);
                    foreach (var row in read.Rows)
                        yield return SessionRowWire.FromDto(row);
                }
            }

            var state = this.DataStoreState;
            // The writer gets ReadRowsAsync as a delegate together with the current UTC time from
            // timeProvider, and each row-type request it makes starts fresh page reads.
            await SessionExportFormat.WriteAsync(
                destination, state, this.timeProvider.GetUtcNow(),
                ReadRowsAsync,
                this.codec, cancellationToken).ConfigureAwait(false);
            return state;
        }
        finally
        {
            await this.SendAsync<ExportReleaseArguments, NoResult>(
                    "sessions.export.release", new(export.ExportId), null,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    private Task<ExportPage> ReadExportPageAsync(
        Guid exportId, long offset, CancellationToken token) =>
        this.SendAsync<ExportReadArguments, ExportPage>(
            "sessions.export.read", new(exportId, offset), null, token);

    /// <summary>
    /// Replays the rows of a handed-off export into this store.
    /// </summary>
    public async ValueTask<CoreDataImportResult> ImportAsync(
        CoreDataHandoff handoff, CancellationToken cancellationToken = default)
    {
        // Failures are wrapped in the same way as in OpenAsync.
        try { return await this.ImportPreparedAsync(handoff, cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (
            this.prepareOpening is not null &&
            error is not CoreStoreOpeningException)
        {
            throw await this.OpeningFailureAsync(error).ConfigureAwait(false);
        }
    }

    private async ValueTask<CoreDataImportResult> ImportPreparedAsync(
        CoreDataHandoff handoff, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var destination = this.DataStoreState;
        // A returning handoff must come back to this exact location. Any other location throws.
        if (handoff.Returning && handoff.Source.Location != destination.Location)
            throw new InvalidOperationException("The original session service store is unavailable.");
        // An operation id that is already committed or prepared here counts as imported, and
        // nothing is read again.
        if (this.OpeningReceipt?.OperationId == handoff.OperationId ||
            this.preparedOpening?.Receipt?.OperationId == handoff.OperationId)
            return CoreDataImportResult.Imported;
        // A source equal to this store's own state needs no copy.
        if (handoff.Source == destination) return CoreDataImportResult.Kept;
        var operation = handoff.OperationId;
        // The attachments folder is passed to "sessions.import.begin" as the operation's temporary
        // location.
        var temporary = await this.attachmentsFolder(cancellationToken).ConfigureAwait(false);
        await this.CallAsync<ImportBeginArguments, NoResult>(
            "sessions.import.begin", new(operation, temporary), cancellationToken).ConfigureAwait(false);
        var rows = new ImportRows(this, operation);
        await using var export = await handoff.OpenExportAsync(cancellationToken).ConfigureAwait(false);
        await SessionExportFormat.ReadAsync(export,
            (row, token) => new ValueTask(rows.AddAsync(row, token)),
            true, cancellationToken).ConfigureAwait(false);
        // FinishAsync runs only after the reader has passed every row to rows.AddAsync.
        await rows.FinishAsync(cancellationToken).ConfigureAwait(false);
        return CoreDataImportResult.Imported;
    }

    /// <summary>
    /// Binds a fork boundary at the point just before a user turn, all in one transaction. The
    /// checks require that the session exists and allows forking, and that the turn is a user turn
    /// on the session's path. The checkpoint must end at that turn's parent, and the source
    /// checkpoint's head must lie on the input prefix path. For example, for turn T with ParentId
    /// P, checkpoint.HeadNodeId must equal P. If the turn already has a boundary, it is checked
    /// against the new one and its id is returned; otherwise a new boundary is written.
    /// </summary>
    public Task<Guid> BindForkCheckpointAsync(
        Guid sessionId, Guid sourceCheckpointId, InputForkCheckpoint checkpoint,
        CancellationToken cancellationToken = default)
    {
        // The payload is captured before the transaction and used both to check an existing
        // boundary and to write a new one.
        var payload = SessionRowCodec.CaptureForkCheckpoint(
            sessionId, sourceCheckpointId, checkpoint);
        return this.TransactAsync(async (tx, token) =>
        {
            // This read comes before the Get lookups below, and its TurnOnPath result rejects
            // turns that are not on the session's path.
            var rows = await tx.ReadForkSourceAsync(new ForkSourceReadArguments(
                    sessionId, sourceCheckpointId, null, null, checkpoint.TurnId, null),
                token).ConfigureAwait(false);
            SessionStoreChecks.RequireSessionFork(
                (tx.Get<SessionRow>(sessionId) ??
                    throw new KeyNotFoundException(
                        "The conversation does not exist.")).Kind);
            var node = tx.Get<HistoryNodeRow>(checkpoint.TurnId);
            if (node is null || !rows.TurnOnPath)
                throw new KeyNotFoundException(
                    "The display turn does not belong to this session.");
            if (node.Role != "user")
                throw new ArgumentException(
                    "Only a user prompt can expose this pre-input fork boundary.",
                    nameof(checkpoint));
            var (context, source) = OwnedForkCheckpoint(
                tx, sessionId, sourceCheckpointId);
            if (checkpoint.HeadNodeId != node.ParentId)
                throw new ArgumentException(
                    "The checkpoint does not end immediately before this display turn.",
                    nameof(checkpoint));
            if (source.HeadNodeId is { } sourceHead && !(await tx.ReadForkSourceAsync(
                    new(sessionId, null, null, null, checkpoint.TurnId, sourceHead), token)
                .ConfigureAwait(false)).PrefixOnPath)
                throw new ArgumentException(
                    "The source checkpoint is not on the input prefix path.",
                    nameof(sourceCheckpointId));
            var configuration = StoredExecutionConfiguration.Write(
                SessionRowCodec.DetachedForkConfiguration(context));
            // A second bind of the same turn returns the existing id, but only if
            // RequireSameForkBoundary accepts it against this bind's context, head, configuration
            // and payload.
            if (node.BoundaryId is { } existing)
            {
                await tx.ReadForkSourceAsync(
                    new(sessionId, existing, null, null, null, null), token)
                    .ConfigureAwait(false);
                var boundary = tx.Get<ForkBoundaryRow>(existing)
                    ?? throw new InvalidDataException(
                        $"Fork boundary {existing:D} is missing.");
                SessionRowCodec.RequireSameForkBoundary(
                    boundary, context.Id, checkpoint.HeadNodeId, configuration,
                    ReadChain(tx.Chains[boundary.ContextDeltaId]), payload);
                return existing;
            }
            var delta = Guid.NewGuid();
            // The new context delta is chained from the source checkpoint's delta, and the payload
            // is split into its parts.
            tx.WriteContext(delta, source.ContextDeltaId, Split(payload));
            var created = SessionRowCodec.WriteForkBoundary(
                delta, context.Id, configuration, checkpoint.HeadNodeId);
            tx.Insert(created);
            node.BoundaryId = created.Id;
            // The written changes become durable only when TransactAsync commits after this body
            // returns.
            await tx.WriteAsync("BindForkCheckpoint", [], token).ConfigureAwait(false);
            return created.Id;
        }, cancellationToken);
    }

    /// <summary>
    /// Both overloads go through ForkCoreAsync with a distinct operation label, and only the native
    /// one passes a prepared native fork payload.
    /// </summary>
    public Task<StoredSession> ForkAsync(
        Guid sessionId, Guid checkpointId, string title,
        CancellationToken cancellationToken = default) =>
        this.ForkCoreAsync("Fork", sessionId, checkpointId, title, null, cancellationToken);

    public Task<StoredSession> ForkAsync(
        Guid sessionId, NativeForkCommit fork, string title,
        CancellationToken cancellationToken = default) =>
        this.ForkCoreAsync("ForkNative", sessionId, fork.CheckpointId, title,
            SessionRowCodec.PrepareNativeFork(fork), cancellationToken);
}
