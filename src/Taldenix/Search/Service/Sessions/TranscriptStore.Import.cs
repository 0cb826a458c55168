using System.Data.Common;
using System.Globalization;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The session import: begin replaces the account's sessions and projects inside a held write
/// transaction, rows are inserted batch by batch, and complete writes the usage summaries and
/// commits (moved here from TranscriptStore.ToolRecords.cs, a piece of another version).
/// </summary>
internal sealed partial class TranscriptStore {
    /// <summary>
    /// Ends any earlier import on this connection without committing, then holds a new write
    /// transaction for this import. If it cannot start, the context is disposed.
    /// </summary>
    private static async Task<byte[]> ImportBeginAsync(TranscriptStore store, string operation, Guid connection, ReadOnlyMemory<byte> body, CancellationToken token) {
        SessionRequest<ImportBeginArguments> request = SessionWire.Read<SessionRequest<ImportBeginArguments>>(body); await store.EndImportAsync(connection, false).ConfigureAwait(false);
        MemoryDbContext data = store.contexts.CreateDbContext();
        HeldTransaction import;
        try {
            WriteTransaction transaction = await BeginWriteAsync(data, token).ConfigureAwait(false);
            import = new HeldTransaction(connection, data, transaction);
        } catch {
            await data.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        Guid id = Guid.NewGuid();
        store.held[id] = import;
        store.imports[connection] = id;
        return await store.ImportStepAsync(connection, request.AccountKey, true, false, token, async call => {
            // Deferring constraints lets rows be deleted and later reinserted in any order within
            // the held transaction.
            await call.Data.Database.ExecuteSqlRawAsync("SET CONSTRAINTS ALL DEFERRED", token).ConfigureAwait(false);
            Guid[] sessions = (await call.Sessions.Select(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)).ToArray();
            await AssimilateAsync(call, sessions).ConfigureAwait(false);
            await call.Projects.ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
            StoreIdentityRow identity = await call.Set<StoreIdentityRow>().SingleAsync(call.Token).ConfigureAwait(false);
            // Storing the operation id lets later row batches prove they belong to this import.
            identity.ImportOperationId = request.Arguments.OperationId;
            if (request.Arguments.AttachmentsFolder != null) { identity.AttachmentsFolder = request.Arguments.AttachmentsFolder; }
            await call.SaveAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private static async Task<byte[]> ImportRowsAsync(TranscriptStore store, string operation, Guid connection, ReadOnlyMemory<byte> body, CancellationToken token) {
        SessionRequest<ImportRowsArguments> request = SessionWire.Read<SessionRequest<ImportRowsArguments>>(body);
        return await store.ImportStepAsync(connection, request.AccountKey, false, false, token, call => ImportBatchAsync(call, request.Arguments)).ConfigureAwait(false);
    }

    private static async Task ImportBatchAsync(Call call, ImportRowsArguments args) {
        MemoryDbContext data = call.Data;
        Guid? importId = (await data.Set<StoreIdentityRow>().AsNoTracking().SingleAsync(call.Token).ConfigureAwait(false)).ImportOperationId;
        // Rejects batches from another or an ended import.
        if (importId != args.OperationId) { throw Fail.Invalid("The session import is not in progress."); }
        DbConnection connection = data.Database.GetDbConnection();
        DbTransaction transaction = data.Database.CurrentTransaction!.GetDbTransaction();
        foreach (IGrouping<Type, TranscriptRowDto> rows in args.Rows.GroupBy(dto => dto.GetType())) {
            // The batch is grouped by its DTO type; the table is that of the DTO's entity.
            Type type = RowMap.EntityType(rows.Key);
            IEntityType entity = data.Model.FindEntityType(type)!;
            StoreObjectIdentifier table = StoreObjectIdentifier.Table(entity.GetTableName()!, entity.GetSchema());
            IProperty[] columns = [.. entity.GetProperties()];
            bool history = type == typeof(HistoryNodeRow);
            // While private storage is prepared, history nodes and preview links need derived
            // queue rows, and the full-import setting is switched on around their insert.
            bool derive = call.Store.contexts.IsPrivatePrepared && (history || type == typeof(HistoryPreviewLinkRow));
            if (derive) { await SetFullImportAsync(connection, transaction, true, call.Token).ConfigureAwait(false); }
            DbCommand insert = connection.CreateCommand();
            try {
                insert.Transaction = transaction;
                // Inserts directly through one prepared command with positional parameters p0..pN
                // per mapped column, bypassing change tracking. The table name has its quotes
                // doubled.
                insert.CommandText = $"INSERT INTO \"{table.Name.Replace("\"", "\"\"")}\" ({string.Join(",", columns.Select(property => property.GetColumnName(table)))}) VALUES ({string.Join(",", columns.Select((_, value) => "@p" + value.ToString(CultureInfo.InvariantCulture)))});";
                for (int value = 0; value < columns.Length; value++) { insert.Parameters.Add(columns[value].GetRelationalTypeMapping().CreateParameter(insert, "p" + value.ToString(CultureInfo.InvariantCulture), null, columns[value].IsNullable)); }
                await insert.PrepareAsync(call.Token).ConfigureAwait(false);
                List<Guid>? nodes = derive ? [] : null; List<int>? positions = derive && !history ? [] : null;
                foreach (TranscriptRowDto dto0 in rows) {
                    // Imported sessions and projects are stamped with the importing account,
                    // whatever account the batch carried.
                    TranscriptRowDto dto = dto0 is SessionRowDto session ? session with { AccountKey = call.Account } : dto0 is ProjectRowDto project ? project with { AccountKey = call.Account } : dto0;
                    object value = RowMap.Entity(dto);
                    for (int ordinal = 0; ordinal < columns.Length; ordinal++) {
                        object? model = columns[ordinal].PropertyInfo!.GetValue(value);
                        // Values go through the column's provider converter when one exists, and
                        // null becomes DBNull.
                        insert.Parameters[ordinal].Value = columns[ordinal].GetRelationalTypeMapping().Converter is { } converter ? converter.ConvertToProvider(model) ?? DBNull.Value : model ?? DBNull.Value;
                    }
                    await insert.ExecuteNonQueryAsync(call.Token).ConfigureAwait(false);
                    if (derive) { nodes!.Add((Guid)value.GetType().GetProperty(history ? "Id" : "NodeId")!.GetValue(value)!); positions?.Add((int)value.GetType().GetProperty("Position")!.GetValue(value)!); }
                }
                if (derive) { await DeriveImportedGroupAsync(insert, history, nodes!, positions, call.Token).ConfigureAwait(false); await SetFullImportAsync(connection, transaction, false, call.Token).ConfigureAwait(false); }
            } finally { await insert.DisposeAsync(); }
        }
    }

    private static async Task SetFullImportAsync(DbConnection connection, DbTransaction transaction, bool on, CancellationToken token) {
        DbCommand command = connection.CreateCommand();
        try {
            command.Transaction = transaction;
            // The true argument makes set_config local to the current transaction, so the setting
            // ends with it.
            command.CommandText = on ? "SELECT set_config('taldenix.full_import', 'on', true);" : "SELECT set_config('taldenix.full_import', 'off', true);";
            await command.ExecuteScalarAsync(token).ConfigureAwait(false);
        } finally { await command.DisposeAsync(); }
    }

    private static async Task DeriveImportedGroupAsync(DbCommand inserted, bool history, List<Guid> nodes, List<int>? positions, CancellationToken token) {
        DbCommand command = inserted.Connection!.CreateCommand();
        try {
            command.Transaction = inserted.Transaction;
            // History nodes of the listed roles are queued for indexing. Preview links are queued
            // as attachments, and an existing (nodeid, position) pair is skipped. Ordinality keeps
            // the import order.
            command.CommandText = history
                ? "INSERT INTO index_items(Kind,MessageId,SourceId,State) SELECT 0,n.Id,(SELECT TranscriptSourceId FROM store_identity),0 FROM unnest(@nodes) WITH ORDINALITY AS i(NodeId,Ordinal) JOIN history_nodes n ON n.Id=i.NodeId WHERE n.Role IN ('user','assistant','tool','tool-call') ORDER BY i.Ordinal;"
                : "INSERT INTO attachment_queue(NodeId,Position) SELECT i.NodeId,i.Position FROM unnest(@nodes,@positions) WITH ORDINALITY AS i(NodeId,Position,Ordinal) ORDER BY i.Ordinal ON CONFLICT (nodeid,position) DO NOTHING;";
            Parameter(command, "nodes", nodes.ToArray());
            if (positions != null) { Parameter(command, "positions", positions.ToArray()); }
            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        } finally { await command.DisposeAsync(); }
    }

    private static async Task<byte[]> ImportCompleteAsync(TranscriptStore store, string operation, Guid connection, ReadOnlyMemory<byte> body, CancellationToken token) {
        SessionRequest<ImportCompleteArguments> request = SessionWire.Read<SessionRequest<ImportCompleteArguments>>(body);
        return await store.ImportStepAsync(connection, request.AccountKey, false, true, token, async call => {
            // The summaries the importer worked out for the imported sessions, written once their
            // session rows stand.
            foreach (UsageSummaryRowDto summary in request.Arguments.Summaries)
                call.Set<UsageSummaryRow>().Add(RowMap.Entity<UsageSummaryRow>(summary));
            await call.SaveAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one import step under the import's gate. A failure or the complete step ends the
    /// import, and only a successful complete step commits.
    /// </summary>
    private async Task<byte[]> ImportStepAsync(Guid connection, string account, bool begin, bool complete, CancellationToken token, Func<Call, Task> step) {
        if (!imports.TryGetValue(connection, out Guid id) || !held.TryGetValue(id, out HeldTransaction? import)) {
            return Reply<NoResult>(null, new SessionError(SessionErrorKind.NotFound, "The session import is not in progress."));
        }
        bool end = false; bool commit = false;
        await import.Gate.WaitAsync(token).ConfigureAwait(false);
        byte[] reply;
        try {
            import.Data.ChangeTracker.Clear();
            Call call = new(import.Data, account, this, connection, token) { Writing = true, DeriveImportDeleteIndexes = begin && contexts.IsPrivatePrepared };
            try { await step(call).ConfigureAwait(false); reply = Reply(new NoResult(), null); end = commit = complete; }
            catch (SessionFailure failure) { reply = Reply<NoResult>(null, failure.Error); end = true; }
            catch { end = true; throw; }
        } finally {
            import.Gate.Release();
            // The import is ended after the gate is released, because EndImportAsync waits on the
            // same gate.
            if (end) { await EndImportAsync(connection, commit).ConfigureAwait(false); }
        }
        // The indexing callback runs only after a committed completion.
        if (complete && end) { Indexed?.Invoke(); }
        return reply;
    }

    private async Task EndImportAsync(Guid connection, bool commit) {
        if (!imports.TryRemove(connection, out Guid id) || !held.TryRemove(id, out HeldTransaction? import)) { return; }
        // Waits for any running step to finish before the transaction is disposed. Removing both
        // map entries first keeps new steps out.
        await import.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        await import.DisposeAsync(commit).ConfigureAwait(false);
    }
}
