using System.Diagnostics;
using System.Text.Json;
using Npgsql;

namespace Taldenix.Search.Service.Storage;

internal sealed class StoreTransaction : IAsyncDisposable {
    private MemoryDbContext dbContext;

    private NpgsqlConnection dbConnection;

    private NpgsqlTransaction dbTransaction;

    private CancellationToken cancellationToken;

    internal NpgsqlTransaction Transaction => dbTransaction;

    internal bool SearchChanged { get; set; }

    internal CancellationToken CancellationToken => cancellationToken;

    private const string BoundSavepoint = "store_bound";

    /// <summary>
    /// Keyed by exact SQL text with ordinal comparison, so texts differing only in case or
    /// whitespace get separate commands.
    /// </summary>
    private readonly Dictionary<string, NpgsqlCommand> prepared;

    // The instant at which every statement of the current bounded scope must have
    // finished, expressed on the stopwatch's own timeline.
    private long? stopAt;

    public StoreTransaction(MemoryDbContext context, NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken token) {
        dbContext = context;
        dbConnection = connection;
        dbTransaction = transaction;
        cancellationToken = token;
        prepared = new Dictionary<string, NpgsqlCommand>(StringComparer.Ordinal);
    }

    private NpgsqlCommand Command(string sql, object[] values) {
        NpgsqlCommand command = dbConnection.CreateCommand();
        command.Transaction = dbTransaction;
        command.CommandText = sql;
        Bind(command, values);
        return command;
    }

    // One NpgsqlCommand per distinct text, bound to the transaction once and
    // re-parameterised per call.
    private NpgsqlCommand Prepared(string sql, object[] values) {
        NpgsqlCommand command;
        // Reusing a cached command clears its old parameters first; it also means the same text
        // must not be running twice at once on this transaction.
        if (prepared.TryGetValue(sql, out command)) {
            command.Parameters.Clear();
        }
        else {
            command = dbConnection.CreateCommand();
            command.Transaction = dbTransaction;
            command.CommandText = sql;
            prepared.Add(sql, command);
        }
        Bind(command, values);
        return command;
    }

    // The one place a parameter is turned into its wire value: null becomes DBNull,
    // text goes through PostgreSqlStoreValues.Encode, a PostgreSqlText passes its
    // Value, anything else (Guid, long, bool) relies on Npgsql's own binding.
    private static void Bind(NpgsqlCommand command, object[] values) {
        for (int i = 0; i < values.Length; i++) {
            command.Parameters.AddWithValue("p" + i, values[i] switch {
                null => DBNull.Value,
                string text => PostgreSqlStoreValues.Encode(text),
                PostgreSqlText converted => converted.Value,
                object other => other
            });
        }
    }

    // Statement control SQL (SAVEPOINT, SET LOCAL, ...) runs on a fresh command that
    // is discarded afterwards, outside the long-lived command cache, and is not
    // cancelled by the caller's token.
    internal async Task ControlAsync(string sql) {
        await using NpgsqlCommand command = dbConnection.CreateCommand();
        command.Transaction = dbTransaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false);
    }

    internal Task<int> ExecuteAsync(string sql, params object[] values) {
        return WithinBoundAsync(() => {
            return Prepared(sql, values).ExecuteNonQueryAsync(cancellationToken);
        });
    }

    internal Task<List<StoreRow>> RowsAsync(string sql, params object[] values) {
        return WithinBoundAsync(async () => {
            List<StoreRow> rows = [];
            await using NpgsqlDataReader reader = await Prepared(sql, values).ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
                rows.Add(Row(reader));
            }
            return rows;
        });
    }

    // The rows are read in full under one bound, checking the deadline before each
    // row is kept, and only then handed out one by one.
    internal async IAsyncEnumerable<StoreRow> StreamAsync(string sql, params object[] values) {
        List<StoreRow> rows = await WithinBoundAsync(async () => {
            List<StoreRow> collected = [];
            // A one-off command is used rather than the cache, so the cached command for the same
            // text is not reused while this reader is open.
            await using NpgsqlCommand command = Command(sql, values);
            await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
                // The deadline is checked client-side per row as well, because the server timeout
                // does not cover the time spent reading rows.
                if (stopAt is { } deadline && Stopwatch.GetTimestamp() >= deadline) {
                    throw new StoreTimeExpired();
                }
                collected.Add(Row(reader));
            }
            return collected;
        }).ConfigureAwait(false);
        foreach (StoreRow row in rows) {
            yield return row;
        }
    }

    private static StoreRow Row(NpgsqlDataReader reader) {
        StoreRow row = [];
        for (int index = 0; index < reader.FieldCount; index++) {
            row.Add(reader.GetName(index), reader.IsDBNull(index) ? null : reader.GetValue(index));
        }
        return row;
    }

    internal async Task<StoreRow> OneAsync(string sql, params object[] values) {
        List<StoreRow> rows = await RowsAsync(sql, values).ConfigureAwait(false);
        // More than one row throws InvalidOperationException; no rows gives null.
        return rows.SingleOrDefault();
    }

    // Bounds a whole group of statements as one scope: every statement run by the
    // returned scope is timed against the time remaining when the scope began and
    // abandoned together once it is gone. A nested scope never outlasts its outer one.
    internal IDisposable Within(TimeSpan budget) {
        long? outer = stopAt;
        // A negative budget counts as zero, so the scope is already expired. For example, 2 s at a
        // frequency of 10,000,000 ticks per second adds 20,000,000 ticks.
        long inner = Stopwatch.GetTimestamp() + (long)(Math.Max(0, budget.TotalSeconds) * Stopwatch.Frequency);
        // The earlier of the outer and new deadlines wins, so an inner scope can shorten the bound
        // but never extend it.
        stopAt = outer is { } current && current < inner ? current : inner;
        // The scope restores the previous deadline on dispose, so scopes must be disposed in
        // reverse order of creation.
        return new Scope(this, outer);
    }

    internal async Task<T> WithinAsync<T>(TimeSpan budget, Func<Task<T>> read) where T : class {
        using IDisposable bound = Within(budget);
        try {
            return await read().ConfigureAwait(false);
        } catch (StoreTimeExpired) {
            return null;
        }
    }

    // Each statement is bracketed by a SAVEPOINT and bounded on the server by a
    // statement_timeout set to the time remaining on the deadline; the timeout is
    // released once the statement has finished. A statement the server cancels rolls
    // back to the savepoint and reports the expiry.
    private async Task<T> WithinBoundAsync<T>(Func<Task<T>> statement) {
        if (stopAt is not { } deadline) {
            return await statement().ConfigureAwait(false);
        }
        // Remaining time in whole milliseconds, truncated; a deadline less than a millisecond away
        // gives 0 and is treated as already gone. For example, 250.9 ms left yields
        // statement_timeout = 250.
        long budget = (long)Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), deadline).TotalMilliseconds;
        if (budget <= 0) {
            throw new StoreTimeExpired();
        }
        // The savepoint comes first so that a cancelled statement can be undone without aborting
        // the surrounding transaction; SET LOCAL keeps the timeout confined to this transaction.
        await ControlAsync(
            "SAVEPOINT " + BoundSavepoint + "; SET LOCAL statement_timeout = "
            + budget.ToString(System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
        bool settled = false;
        try {
            T result = await statement().ConfigureAwait(false);
            await ControlAsync(
                "RELEASE SAVEPOINT " + BoundSavepoint + "; SET LOCAL statement_timeout = 0").ConfigureAwait(false);
            settled = true;
            return result;
        } catch (PostgresException ex) when (ex.SqlState == "57014") {
            await Discard().ConfigureAwait(false);
            settled = true;
            throw new StoreTimeExpired();
        } catch (StoreTimeExpired) {
            await Discard().ConfigureAwait(false);
            settled = true;
            throw;
        } finally {
            // Any other failure also rolls back to the savepoint, but only while the connection is
            // still open; errors from that rollback are swallowed so the original exception
            // propagates.
            if (!settled && dbConnection.FullState == System.Data.ConnectionState.Open) {
                try {
                    await Discard().ConfigureAwait(false);
                } catch (NpgsqlException) {
                }
            }
        }

        Task Discard() {
            return ControlAsync(
                "ROLLBACK TO SAVEPOINT " + BoundSavepoint + "; RELEASE SAVEPOINT " + BoundSavepoint
                + "; SET LOCAL statement_timeout = 0");
        }
    }

    public async ValueTask DisposeAsync() {
        // Cached commands are disposed before the transaction and the context. The connection
        // itself is not disposed here.
        foreach (NpgsqlCommand command in prepared.Values) {
            await command.DisposeAsync().ConfigureAwait(false);
        }
        await dbTransaction.DisposeAsync().ConfigureAwait(false);
        await dbContext.DisposeAsync().ConfigureAwait(false);
    }

    private sealed class Scope(StoreTransaction owner, long? previous) : IDisposable {
        public void Dispose() {
            owner.stopAt = previous;
        }
    }
}
