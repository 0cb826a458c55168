/*
 * Attaches a media transcript to a stored file record, or clears it, inside a database mutation
 * keyed by the change's mutation id and serialized content. SetAsync finds the file row through
 * FindAsync, checks that the caller's account may see it, and checks that the transcript's hash
 * matches the file. It then writes the transcript JSON, deletes the file's indexed chunks, puts
 * its index items back into the Pending state and flags search as changed. FindAsync chooses one
 * of three lookups from the address fields that are set.
 */
using System.Text.Json;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Storage;
using Npgsql;

namespace Taldenix.Search.Service.Records;

internal sealed class FileTranscripts
{
    private Storage.StoreDatabase database;

    public FileTranscripts(StoreDatabase database)
    {
        this.database = database;
    }

    internal Task<StorageReply<FileTranscriptResult>> SetAsync(
        FileTranscriptChange change, CancellationToken token) =>
        database.MutateAsync(change.MutationId,
            JsonSerializer.SerializeToUtf8Bytes(change, SearchJson.Options), async db =>
        {
            // The same "file" field is reported when the address is missing, matches no row, or is
            // not eligible for the account.
            Errors.Require(change.File != null, "file");
            var file = await FindAsync(db, change.File!).ConfigureAwait(false);
            Errors.Require(file != null, "file");
            var recordId = file!.Id("RecordId");
            // A row with a RepositoryId is checked as a Git file. The reference carries Guid.Empty
            // because only the kind and record id are given here.
            var refKind = file["RepositoryId"] != null ? SearchItemKind.GitFile : SearchItemKind.File;
            Errors.Require(await ContentReader.EligibleAsync(db, change.AccountKey,
                new IndexedContentReference(Guid.Empty, refKind, recordId)).ConfigureAwait(false),
                "file");
            // A null transcript clears the column, so only a non-null one is checked against the
            // file hash, without regard to letter case.
            if (change.Transcript != null)
            {
                Errors.Require(string.Equals(change.Transcript.MediaSha256, file.Text("Sha256"), StringComparison.OrdinalIgnoreCase),
                    "mediaSha256");
            }

            await db.ExecuteAsync("UPDATE files SET Transcript = @p1 WHERE RecordId = @p0", recordId,
                change.Transcript == null ? null :
                System.Text.Json.JsonSerializer.Serialize(change.Transcript, SearchJson.Options)).ConfigureAwait(false);
            // Old chunks are deleted so no text from the previous transcript stays indexed, and
            // each index item for the record returns to Pending with its reason cleared. This
            // matches the Pending coverage returned below.
            await db.ExecuteAsync("DELETE FROM index_chunks WHERE ItemId IN (SELECT Id FROM index_items WHERE RecordId = @p0)",
                recordId).ConfigureAwait(false);
            await db.ExecuteAsync("UPDATE index_items SET State = @p1, Reason = NULL WHERE RecordId = @p0",
                recordId, IndexWorker.Pending).ConfigureAwait(false);
            db.SearchChanged = true;
            return new FileTranscriptResult(recordId, CoverageState.Pending);
        }, token);

    // A file may exist only as a Git object, so a transcript can also target a blob
    // by repository, relative path and object id.
    private static Task<StoreRow?> FindAsync(StoreTransaction db, FileAddress address)
    {
        // An absolute Path is used only when neither repository nor worktree is given. The digest
        // comparison narrows the rows, and the exact Path comparison still decides the match.
        if (address is { Path: { } path, RepositoryId: null, WorktreeId: null })
        {
            return db.OneAsync("SELECT RecordId, RepositoryId, Sha256 FROM files " +
                "WHERE memory.path_digest(Path) = memory.path_digest(@p0) AND Path = @p0 AND WorktreeId IS NULL", path);
        }
        // A Path combined with a repository or worktree, or a null address, finds nothing.
        if (address is null or { Path: not null })
        {
            return Task.FromResult<StoreRow?>(null);
        }
        if (address.WorktreeId is { } worktree && address.RelativePath is { } relative)
        {
            return db.OneAsync("SELECT RecordId, RepositoryId, Sha256 FROM files " +
                "WHERE WorktreeId = @p0 AND memory.path_digest(RelativePath) = memory.path_digest(@p1) AND RelativePath = @p1", worktree, relative);
        }
        // An unmaterialized blob needs all three of repository, relative path and object id. For
        // example, a repository and path without GitObjectId fall through to the null result.
        if (address.RepositoryId is { } repository && address.RelativePath is { } unmaterialized
            && address.GitObjectId is { } blob)
        {
            return db.OneAsync("SELECT RecordId, RepositoryId, Sha256 FROM files " +
                "WHERE RepositoryId = @p0 AND memory.path_digest(RelativePath) = memory.path_digest(@p1) AND RelativePath = @p1 AND GitObjectId = @p2",
                repository, unmaterialized, blob);
        }
        return Task.FromResult<StoreRow?>(null);
    }
}
