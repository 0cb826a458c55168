/*
 * Tests for the SQLite session schema: a fresh file is upgraded by SessionSchema, and older
 * schemas are migrated step by step with the EF Core migrator. The helpers Shape and Insert read
 * the SQLite catalog directly. Shape turns tables, columns, foreign keys and indexes into a sorted
 * set of strings, so a migrated file can be compared with one built straight from the model.
 * Insert writes a row into any table at a past schema version, filling its required columns and
 * parent rows so a migration has data to carry. Each test works on files in its own temporary
 * folder, which Dispose removes.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Serilog;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Xunit;

namespace Taldenix.Tests.SessionStore;

public sealed class SessionSchemaTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a folder of its own.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("session-schema-").FullName;

    public void Dispose()
    {
        // Clears any pooled connections first, so that none keeps a database file open while the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Hands out contexts over one file path with pooling off, so no connection outlives the
    /// context that opened it.
    /// </summary>
    private sealed class Contexts(string path) : IDbContextFactory<AgentDbContext>
    {
        public AgentDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<AgentDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options);
    }

    // Tables, columns (name, type, not null, key), foreign keys and indexes, compared by content.
    private static SortedSet<string> Shape(string path)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        // Runs a catalog query and returns each row as its columns joined with "|", with nulls as
        // empty strings; a NOT NULL key column Id of type text in table t becomes the entry "t
        // column Id|TEXT|1|1".
        List<string> Read(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString())));
            return rows;
        }
        // The ordinal sorted set makes the comparison independent of the order in which SQLite
        // lists its catalog.
        var shape = new SortedSet<string>(StringComparer.Ordinal);
        // Leaves out SQLite's internal tables and EF's "__EF" bookkeeping tables, which only the
        // migrated file has.
        foreach (var table in Read("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__EF%'"))
        {
            foreach (var column in Read($"SELECT name, upper(type), \"notnull\", pk FROM pragma_table_info('{table}')")) shape.Add($"{table} column {column}");
            foreach (var key in Read($"SELECT \"table\", \"from\", \"to\", on_delete FROM pragma_foreign_key_list('{table}')")) shape.Add($"{table} fk {key}");
            // Keeps only indexes made with CREATE INDEX (origin 'c'), not the automatic ones
            // SQLite makes for primary keys and unique constraints.
            foreach (var index in Read($"SELECT name, \"unique\" FROM pragma_index_list('{table}') WHERE origin = 'c'")) shape.Add($"{table} index {index}");
        }
        return shape;
    }

    /// <summary>
    /// Migrations and model must agree: the upgraded file has nothing left to apply, and its shape
    /// equals that of a file made by EnsureCreated from the current model.
    /// </summary>
    [Fact]
    public async Task NewStoreIsMigratedToTheModelsSchema()
    {
        var migrated = Path.Combine(folder, "agent-ds.sqlite3");
        var contexts = new Contexts(migrated);
        await new SessionSchema(contexts, new LoggerConfiguration().CreateLogger()).UpgradeAsync(CancellationToken.None);

        await using (var context = contexts.CreateDbContext())
        {
            Assert.Empty(await context.Database.GetPendingMigrationsAsync());
            // Fails when the model has changed without a migration that records the change.
            Assert.False(context.Database.HasPendingModelChanges());
        }
        var created = Path.Combine(folder, "created.sqlite3");
        await using (var context = new Contexts(created).CreateDbContext())
            await context.Database.EnsureCreatedAsync();
        Assert.Equal(Shape(created), Shape(migrated));
    }

    // A row with the given values and a plain value for every other required column.
    private static void Insert(SqliteConnection connection, string table, Dictionary<string, object> values)
    {
        using var command = connection.CreateCommand();
        // Required columns without a default that the caller did not give get filler: 0 for
        // INTEGER and an upper-cased new Guid for anything else; TryAdd keeps the caller's values.
        command.CommandText = $"SELECT name, upper(type) FROM pragma_table_info('{table}') WHERE \"notnull\" = 1 AND dflt_value IS NULL";
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                values.TryAdd(reader.GetString(0), reader.GetString(1) == "INTEGER" ? 0 : Guid.NewGuid().ToString().ToUpperInvariant());
        // Each reference the row holds gets a parent row of its own.
        command.CommandText = $"SELECT id, \"table\", \"from\", \"to\" FROM pragma_foreign_key_list('{table}')";
        var keys = new List<(long Key, string Table, string From, string To)>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                keys.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        // Groups the foreign key columns by constraint id, so a composite key is handled as one.
        // Self-references are skipped, and so is any key whose columns the row does not hold. Each
        // remaining key gets a parent row, inserted recursively, with the referenced columns set
        // to the child's values.
        foreach (var key in keys.GroupBy(key => key.Key).Where(key => key.First().Table != table && key.All(column => values.ContainsKey(column.From))))
            Insert(connection, key.First().Table, key.ToDictionary(column => column.To, column => values[column.From]));
        // Column names double as parameter names, so a value for Id binds as @Id.
        command.CommandText = $"INSERT INTO {table} ({string.Join(", ", values.Keys)}) VALUES ({string.Join(", ", values.Keys.Select(key => "@" + key))})";
        foreach (var (key, value) in values) command.Parameters.AddWithValue("@" + key, value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A legacy request that was answered, held on tool_results with its answer in an input
    /// delivery, must come out of the HumanQuestions migration as a human question that keeps the
    /// answer text.
    /// </summary>
    [Fact]
    public async Task AnAnsweredLegacyRequestKeepsItsAnswerAsAHumanQuestion()
    {
        var path = Path.Combine(folder, "agent-ds.sqlite3");
        await using var context = new Contexts(path).CreateDbContext();
        var migrator = context.GetService<IMigrator>();
        // Stops at the SessionFocus migration, the schema that still holds the legacy request
        // columns.
        await migrator.MigrateAsync("20261007011759_SessionFocus");
        var request = Guid.NewGuid();
        // With foreign keys off, the connection does not enforce references while the legacy rows
        // go in.
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False;Foreign Keys=False"))
        {
            connection.Open();
            Insert(connection, "tool_results", new() { ["Id"] = request.ToString().ToUpperInvariant(), ["RequestState"] = 2, ["UserRequest"] = """{"Kind":0,"Message":"Which colour?"}""" });
            // The delivery's origin names the request by Guid.ToString's lowercase form, while the
            // tool_results Id was stored upper-cased.
            Insert(connection, "input_deliveries", new() { ["Kind"] = 4, ["Origin"] = $$$"""{"UserRequestId":"{{{request}}}","UserAnswer":{"Text":"Blue","Choices":[]}}""" });
        }

        await migrator.MigrateAsync("20261007011800_HumanQuestions");
        // The answer is read from the new JSON form under the lowercase key "text". EF Core's
        // scalar SqlQueryRaw needs the column to be named "Value".
        Assert.Equal("Blue", await context.Database.SqlQueryRaw<string>("""SELECT json_extract(Answer, '$.text') AS "Value" FROM human_questions""").SingleAsync());
    }

    /// <summary>
    /// Contexts, messages and payloads stored inline before the ContextDeltas migration must each
    /// end up in their new table, still readable.
    /// </summary>
    [Fact]
    public async Task StoredContextsMessagesAndPayloadsMoveIntoTheirOwnTables()
    {
        var path = Path.Combine(folder, "agent-ds.sqlite3");
        await using var context = new Contexts(path).CreateDbContext();
        var migrator = context.GetService<IMigrator>();
        await migrator.MigrateAsync("20261002155723_ReceiptDetailsAndProvenance");
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False;Foreign Keys=False"))
        {
            connection.Open();
            Insert(connection, "context_checkpoints", new() { ["Context"] = "long history", ["ContextFormatKind"] = "inference.agent-context", ["ContextFormatVersion"] = 2 });
            Insert(connection, "native_context_checkpoints", new() { ["Context"] = "native history", ["ContextFormatKind"] = "inference.agent-context", ["ContextFormatVersion"] = 2 });
            Insert(connection, "model_responses", new() { ["Message"] = "an answer", ["MessageFormatKind"] = "inference.chat-message", ["MessageFormatVersion"] = 2 });
            Insert(connection, "tool_results", new() { ["Payload"] = "a result" });
        }

        await migrator.MigrateAsync("20261002155724_ContextDeltas");
        // The deltas are found through the ContextDeltaId that each checkpoint table now holds.
        var deltas = await context.ContextDeltas.FromSqlRaw("SELECT * FROM context_deltas WHERE Id IN (SELECT ContextDeltaId FROM context_checkpoints UNION ALL SELECT ContextDeltaId FROM native_context_checkpoints)").ToListAsync();
        // The contents are decoded with ContextDeltaCodec and sorted, since UNION ALL gives no
        // order.
        Assert.Equal(["long history", "native history"], deltas.Select(delta => System.Text.Encoding.UTF8.GetString(ContextDeltaCodec.Read(delta, []).Content.Span)).Order());
        Assert.Equal("an answer", await context.Database.SqlQueryRaw<string>("""SELECT m.Message AS "Value" FROM model_responses r JOIN model_response_messages m ON m.Id = r.MessageId""").SingleAsync());
        Assert.Equal("a result", await context.Database.SqlQueryRaw<string>("""SELECT p.Payload AS "Value" FROM tool_results t JOIN tool_result_payloads p ON p.Id = t.PayloadId""").SingleAsync());
    }

    /// <summary>
    /// A lock row left by a crashed upgrade must not block the next upgrade, which still applies
    /// every migration and leaves the lock table empty.
    /// </summary>
    [Fact]
    public async Task OlderStoreLeftLockedByACrashIsUpgraded()
    {
        var path = Path.Combine(folder, "agent-ds.sqlite3");
        var contexts = new Contexts(path);
        await using (var context = contexts.CreateDbContext())
        {
            await context.GetService<IMigrator>().MigrateAsync("20261002185007_ParentLinkedHistory");
            // An upgrade that crashed leaves its lock row behind.
            await context.Database.ExecuteSqlRawAsync("""CREATE TABLE IF NOT EXISTS "__EFMigrationsLock" ("Id" INTEGER NOT NULL PRIMARY KEY, "Timestamp" TEXT NOT NULL)""");
            await context.Database.ExecuteSqlRawAsync("""INSERT INTO "__EFMigrationsLock" ("Id", "Timestamp") VALUES (1, '2026-10-02')""");
        }

        await new SessionSchema(contexts, new LoggerConfiguration().CreateLogger()).UpgradeAsync(CancellationToken.None);

        await using var upgraded = contexts.CreateDbContext();
        var (applied, all) = await SessionSchema.ReadAsync(upgraded, CancellationToken.None);
        // ReadAsync returns the applied and the known migrations; equal lists mean nothing is
        // pending.
        Assert.Equal(all, applied);
        Assert.Equal(0, await upgraded.Database.SqlQueryRaw<int>("""SELECT COUNT(*) AS "Value" FROM "__EFMigrationsLock" """).SingleAsync());
    }
}
