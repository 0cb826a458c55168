/*
 * Writes an account's transcript rows to a staging file as length-prefixed pages, serves those
 * pages back by byte offset, and deletes the file on release. ExportAsync walks ExportOrder,
 * streams each type's rows from AccountRows, maps them to DTOs and cuts pages by row count or
 * estimated size. It then records the file in the shared exports map under the calling connection.
 * ExportReadAsync and ExportReleaseAsync act only when the export's owner is the requesting
 * connection. Call carries the context, account, connection and token for one request, and
 * HeldTransaction pairs a context with its transaction and ends both together.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static readonly IReadOnlyDictionary<string, Entry> Handlers = Build();
    /// <summary>
    /// Fixes the order in which entity types appear in an export file and the entity label for each
    /// type; EntityOfTable searches the same list to turn table names into labels.
    /// </summary>
    private static readonly (Type Type, string Entity)[] ExportOrder =
    [
        (typeof(ProjectRow), "projects"),
        (typeof(SessionRow), "sessions"),
        (typeof(WorkerTurnRow), "workerTurns"),
        (typeof(SessionResumeRow), "sessionResume"),
        (typeof(ExecutionContextRow), "executionContexts"),
        (typeof(ContextDeltaRow), "contextDeltas"),
        (typeof(ContextDeltaEntryRow), "contextDeltaEntries"),
        (typeof(ContextCheckpointRow), "contextCheckpoints"),
        (typeof(NativeContextCheckpointRow), "nativeContextCheckpoints"),
        (typeof(ContextReplacementRow), "contextReplacements"),
        (typeof(ForkBoundaryRow), "forkBoundaries"),
        (typeof(ChatMessageRow), "chatMessages"),
        (typeof(ModelResponseRow), "modelResponses"),
        (typeof(ToolResultPayloadRow), "toolResultPayloads"),
        (typeof(ToolResultRow), "toolResults"),
        (typeof(ToolProjectionRow), "toolProjections"),
        (typeof(HistoryNodeRow), "historyNodes"),
        (typeof(InputDeliveryRow), "inputDeliveries"),
        (typeof(InputAttachmentRow), "inputAttachments"),
        (typeof(PromptQueueRow), "queuedPrompts"),
        (typeof(ConversationMessageRow), "conversationMessages"),
        (typeof(HumanQuestionRow), "humanQuestions"),
        (typeof(PreviewRecordRow), "attachmentPreviews"),
        (typeof(PendingPreviewLinkRow), "pendingPreviewLinks"),
        (typeof(HistoryPreviewLinkRow), "historyPreviewLinks"),
        (typeof(WorkerTurnPreviewLinkRow), "workerTurnPreviewLinks"),
        (typeof(ContextMediaRow), "contextMedia"),
        (typeof(ContextPromptOriginalRow), "contextPromptOriginals"),
        (typeof(UsageOperationRow), "usageOperations"),
        (typeof(UsageReceiptRow), "usageReceipts")
    ];
    /// <summary>
    /// Resolved once by reflection as a static non-public method of this class; the null-forgiving
    /// operator only silences the warning, so a failed lookup leaves null here.
    /// </summary>
    private static readonly MethodInfo OrderByKeyMethod =
        typeof(TranscriptStore).GetMethod(nameof(OrderByKey), BindingFlags.Static | BindingFlags.NonPublic)!;

    /// <summary>
    /// Asks the current model for each listed type's table name and returns the first ordinal
    /// match's label. A type missing from the model yields a null name that never matches. An
    /// unknown table comes back unchanged, so a caller always gets a string.
    /// </summary>
    private static string EntityOfTable(Call call, string table)
    {
        foreach (var row in ExportOrder)
        {
            var type = call.Data.Model.FindEntityType(row.Type);
            if (string.Equals(type?.GetTableName(), table, StringComparison.Ordinal))
                return row.Entity;
        }
        return table;
    }

    private static async Task<ExportResult> ExportAsync(Call call, NoArguments none)
    {
        // One id names both the staging file and the exports key that readers later pass back.
        var id = Guid.NewGuid();
        Directory.CreateDirectory(call.Store.stagingPath);
        var path = Path.Combine(call.Store.stagingPath, $"session-export-{id:N}");
        // CreateNew throws rather than overwrite an existing file, and FileShare.None keeps other
        // opens out until the file is closed.
        await using (var file = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            65536,
            FileOptions.Asynchronous))
        {
            foreach (var row in ExportOrder)
            {
                // A fresh page per type means no page mixes rows of two entity types.
                var page = new List<TranscriptRowDto>(PageRows);
                var bytes = 0L;
                await foreach (var entity in AccountRows(call, row.Type)
                    .AsAsyncEnumerable().WithCancellation(call.Token).ConfigureAwait(false))
                {
                    var dto = RowMap.Dto(entity);
                    page.Add(dto);
                    bytes += RowBytes(dto);
                    // The size check runs after the row is added, so a row whose estimate alone
                    // reaches PageBytes is flushed at once, as a one-row page when the page was
                    // empty.
                    if (page.Count >= PageRows || bytes >= PageBytes)
                    {
                        await WritePageAsync(file, page, call.Token).ConfigureAwait(false);
                        page.Clear(); bytes = 0;
                    }
                }
                // Writes the remaining partial page; a type with no rows adds nothing to the file.
                if (page.Count > 0)
                    await WritePageAsync(file, page, call.Token).ConfigureAwait(false);
            }
        }
        // The export is registered only after the stream is closed, so the reported length and any
        // later reads see the whole file.
        call.Store.exports[id] = (call.Connection, path);
        return new ExportResult(id, new FileInfo(path).Length);
    }

    /// <summary>
    /// Estimates a row's size from its payload field for types that carry one, and charges a flat
    /// 256 for any other row; a preview without Png counts as 0.
    /// </summary>
    private static long RowBytes(TranscriptRowDto row) => row switch
    {
        ContextDeltaRowDto value => value.Header.Length,
        ContextDeltaEntryRowDto value => value.Data.Length,
        InputAttachmentRowDto value => value.Data.Length,
        ContextMediaRowDto value => value.Data.Length,
        ContextPromptOriginalRowDto value => value.Content.Length,
        PreviewRecordRowDto value => value.Png?.Length ?? 0,
        _ => 256
    };

    private static async Task WritePageAsync(
        FileStream file,
        List<TranscriptRowDto> rows,
        CancellationToken token)
    {
        // Each page is framed as a 4-byte little-endian length followed by the body; a 1000-byte
        // body is preceded by E8 03 00 00. ExportReadAsync reads the same frame back.
        var body = SessionWire.Write(new ExportPageRows(rows));
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, checked((uint)body.Length));
        await file.WriteAsync(length, token).ConfigureAwait(false);
        await file.WriteAsync(body, token).ConfigureAwait(false);
    }

    private static async Task<byte[]> ExportReadAsync(
        TranscriptStore store,
        string operation,
        Guid connection,
        ReadOnlyMemory<byte> body,
        CancellationToken token)
    {
        var arguments = SessionWire.Read<SessionRequest<ExportReadArguments>>(body).Arguments;
        // An unknown id and an id owned by another connection get the same NotFound reply.
        if (!store.exports.TryGetValue(arguments.ExportId, out var export) || export.Owner != connection)
            return Reply(default(ExportPage), new SessionError(SessionErrorKind.NotFound,
                "The session export does not exist."));
        await using var file = new FileStream(
            export.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.Asynchronous);
        // An offset before the start or at or past the end gives an empty page with no next
        // offset, not an error. Offsets must come from an earlier next value, because the bytes at
        // any other position would be read as a length prefix.
        if (arguments.Offset < 0 || arguments.Offset >= file.Length)
            return Reply(new ExportPage([], null), default(SessionError?));
        file.Position = arguments.Offset;
        var prefix = new byte[4];
        await file.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
        var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        var page = new byte[length];
        await file.ReadExactlyAsync(page, token).ConfigureAwait(false);
        // Next is the position just past this page, or null at end of file; with a first page of
        // 1000 bytes, reading offset 0 returns next 1004.
        var next = file.Position < file.Length ? file.Position : (long?)null;
        return Reply(new ExportPage(
            SessionWire.Read<ExportPageRows>(page).Rows,
            next), default(SessionError?));
    }

    private static Task<byte[]> ExportReleaseAsync(
        TranscriptStore store,
        string operation,
        Guid connection,
        ReadOnlyMemory<byte> body,
        CancellationToken token)
    {
        var id = SessionWire.Read<SessionRequest<ExportReleaseArguments>>(body).Arguments.ExportId;
        // TryRemove lets only one caller delete the file when two releases race. An unknown or
        // foreign id still gets a success reply.
        if (store.exports.TryGetValue(id, out var export) && export.Owner == connection &&
            store.exports.TryRemove(id, out _))
            File.Delete(export.Path);
        return Task.FromResult(Reply(new NoResult(), default(SessionError?)));
    }

    private void ReleaseExports(Guid connectionId)
    {
        // Iterates a snapshot, so removing entries during the loop does not disturb enumeration;
        // only the given connection's exports are removed.
        foreach (var (id, export) in exports.ToArray())
            if (export.Owner == connectionId && exports.TryRemove(id, out _))
                File.Delete(export.Path);
    }

    private readonly record struct Entry(Handler Run, ServiceRequestClass Class);
    /// <summary>
    /// Keeps a connection's open context and transaction together. Gate admits one holder at a
    /// time.
    /// </summary>
    private sealed class HeldTransaction
    {
        public HeldTransaction(Guid connectionId, MemoryDbContext data, WriteTransaction transaction)
        {
            ConnectionId = connectionId;
            Data = data;
            this.transaction = transaction;
            Gate = new SemaphoreSlim(1, 1);
        }
        private readonly WriteTransaction transaction;
        internal Guid ConnectionId { get; }
        internal MemoryDbContext Data { get; }
        internal SemaphoreSlim Gate { get; }
        internal bool IndexChanged { get; set; }
        /// <summary>
        /// Commit and rollback ignore cancellation. The finally block disposes the transaction and
        /// then the context even when commit or rollback throws.
        /// </summary>
        internal async Task DisposeAsync(bool commit)
        {
            try
            {
                if (commit) await transaction.Transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                else await transaction.Transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
                await Data.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Disposing this wrapper disposes the inner transaction without committing it.
    /// </summary>
    private sealed class WriteTransaction : IAsyncDisposable
    {
        private readonly IDbContextTransaction transaction;
        public WriteTransaction(IDbContextTransaction transaction) => this.transaction = transaction;
        internal IDbContextTransaction Transaction => transaction;
        public ValueTask DisposeAsync() => transaction.DisposeAsync();
    }
    internal sealed partial class Call(MemoryDbContext data, string account, TranscriptStore store, Guid connection,
        CancellationToken token)
    {
        private bool accountLocked;
        internal MemoryDbContext Data { get; } = data;
        internal string Account { get; } = account;
        internal TranscriptStore Store { get; } = store;
        internal Guid Connection { get; } = connection;
        internal CancellationToken Token { get; } = token;
        internal bool IndexChanged { get; set; }
        internal bool DeriveImportDeleteIndexes { get; init; }
        internal bool Writing { get; init; }
        /// <summary>
        /// Sessions and Projects filter by AccountKey, so lookups through them stay within the
        /// account; Set&lt;TEntity&gt; applies no such filter.
        /// </summary>
        internal IQueryable<SessionRow> Sessions => Data.Set<SessionRow>().Where(row => row.AccountKey == Account);
        internal IQueryable<ProjectRow> Projects => Data.Set<ProjectRow>().Where(row => row.AccountKey == Account);
        internal DbSet<TEntity> Set<TEntity>() where TEntity : class => Data.Set<TEntity>();
        internal async Task<SessionRow> OwnerAsync(Guid id, string missing)
        {
            // SingleOrDefaultAsync throws when more than one row matches; no match becomes
            // Fail.NotFound carrying the caller's message.
            var row = await Sessions.SingleOrDefaultAsync(entity => entity.Id == id, Token).ConfigureAwait(false);
            return row ?? throw Fail.NotFound(missing);
        }
        /// <summary>
        /// Ids with no matching session in the account are left out of the result without error.
        /// </summary>
        internal async Task<List<SessionRow>> SessionsAsync(IReadOnlyCollection<Guid> ids) =>
            await Sessions.Where(row => ids.Contains(row.Id)).ToListAsync(Token).ConfigureAwait(false);
        /// <summary>
        /// Saves pending changes with the request's token, so cancelling the request can abort the
        /// save.
        /// </summary>
        internal Task SaveAsync() => Data.SaveChangesAsync(Token);
    }
}
