/*
 * Creates and edits memory records, each through a MutateAsync call that carries the request's
 * mutation id and its serialized JSON. SaveAsync inserts a record at revision 1 together with a
 * Pending index item. UpdateAsync replaces title and text only when the stored revision equals the
 * expected one, then drops the item's chunks and names and returns it to Pending. ResolveAsync
 * looks up an earlier mutation by id.
 */
using System.Text.Json;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Storage;
using Npgsql;

namespace Taldenix.Search.Service.Records;

internal sealed class MemoryRecords
{
    private Storage.StoreDatabase database;

    public MemoryRecords(Storage.StoreDatabase database)
    {
        this.database = database;
    }

    internal Task<StorageReply<MemoryWriteResult>> SaveAsync(MemorySave save, CancellationToken token) =>
        database.MutateAsync(save.MutationId, JsonSerializer.SerializeToUtf8Bytes(save, SearchJson.Options), async db =>
        {
            // Validation runs inside the mutation callback, so a blank field fails the mutation
            // before anything is written.
            Validate(save.AccountKey, save.Title, save.Text);
            var id = Guid.NewGuid();
            // The same tick value is used for both CreatedTicks and UpdatedTicks on a new record.
            var now = DateTimeOffset.UtcNow.UtcTicks;
            await db.ExecuteAsync(@"INSERT INTO records(Id, Kind, AccountKey, Title, Text, Revision, CreatedTicks, UpdatedTicks)
VALUES(@p0, 'memory', @p1, @p2, @p3, 1, @p4, @p4)", id,
                save.AccountKey, save.Title, save.Text, now).ConfigureAwait(false);
            // The index item takes its SourceId from store_identity's TranscriptSourceId and
            // starts Pending, matching the returned coverage.
            await db.ExecuteAsync(@"INSERT INTO index_items(Kind, RecordId, SourceId, State) VALUES(@p1, @p0, (SELECT TranscriptSourceId FROM store_identity), @p2)",
                id, IndexWorker.MemoryKind, IndexWorker.Pending).ConfigureAwait(false);
            db.SearchChanged = true;
            return new MemoryWriteResult(id, 1, CoverageState.Pending);
        }, token);

    internal Task<StorageReply<MemoryWriteResult>> UpdateAsync(MemoryUpdate update, CancellationToken token) =>
        database.MutateAsync(update.MutationId, JsonSerializer.SerializeToUtf8Bytes(update, SearchJson.Options), async db =>
        {
            Validate(update.AccountKey, update.Title, update.Text);
            // checked makes an ExpectedRevision at long.MaxValue throw instead of wrapping. For
            // example, an expected revision of 3 writes 4, but only if the row still holds 3.
            var revision = checked(update.ExpectedRevision + 1);
            // The WHERE clause also requires kind memory and the same account. A missing id,
            // another account's memory or a moved revision all leave zero rows changed, and all
            // three are reported as the same conflict.
            var changed = await db.ExecuteAsync(@"UPDATE records SET Title = @p2, Text = @p3, Revision = @p4, UpdatedTicks = @p5
WHERE Id = @p0 AND Kind = 'memory' AND AccountKey = @p1 AND Revision = @p6",
                update.MemoryId, update.AccountKey, update.Title, update.Text, revision,
                DateTimeOffset.UtcNow.UtcTicks, update.ExpectedRevision).ConfigureAwait(false);
            if (changed == 0)
            {
                throw new StorageFailure(new StorageError(StorageErrorKind.Conflict, ConflictMessage, "expectedRevision"));
            }

            // Chunks and names of the memory's index item are removed so nothing from the previous
            // text remains searchable before reindexing.
            await db.ExecuteAsync("DELETE FROM index_chunks WHERE ItemId = (SELECT Id FROM index_items WHERE RecordId = @p0)",
                update.MemoryId).ConfigureAwait(false);
            await db.ExecuteAsync("DELETE FROM index_names WHERE itemid = (SELECT Id FROM index_items WHERE RecordId = @p0)",
                update.MemoryId).ConfigureAwait(false);
            await db.ExecuteAsync("UPDATE index_items SET State = @p1, Reason = NULL WHERE RecordId = @p0",
                update.MemoryId, IndexWorker.Pending).ConfigureAwait(false);
            db.SearchChanged = true;
            return new MemoryWriteResult(update.MemoryId, revision, CoverageState.Pending);
        }, token);

    // Reports the outcome of an earlier mutation by its id.
    internal Task<StorageReply<MutationOutcome>> ResolveAsync(Guid mutationId, CancellationToken token) =>
        database.ResolveAsync(mutationId, token);

    /// <summary>
    /// This message is returned with a Conflict error pointing at expectedRevision.
    /// </summary>
    internal const string ConflictMessage = "The memory changed before this update completed. Search for it again before updating.";

    /// <summary>
    /// Null, empty or whitespace-only values fail. No length limit is applied here.
    /// </summary>
    private static void Validate(string accountKey, string title, string text)
    {
        Errors.Require(!string.IsNullOrWhiteSpace(accountKey), "accountKey");
        Errors.Require(!string.IsNullOrWhiteSpace(title), "title");
        Errors.Require(!string.IsNullOrWhiteSpace(text), "text");
    }
}
