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
/// TranscriptStore.2.cs, whose other members are of another version and wait out of the build).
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
    /// The routes of TranscriptStore.5.cs whose handlers are in the build: the held transaction
    /// and the export. The full table there comes in once the pieces with the other handlers do.
    /// </summary>
    private static Dictionary<string, Entry> Build() => new(StringComparer.Ordinal)
    {
        ["sessions.tx.begin"] = new Entry(BeginAsync, ServiceRequestClass.Write),
        ["sessions.tx.commit"] = End(true),
        ["sessions.tx.rollback"] = End(false),
        ["sessions.export"] = Read<NoArguments, ExportResult>(ExportAsync),
        ["sessions.export.read"] = new Entry(ExportReadAsync, ServiceRequestClass.Read),
        ["sessions.export.release"] = new Entry(ExportReleaseAsync, ServiceRequestClass.Read),
    };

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
}
