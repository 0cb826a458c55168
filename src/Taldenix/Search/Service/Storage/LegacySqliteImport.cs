/*
 * Runs a transfer from a read-only SQLite file into the PostgreSQL schema described by the EF Core
 * model, all inside one transaction. ImportAsync checks the migration history, streams each
 * catalog table through binary COPY and overwrites the target's identity row. It then rebuilds the
 * term and name search tables from source text and reseeds identity sequences before committing.
 * For each table the column mapping is planned once, and every value then passes through Read,
 * Provider and WriteAsync in that order. A Report collects counts and schema differences for a
 * JSON trace line, and any exception before CommitAsync leaves the disposed transaction
 * uncommitted.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Search;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql;
using NpgsqlTypes;

namespace Taldenix.Search.Service.Storage;

/// <summary>Copies the complete logical content of one ready SQLite Memory store into PostgreSQL.</summary>
internal static class LegacySqliteImport
{
    /// <summary>
    /// Mutable tally shared by the copy steps of one import; ImportAsync serializes it once after
    /// commit.
    /// </summary>
    private sealed class Report(string sourceMigration, string catalog)
    {
        internal string SourceMigration { get; } = sourceMigration;
        internal string Catalog { get; } = catalog;
        internal long Rows { get; set; }
        internal long Terms { get; set; }
        internal long Names { get; set; }
        internal List<string> MissingTables { get; } = [];
        internal List<string> DefaultedFields { get; } = [];
        internal List<string> IgnoredColumns { get; } = [];
    }

    const string Terms = "memory.index_terms";
    const string Names = "memory.index_names";

    /// <summary>
    /// For every identity column in schema memory, sets its sequence so the next value is max + 1
    /// (is_called false), or 1 on an empty table; for example, max id 41 yields 42 next.
    /// worker_sequence is set from sessions the same way, but an empty sessions table gives
    /// coalesce(null + 1, 0) = 0.
    /// </summary>
    const string ReseedSql = """
DO $import$
DECLARE c record;
BEGIN
    FOR c IN SELECT table_name, column_name FROM information_schema.columns
        WHERE table_schema = 'memory' AND is_identity = 'YES'
    LOOP
        EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), coalesce(max(%I), 0) + 1, false) FROM memory.%I',
            'memory.' || quote_ident(c.table_name), c.column_name, c.column_name, c.table_name);
    END LOOP;
    PERFORM setval('memory.worker_sequence', coalesce((SELECT max(workersequence) FROM memory.sessions) + 1, 0), false);
END
$import$;
""";

    /// <summary>
    /// Ordering by ItemId then chunk Id keeps all chunks of one item adjacent, which the item-text
    /// cache in CopyTermsAsync depends on. The term row's rowid is the chunk id, and ordinals 0 to
    /// 7 are read by position in CopyTermsAsync and ItemTextAsync.
    /// </summary>
    const string TermsSql = """
SELECT c.Id, c.StartByte, c.ByteLength, c.Excerpt, c.ItemId, i.Kind, i.MessageId, i.RecordId
FROM index_terms t JOIN index_chunks c ON c.Id = t.rowid JOIN index_items i ON i.Id = c.ItemId
ORDER BY c.ItemId, c.Id
""";

    /// <summary>
    /// The inner joins drop any name row whose item has no matching record, so only titled records
    /// are copied.
    /// </summary>
    const string NamesSql = """
SELECT n.rowid AS ItemId, r.Title FROM index_names n JOIN index_items i ON i.Id = n.rowid JOIN records r ON r.Id = i.RecordId
""";

    /// <summary>
    /// Returns the wall-clock duration of the whole import; the steps must run in this order on the
    /// one connection that owns the transaction.
    /// </summary>
    internal static async Task<TimeSpan> ImportAsync(
        string sqlitePath,
        NpgsqlDataSource target,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        await using var source = OpenReadOnly(sqlitePath);
        await source.OpenAsync(cancellationToken).ConfigureAwait(false);
        var migrations = await MigrationsAsync(source, cancellationToken).ConfigureAwait(false);
        // An empty history also means migrations[^1] below would have no element to read.
        if (migrations.Length == 0)
        {
            throw new InvalidDataException("The SQLite Memory store records no applied migration.");
        }

        await using var data = new MemoryDbContext(MemoryDbContextFactory.CreateOptions(target));
        var catalog = MemoryTransferModel.Create(data.Model);
        var design = data.GetService<IDesignTimeModel>().Model;
        // The source migration is the last id in ordinal order, paired with the target model
        // fingerprint for the trace.
        var report = new Report(migrations[^1], catalog.Fingerprint);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var connection = (NpgsqlConnection)data.Database.GetDbConnection();
        // Only deferrable constraints are affected, so rows of related tables can arrive in
        // catalog order without failing mid-copy.
        await ExecuteAsync(connection, "SET CONSTRAINTS ALL DEFERRED;", cancellationToken).ConfigureAwait(false);
        // The third argument true makes the setting local to this transaction, so it ends with
        // commit or rollback even if the later 'off' step is never reached.
        await ExecuteAsync(connection, "SELECT set_config('taldenix.full_import', 'on', true);", cancellationToken).ConfigureAwait(false);
        foreach (var table in catalog.Tables)
        {
            report.Rows += await CopyTableAsync(source, connection, table, design, report, cancellationToken).ConfigureAwait(false);
        }
        await CopyIdentityAsync(source, data, cancellationToken).ConfigureAwait(false);
        report.Terms = await CopyTermsAsync(source, connection, cancellationToken).ConfigureAwait(false);
        report.Names = await CopyNamesAsync(source, connection, cancellationToken).ConfigureAwait(false);
        // Runs after every COPY because COPY writes explicit ids without advancing the sequences.
        await ExecuteAsync(connection, ReseedSql, cancellationToken).ConfigureAwait(false);
        // Forces the deferred checks to run now, so a violation fails here, before the commit.
        await ExecuteAsync(connection, "SET CONSTRAINTS ALL IMMEDIATE;", cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, "SELECT set_config('taldenix.full_import', 'off', true);", cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        var elapsed = Stopwatch.GetElapsedTime(started);
        Trace.WriteLine("memory_sqlite_import " + JsonSerializer.Serialize(new
        {
            SourceMigration = report.SourceMigration,
            CatalogFingerprint = report.Catalog,
            Rows = report.Rows,
            Terms = report.Terms,
            Names = report.Names,
            MissingTables = report.MissingTables,
            ApplicationDefaultedFields = report.DefaultedFields,
            IgnoredObsoleteColumns = report.IgnoredColumns,
            DurationMilliseconds = elapsed.TotalMilliseconds,
        }));
        return elapsed;
    }

    static SqliteConnection OpenReadOnly(string path)
    {
        path = Path.GetFullPath(path);
        var wal = new FileInfo(path + "-wal");
        var source = wal.Exists && wal.Length > 0
            ? path
            : new Uri(path).AbsoluteUri + "?immutable=1";
        // Pooling is off, so disposing the connection releases the file handle at once.
        return new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
    }

    /// <summary>
    /// Returns migration ids sorted by SQLite's default binary collation; an absent history table
    /// makes the query throw.
    /// </summary>
    static async Task<string[]> MigrationsAsync(SqliteConnection source, CancellationToken token)
    {
        await using var command = source.CreateCommand();
        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId";
        var applied = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            applied.Add(reader.GetString(0));
        }
        return [.. applied];
    }

    static async Task<long> CopyTableAsync(
        SqliteConnection source,
        NpgsqlConnection target,
        MemoryTransferTable table,
        IModel design,
        Report report,
        CancellationToken token)
    {
        var columns = await ColumnsAsync(source, table.Name, token).ConfigureAwait(false);
        if (columns.Count == 0)
        {
            report.MissingTables.Add(table.Name);
            return 0;
        }
        // Source columns that are not model fields are reported in sorted order and never
        // selected.
        foreach (var column in columns.Order(StringComparer.Ordinal))
        {
            if (!table.Fields.Any(field => field.Name == column))
            {
                report.IgnoredColumns.Add($"{table.Name}.{column}");
            }
        }
        // Key columns cannot be defaulted, so a missing key aborts the import.
        foreach (var key in table.Key)
        {
            if (!columns.Contains(key))
            {
                throw new InvalidDataException($"The SQLite table {table.Name} has no key column {key}.");
            }
        }
        var selected = new List<MemoryTransferField>();
        // readers maps each model field to its ordinal in the SELECT, or -1 when it takes a
        // default. For example, fields [Id, Name, Flag] with source columns Id and Flag give
        // readers [0, -1, 1] and selected [Id, Flag].
        var readers = new int[table.Fields.Count];
        var defaults = new object?[table.Fields.Count];
        var entity = design.FindEntityType(table.Entity.ClrType);
        for (var index = 0; index < table.Fields.Count; index += 1)
        {
            var field = table.Fields[index];
            if (columns.Contains(field.Name))
            {
                readers[index] = selected.Count;
                selected.Add(field);
            }
            else
            {
                readers[index] = -1;
                // A default is computed and converted once per table and then reused for every
                // row.
                defaults[index] = Provider(field, Default(entity!.FindProperty(field.Name)!, field));
                report.DefaultedFields.Add($"{table.Name}.{field.Name}");
            }
        }
        var store = StoreObjectIdentifier.Table(table.Entity.GetTableName()!, table.Entity.GetSchema());
        // COPY names target columns by their mapped PostgreSQL names, in field order, while the
        // SELECT names source columns by field name.
        var columnList = string.Join(", ", table.Fields.Select(field => Quote(field.Property.GetColumnName(store)!)));
        var selectedList = string.Join(", ", selected.Select(field => Quote(field.Name)));
        await using var select = source.CreateCommand();
        select.CommandText = $"SELECT {selectedList} FROM {Quote(table.Name)}";
        await using var reader = await select.ExecuteReaderAsync(token).ConfigureAwait(false);
        var copy = $"COPY {Quote(table.Entity.GetSchema() ?? "memory")}.{Quote(table.Name)} ({columnList}) FROM STDIN (FORMAT BINARY)";
        await using var importer = await target.BeginBinaryImportAsync(copy, token).ConfigureAwait(false);
        long rows = 0;
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            await importer.StartRowAsync(token).ConfigureAwait(false);
            for (var index = 0; index < table.Fields.Count; index += 1)
            {
                // Each value written follows table.Fields order so it lines up with columnList.
                var value = readers[index] < 0
                    ? defaults[index]
                    : Provider(table.Fields[index], Read(reader, readers[index], table, table.Fields[index]));
                await WriteAsync(importer, value, token).ConfigureAwait(false);
            }
            rows += 1;
        }
        await importer.CompleteAsync(token).ConfigureAwait(false);
        return rows;
    }

    static async Task<HashSet<string>> ColumnsAsync(
        SqliteConnection source,
        string table,
        CancellationToken token)
    {
        await using var command = source.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info(@table)";
        command.Parameters.AddWithValue("@table", table);
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    /// <summary>
    /// Picks the value for a field absent from the source: the model's configured default, then
    /// null if nullable, then "", an empty byte array, or the parameterless instance (zero for
    /// numbers, enums and Guid).
    /// </summary>
    static object? Default(IReadOnlyProperty property, MemoryTransferField field)
    {
        var value = property.GetDefaultValue();
        if (value is not null)
        {
            return value;
        }
        if (field.Nullable)
        {
            return null;
        }
        if (field.Kind == typeof(string))
        {
            return string.Empty;
        }
        return field.Kind == typeof(byte[]) ? Array.Empty<byte>() : Activator.CreateInstance(field.Kind);
    }

    static object? Read(
        SqliteDataReader reader,
        int ordinal,
        MemoryTransferTable table,
        MemoryTransferField field)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }
        var value = reader.GetValue(ordinal);
        // Enums are read as their underlying integer type, since SQLite stores them as integers.
        var storage = field.Kind.IsEnum ? field.Kind.GetEnumUnderlyingType() : field.Kind;
        try
        {
            // SQLite returns integers as long, so each integer kind narrows via
            // Convert.ChangeType, which throws OverflowException out of range (300 into Byte, for
            // example). Guids arrive as text and are parsed, and booleans accept only 0 or 1.
            return storage == typeof(string) ? (string)value
                : storage == typeof(Guid) ? Guid.Parse((string)value, CultureInfo.InvariantCulture)
                : storage == typeof(byte[]) ? (byte[])value
                : Type.GetTypeCode(storage) switch
                {
                    TypeCode.Boolean when (long)value == 0 => false,
                    TypeCode.Boolean when (long)value == 1 => true,
                    TypeCode.Boolean => throw new InvalidCastException(),
                    TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32
                        or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 =>
                        Convert.ChangeType((long)value, storage, CultureInfo.InvariantCulture),
                    TypeCode.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                    TypeCode.Single => Convert.ToSingle(value, CultureInfo.InvariantCulture),
                    _ => throw new InvalidDataException($"{table.Name}.{field.Name} has the unsupported kind {field.KindName}."),
                };
        }
        catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException)
        {
            // Only cast, format and overflow errors are wrapped here; the unsupported-kind
            // exception passes through unchanged.
            throw new InvalidDataException($"The SQLite value of {table.Name}.{field.Name} is not a {field.KindName}.", exception);
        }
    }

    /// <summary>
    /// Turns a read value into what PostgreSQL stores: an enum number becomes the enum, then goes
    /// through the property's EF value converter. An enum left after conversion becomes its
    /// underlying number again, so an int-backed enum read as 3 is written as int 3.
    /// </summary>
    static object? Provider(MemoryTransferField field, object? value)
    {
        if (value is null)
        {
            return null;
        }
        if (field.Kind.IsEnum)
        {
            value = Enum.ToObject(field.Kind, value);
        }
        var converter = field.Property.GetTypeMapping().Converter;
        if (converter is not null)
        {
            value = converter.ConvertToProvider(value);
        }
        return value is Enum number
            ? Convert.ChangeType(number, number.GetType().GetEnumUnderlyingType(), CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Maps each CLR value to an explicit PostgreSQL wire type; any type not listed throws.
    /// </summary>
    static Task WriteAsync(NpgsqlBinaryImporter importer, object? value, CancellationToken token) =>
        value switch
        {
            null => importer.WriteNullAsync(token),
            string text => importer.WriteAsync(text, NpgsqlDbType.Text, token),
            Guid identifier => importer.WriteAsync(identifier, NpgsqlDbType.Uuid, token),
            byte[] bytes => importer.WriteAsync(bytes, NpgsqlDbType.Bytea, token),
            bool flag => importer.WriteAsync(flag, NpgsqlDbType.Boolean, token),
            short number => importer.WriteAsync(number, NpgsqlDbType.Smallint, token),
            int number => importer.WriteAsync(number, NpgsqlDbType.Integer, token),
            long number => importer.WriteAsync(number, NpgsqlDbType.Bigint, token),
            double number => importer.WriteAsync(number, NpgsqlDbType.Double, token),
            float number => importer.WriteAsync(number, NpgsqlDbType.Real, token),
            _ => throw new InvalidDataException($"No PostgreSQL column type is known for {value.GetType().FullName}."),
        };

    /// <summary>
    /// Overwrites the target's single identity row with the source's settings, but only after both
    /// stores name the same store id.
    /// </summary>
    static async Task CopyIdentityAsync(
        SqliteConnection source,
        MemoryDbContext data,
        CancellationToken token)
    {
        await using var command = source.CreateCommand();
        command.CommandText = "SELECT StoreId, ProcessingRevision, OcrLanguages, TranscriptSourceId, AttachmentsFolder FROM store_identity";
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (!await reader.ReadAsync(token).ConfigureAwait(false))
        {
            throw new InvalidDataException("The SQLite Memory store has no identity row.");
        }
        var storeId = reader.GetString(0);
        var revision = reader.GetInt64(1);
        var languages = reader.GetString(2);
        Guid? transcripts = reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3), CultureInfo.InvariantCulture);
        var attachments = reader.IsDBNull(4) ? null : reader.GetString(4);
        // SingleAsync throws unless the target has exactly one identity row.
        var expected = await data.Set<StoreIdentityRow>().Select(row => row.StoreId).SingleAsync(token).ConfigureAwait(false);
        // The ids are compared as parsed Guids, so differences in case or format alone do not
        // cause a mismatch.
        if (!Guid.TryParse(storeId, CultureInfo.InvariantCulture, out var actual) ||
            actual != Guid.Parse(expected, CultureInfo.InvariantCulture))
        {
            throw new InvalidDataException("The SQLite Memory store records another store identity.");
        }
        // ExecuteUpdateAsync returns the affected count, and anything other than one row aborts
        // the import.
        if (await data.Set<StoreIdentityRow>().ExecuteUpdateAsync(row => row
            .SetProperty(identity => identity.ProcessingRevision, revision)
            .SetProperty(identity => identity.OcrLanguages, languages)
            .SetProperty(identity => identity.TranscriptSourceId, transcripts)
            .SetProperty(identity => identity.AttachmentsFolder, attachments), token).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException("The new Memory store has no identity row.");
        }
    }

    /// <summary>
    /// Rebuilds the search text of each indexed chunk from the source and returns the number of
    /// term rows written.
    /// </summary>
    static async Task<long> CopyTermsAsync(SqliteConnection source, NpgsqlConnection target, CancellationToken token)
    {
        await using var select = source.CreateCommand();
        select.CommandText = TermsSql;
        await using var reader = await select.ExecuteReaderAsync(token).ConfigureAwait(false);
        await using var importer = await target.BeginBinaryImportAsync("""
COPY memory.index_terms (chunkid, searchtext) FROM STDIN (FORMAT BINARY)
""", token).ConfigureAwait(false);
        // Holds the item whose UTF-8 text is cached; the ordered query means each item's text is
        // loaded once rather than once per chunk.
        long current = -1;
        long rows = 0;
        var text = Array.Empty<byte>();
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            var chunk = reader.GetInt64(0);
            var item = reader.GetInt64(4);
            string passage;
            // Kind 2 chunks carry their passage in Excerpt and need no item text; they leave the
            // cache untouched.
            if (reader.GetInt64(5) == 2L)
            {
                var due = reader.IsDBNull(3)
                    ? throw new InvalidDataException($"The indexed file chunk {chunk} has no passage.")
                    : reader.GetString(3);
                passage = due;
            }
            else
            {
                if (item != current)
                {
                    text = Encoding.UTF8.GetBytes(await ItemTextAsync(source, reader, token).ConfigureAwait(false));
                    current = item;
                }
                if (reader.IsDBNull(1) || reader.IsDBNull(2))
                {
                    throw new InvalidDataException($"The indexed chunk {chunk} has no text range.");
                }
                var start = reader.GetInt64(1);
                var length = reader.GetInt64(2);
                // Start and length are byte offsets into the UTF-8 text, so the check is made on
                // bytes. For example, in "héllo" (6 bytes) start 1 and length 2 decode to "é".
                if (start < 0 || length < 0 || start + length > text.Length)
                {
                    throw new InvalidDataException($"The indexed chunk {chunk} lies outside its item's text.");
                }
                passage = Encoding.UTF8.GetString(text, (int)start, (int)length);
            }
            await importer.StartRowAsync(token).ConfigureAwait(false);
            await importer.WriteAsync(chunk, NpgsqlDbType.Bigint, token).ConfigureAwait(false);
            await importer.WriteAsync(IndexWorker.SearchText(passage), NpgsqlDbType.Text, token).ConfigureAwait(false);
            rows += 1;
        }
        await importer.CompleteAsync(token).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Loads the full text of the item behind the reader's current chunk, using column 5 for the
    /// kind and column 6 or 7 for the id.
    /// </summary>
    static async Task<string> ItemTextAsync(
        SqliteConnection source,
        SqliteDataReader chunk,
        CancellationToken token)
    {
        // Kind 0 marks a message item, read from history nodes; every other kind is read from
        // records.
        var message = chunk.GetInt64(5) == 0L;
        await using var command = source.CreateCommand();
        command.CommandText = message
            ? """
SELECT n.text AS "Text", m.plaintext AS "MessageText", p.plaintext AS "ToolText"
FROM history_nodes n
LEFT JOIN model_responses r ON r.id = n.responseid
LEFT JOIN chat_messages m ON m.id = coalesce(n.messageid, r.messageid)
LEFT JOIN tool_results t ON t.id = n.toolresultid
LEFT JOIN tool_result_payloads p ON p.id = t.payloadid
WHERE n.id = @p0
"""
            : "SELECT Text FROM records WHERE Id = @p0";
        // The id is read as text and bound as a parameter for whichever query was chosen.
        command.Parameters.AddWithValue("@p0", chunk.GetString(message ? 6 : 7));
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        if (!await reader.ReadAsync(token).ConfigureAwait(false))
        {
            throw new InvalidDataException($"The indexed item {chunk.GetInt64(4)} has no text.");
        }
        if (!message)
        {
            // A record with null text yields "", so all of its chunks must then have length 0 to
            // pass the range check.
            return reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        }
        // The quoted aliases Text, MessageText and ToolText become the row's keys, so
        // ComposeMessage receives the node, message and tool texts by these names, with nulls
        // kept.
        var row = new StoreRow();
        for (var index = 0; index < reader.FieldCount; index += 1)
        {
            row.Add(reader.GetName(index), reader.IsDBNull(index) ? null : reader.GetValue(index));
        }
        return ItemContent.ComposeMessage(row);
    }

    /// <summary>
    /// Writes one search name per titled item, keyed by the source's name rowid as the item id.
    /// </summary>
    static async Task<long> CopyNamesAsync(SqliteConnection source, NpgsqlConnection target, CancellationToken token)
    {
        await using var select = source.CreateCommand();
        select.CommandText = NamesSql;
        await using var reader = await select.ExecuteReaderAsync(token).ConfigureAwait(false);
        await using var importer = await target.BeginBinaryImportAsync("""
COPY memory.index_names (itemid, searchname) FROM STDIN (FORMAT BINARY)
""", token).ConfigureAwait(false);
        long rows = 0;
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            await importer.StartRowAsync(token).ConfigureAwait(false);
            await importer.WriteAsync(reader.GetInt64(0), NpgsqlDbType.Bigint, token).ConfigureAwait(false);
            await importer.WriteAsync(IndexWorker.SearchName(reader.GetString(1)), NpgsqlDbType.Text, token).ConfigureAwait(false);
            rows += 1;
        }
        await importer.CompleteAsync(token).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Runs on the connection that holds the EF transaction, so each statement is part of it.
    /// </summary>
    static async Task ExecuteAsync(NpgsqlConnection connection, string sql, CancellationToken token)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any inner quote, so a"b becomes "a""b". In
    /// PostgreSQL this also makes the name case-sensitive.
    /// </summary>
    static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
