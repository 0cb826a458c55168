/*
 * Keeps the stored index of one registered source in step with what was found on disk: plain
 * files, plus git repositories, branches, worktrees and the file versions they hold. Read methods
 * open a read connection and map rows into small records. Every source write goes through
 * WriteAsync, which runs the change in one write transaction only while the stored Revision still
 * matches the snapshot. When a git-held file that message_attachments refers to stops being held,
 * the Detach helpers either move its attachments onto an existing plain file at its original path
 * or turn the record back into that plain file.
 */
using Taldenix.Common.Git;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Storage;
namespace Taldenix.Search.Service.Sources;
internal sealed class SourceWrites(StoreDatabase database)
{
    /// <summary>
    /// Correlated subquery that needs the outer files alias f: it takes the preview's SourcePath,
    /// falling back to SnapshotPath, from the first attachment row the join returns for that file.
    /// </summary>
    private const string OriginalSql = "(SELECT COALESCE(p.SourcePath,p.SnapshotPath) FROM message_attachments a JOIN preview_records p ON p.Id=a.PreviewId\n    WHERE a.FileId=f.RecordId LIMIT 1)";
    /// <summary>
    /// Returns the source's plain files (not tied to a repository or worktree) whose Path lies
    /// under directory, using a half-open range on Path rather than a LIKE pattern.
    /// </summary>
    internal async Task<IReadOnlyList<StoredFile>> PlainFilesUnderAsync(Guid sourceId, string directory, CancellationToken token)
    {
        // Forcing a trailing separator keeps a sibling such as "/data/logs2" out of a query for
        // "/data/logs", and also leaves the directory's own row out.
        var directorySeparator = directory.EndsWith(Path.DirectorySeparatorChar) ? directory : directory + Path.DirectorySeparatorChar;
        // The upper bound swaps the trailing separator for the next character: "/data/" gives
        // "/data0", because '/'+1 is '0'. Under ordinal ordering, [p1, p2) holds exactly the paths
        // that start with p1.
        var end = directorySeparator[..^1] + (char)(Path.DirectorySeparatorChar + 1);
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync(
            """
SELECT Path, ByteLength, ModifiedTicks, Missing FROM files
WHERE Path IS NOT NULL AND WorktreeId IS NULL AND Path >= @p1 AND Path < @p2
  AND SourceId = @p0 AND RepositoryId IS NULL
""", sourceId, directorySeparator, end).ConfigureAwait(false)).Select(row => new StoredFile(
            row.Text("Path"),
            row.Number("ByteLength"),
            row["ModifiedTicks"] as long?,
            row.Flag("Missing"))).ToArray();
    }
    /// <summary>
    /// Lists every plain file path the source owns, including rows flagged Missing.
    /// </summary>
    internal async Task<IReadOnlyList<string>> PlainPathsAsync(Guid sourceId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync("SELECT Path FROM files WHERE SourceId=@p0 AND RepositoryId IS NULL AND Path IS NOT NULL", sourceId)
            .ConfigureAwait(false)).Select(row => row.Text("Path")).ToArray();
    }
    /// <summary>
    /// Lists the source's repositories with their common directories.
    /// </summary>
    internal async Task<IReadOnlyList<KnownRepository>> RepositoriesAsync(Guid sourceId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync("SELECT Id,CommonDirectory FROM git_repositories WHERE SourceId=@p0", sourceId).ConfigureAwait(false))
            .Select(row => new KnownRepository(row.Id("Id"), row.Text("CommonDirectory"))).ToArray();
    }
    /// <summary>
    /// Branches carry no SourceId of their own, so the join through git_repositories scopes them to
    /// the source.
    /// </summary>
    internal async Task<IReadOnlyList<KnownBranch>> BranchesAsync(Guid sourceId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync(
            """
SELECT b.Id,b.RepositoryId,b.RefName FROM git_branches b JOIN git_repositories r ON r.Id=b.RepositoryId WHERE r.SourceId=@p0
""", sourceId).ConfigureAwait(false)).Select(row => new KnownBranch(row.Id("Id"), row.Id("RepositoryId"), row.Text("RefName"))).ToArray();
    }
    /// <summary>
    /// Worktrees are scoped to the source through their repository, the same way branches are.
    /// </summary>
    internal async Task<IReadOnlyList<KnownWorktree>> WorktreesAsync(Guid sourceId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync(
            """
SELECT w.Id,w.RepositoryId,w.Path FROM git_worktrees w JOIN git_repositories r ON r.Id=w.RepositoryId WHERE r.SourceId=@p0
""", sourceId).ConfigureAwait(false)).Select(row => new KnownWorktree(row.Id("Id"), row.Id("RepositoryId"), row.Text("Path"))).ToArray();
    }
    /// <summary>
    /// Maps each relative path linked to the worktree to its stored record. The ordinal comparer
    /// keeps paths that differ only by case apart, and if two linked files share a path, the row
    /// read last wins.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, StoredLink>> WorktreeLinksAsync(Guid worktreeId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        var links = new Dictionary<string, StoredLink>(StringComparer.Ordinal);
        foreach (var row in await db.RowsAsync(
            """
SELECT f.RelativePath, f.RecordId, f.GitObjectId, f.ByteLength, f.ModifiedTicks
FROM worktree_files w JOIN files f ON f.RecordId = w.FileId WHERE w.WorktreeId = @p0
""", worktreeId).ConfigureAwait(false))
            links[row.Text("RelativePath")] = new StoredLink(
                row.Id("RecordId"), row.Text("GitObjectId"), row.Number("ByteLength"), row["ModifiedTicks"] as long?);
        return links;
    }
    /// <summary>
    /// Returns every (relative path, object id) pair stored for the repository. Uncommitted
    /// worktree files are inserted with no GitObjectId, so they are excluded.
    /// </summary>
    internal async Task<IReadOnlySet<(string RelativePath, string ObjectId)>> CommittedVersionsAsync(Guid repositoryId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync("SELECT RelativePath, GitObjectId FROM files WHERE RepositoryId = @p0 AND GitObjectId IS NOT NULL", repositoryId)
            .ConfigureAwait(false)).Select(row => (row.Text("RelativePath"), row.Text("GitObjectId"))).ToHashSet();
    }
    internal async Task<(Guid RecordId, string Sha256)?> CommittedVersionAsync(
        Guid repositoryId, string relativePath, string objectId, CancellationToken token)
    {
        // Same lookup as CommittedAsync: the exact path comparison keeps entries whose
        // names differ only by case apart.
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        var row = await db.OneAsync(
            """
SELECT RecordId, Sha256 FROM files WHERE RepositoryId = @p0 AND memory.path_digest(RelativePath) = memory.path_digest(@p1) AND RelativePath = @p1 AND GitObjectId = @p2
""", repositoryId, relativePath, objectId).ConfigureAwait(false);
        // A missing version yields null rather than an exception, so callers can decide whether to
        // add it.
        return row is null ? null : (row.Id("RecordId"), row.Text("Sha256"));
    }
    /// <summary>
    /// Lists the relative paths of all file versions that the branch currently holds through
    /// file_commits.
    /// </summary>
    internal async Task<IReadOnlyList<string>> BranchPathsAsync(Guid branchId, CancellationToken token)
    {
        await using var db = await database.ReadAsync(token).ConfigureAwait(false);
        return (await db.RowsAsync("SELECT f.RelativePath FROM file_commits c JOIN files f ON f.RecordId=c.FileId WHERE c.BranchId=@p0", branchId).ConfigureAwait(false))
            .Select(row => row.Text("RelativePath")).ToArray();
    }
    /// <summary>
    /// Upserts one plain file. The lookup matches the locator across all sources (only worktree
    /// copies are excluded), so a record left with no owner is reclaimed instead of duplicated.
    /// </summary>
    internal Task PlainFileAsync(SourceSnapshot source, CapturedFile file, CancellationToken token) => WriteAsync(source, async db =>
    {
        var sourceId = source.Registration.SourceId;
        var existing = await db.OneAsync(
            "SELECT RecordId,SourceId,Sha256,Missing FROM files WHERE memory.path_digest(Path)=memory.path_digest(@p0) AND Path=@p0 AND WorktreeId IS NULL",
            file.Locator).ConfigureAwait(false);
        if (existing is null)
        {
            await FileRecords.InsertAsync(db, new FileLocation(sourceId, file.Locator, file.RelativePath, null, null, null),
                Path.GetFileName(file.Locator), file).ConfigureAwait(false);
            return;
        }
        var record = existing.Id("RecordId");
        // Only an unowned record is moved into this source; a record still owned by another source
        // keeps its owner.
        if (existing.OptionalId("SourceId") is null) await FileRecords.MoveAsync(db, record, sourceId).ConfigureAwait(false);
        // Content is rewritten when the hash changed or the record was flagged Missing. Otherwise
        // only size and modification time are refreshed.
        if (existing.Text("Sha256") != file.Sha256 || existing.Flag("Missing"))
            await FileRecords.ReplaceContentAsync(db, record, file).ConfigureAwait(false);
        else await db.ExecuteAsync("UPDATE files SET ByteLength=@p1,ModifiedTicks=@p2 WHERE RecordId=@p0", record, file.ByteLength, file.ModifiedTicks).ConfigureAwait(false);
    }, token);
    /// <summary>
    /// Handles a plain file that is no longer seen. With missing set, the record is kept through
    /// LostAsync. Otherwise a record that LinkedAsync reports as linked is moved to no source, and
    /// any other record is deleted.
    /// </summary>
    internal Task PlainGoneAsync(SourceSnapshot source, string path, bool missing, CancellationToken token) => WriteAsync(source, async db =>
    {
        var existing = await db.OneAsync(
            "SELECT RecordId FROM files WHERE memory.path_digest(Path)=memory.path_digest(@p0) AND Path=@p0 AND WorktreeId IS NULL AND SourceId=@p1",
            path, source.Registration.SourceId).ConfigureAwait(false);
        if (existing is null) return;
        var record = existing.Id("RecordId");
        if (missing) await FileRecords.LostAsync(db, record).ConfigureAwait(false);
        else if (await FileRecords.LinkedAsync(db, record).ConfigureAwait(false)) await FileRecords.MoveAsync(db, record, null).ConfigureAwait(false);
        else await db.ExecuteAsync("DELETE FROM records WHERE Id=@p0", record).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// On a repeated id, only ObjectFormat is updated; SourceId and CommonDirectory keep their
    /// first values.
    /// </summary>
    internal Task RepositoryAsync(SourceSnapshot source, Guid repositoryId, string commonDirectory, string objectFormat, CancellationToken token) => WriteAsync(source, db =>
        db.ExecuteAsync("INSERT INTO git_repositories(Id,SourceId,CommonDirectory,ObjectFormat) VALUES(@p0,@p1,@p2,@p3)\nON CONFLICT(Id) DO UPDATE SET ObjectFormat=excluded.ObjectFormat", repositoryId, source.Registration.SourceId, commonDirectory, objectFormat), token);
    /// <summary>
    /// Inserts the branch with no commit, and an existing branch is left untouched, RefName
    /// included. BranchHeadAsync is what sets CommitId.
    /// </summary>
    internal Task BranchAsync(SourceSnapshot source, Guid branchId, Guid repositoryId, string refName, CancellationToken token) => WriteAsync(source, db =>
        db.ExecuteAsync("INSERT INTO git_branches(Id,RepositoryId,RefName,CommitId) VALUES(@p0,@p1,@p2,NULL) ON CONFLICT(Id) DO NOTHING", branchId, repositoryId, refName), token);
    /// <summary>
    /// On a repeated id, the worktree's branch and commit are updated but its Path is not.
    /// </summary>
    internal Task WorktreeAsync(SourceSnapshot source, Guid worktreeId, Guid repositoryId, string path, Guid? branchId, string commitId, CancellationToken token) => WriteAsync(source, db =>
        db.ExecuteAsync("INSERT INTO git_worktrees(Id,RepositoryId,Path,BranchId,CommitId) VALUES(@p0,@p1,@p2,@p3,@p4)\nON CONFLICT(Id) DO UPDATE SET BranchId=excluded.BranchId,CommitId=excluded.CommitId", worktreeId, repositoryId, path, branchId, commitId), token);
    /// <summary>
    /// Stores one committed version, reusing the record when the repository already has the same
    /// path and object id.
    /// </summary>
    internal Task AddCommittedVersionAsync(SourceSnapshot source, Guid repositoryId, CommittedFile file, CancellationToken token) =>
        WriteAsync(source, db => CommittedAsync(db, source.Registration.SourceId, repositoryId, file), token);
    /// <summary>
    /// Moves a branch to a new commit and makes its file_commits rows match entries exactly. Each
    /// entry's version must already be stored (see AddCommittedVersionAsync); a missing one throws,
    /// and WriteAsync reports that as a StorageFailure.
    /// </summary>
    internal Task BranchHeadAsync(SourceSnapshot source, Guid branchId, Guid repositoryId, string commitId, IReadOnlyList<GitTreeEntry> entries, CancellationToken token) => WriteAsync(source, async db =>
    {
        await db.ExecuteAsync("UPDATE git_branches SET CommitId=@p1 WHERE Id=@p0", branchId, commitId).ConfigureAwait(false);
        // Records every file kept by the new head, so the sweep below can drop the branch's other
        // rows.
        var held = new HashSet<Guid>();
        foreach (var entry in entries)
        {
            var record = (await db.OneAsync(
                "SELECT RecordId FROM files WHERE RepositoryId=@p0 AND memory.path_digest(RelativePath)=memory.path_digest(@p1) AND RelativePath=@p1 AND GitObjectId=@p2",
                repositoryId, entry.Path, entry.ObjectId).ConfigureAwait(false) ?? throw Errors.Fail(StorageErrorKind.Failed, "commit")).Id("RecordId");
            held.Add(record);
            await db.ExecuteAsync("INSERT INTO file_commits(FileId,BranchId,CommitId) VALUES(@p0,@p1,@p2)\nON CONFLICT(FileId,BranchId) DO UPDATE SET CommitId=excluded.CommitId", record, branchId, commitId).ConfigureAwait(false);
        }
        // Example: the branch held A and B and the new entries give B and C. The row for A is
        // deleted here, and A is detached below if it has attachments and nothing else holds it.
        foreach (var row in await db.RowsAsync("SELECT FileId FROM file_commits WHERE BranchId=@p0", branchId).ConfigureAwait(false))
            if (!held.Contains(row.Id("FileId")))
                await db.ExecuteAsync("DELETE FROM file_commits WHERE FileId=@p0 AND BranchId=@p1", row.Id("FileId"), branchId).ConfigureAwait(false);
        await DetachUnheldAsync(db, source.Registration.SourceId).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// Links the worktree's file at relativePath to a record: the shared committed version when
    /// committed is given, otherwise a worktree-only record built from changed, which must then be
    /// non-null.
    /// </summary>
    internal Task WorktreeFileAsync(SourceSnapshot source, Guid worktreeId, Guid repositoryId, string relativePath, CommittedFile? committed, CapturedFile? changed, CancellationToken token) => WriteAsync(source, async db =>
    {
        var sourceId = source.Registration.SourceId;
        var record = committed is null ? await UncommittedAsync(db, sourceId, worktreeId, repositoryId, relativePath, changed!).ConfigureAwait(false)
            : await CommittedAsync(db, sourceId, repositoryId, committed).ConfigureAwait(false);
        await db.ExecuteAsync("INSERT INTO worktree_files(WorktreeId,FileId) VALUES(@p0,@p1) ON CONFLICT DO NOTHING", worktreeId, record).ConfigureAwait(false);
        // Any other record linked at the same relative path is the file's earlier state. It is
        // unlinked and detached if nothing else holds it; the record just linked is skipped.
        foreach (var row in await db.RowsAsync("SELECT w.FileId FROM worktree_files w JOIN files f ON f.RecordId=w.FileId WHERE w.WorktreeId=@p0 AND f.RelativePath=@p1", worktreeId, relativePath).ConfigureAwait(false))
        {
            var previous = row.Id("FileId");
            if (previous != record)
            {
                await db.ExecuteAsync("DELETE FROM worktree_files WHERE WorktreeId=@p0 AND FileId=@p1", worktreeId, previous).ConfigureAwait(false);
                await DetachIfUnheldAsync(db, sourceId, previous).ConfigureAwait(false);
            }
        }
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// Unlinks whatever the worktree had at relativePath. SearchChanged is set only when such a
    /// link existed.
    /// </summary>
    internal Task WorktreeFileGoneAsync(SourceSnapshot source, Guid worktreeId, string relativePath, bool missing, CancellationToken token) => WriteAsync(source, async db =>
    {
        foreach (var row in await db.RowsAsync("SELECT w.FileId FROM worktree_files w JOIN files f ON f.RecordId=w.FileId WHERE w.WorktreeId=@p0 AND f.RelativePath=@p1", worktreeId, relativePath).ConfigureAwait(false))
        {
            var record = row.Id("FileId");
            await db.ExecuteAsync("DELETE FROM worktree_files WHERE WorktreeId=@p0 AND FileId=@p1", worktreeId, record).ConfigureAwait(false);
            // A linked record is flagged missing before the detach check when the file vanished
            // rather than being dropped on purpose.
            if (missing && await FileRecords.LinkedAsync(db, record).ConfigureAwait(false)) await FileRecords.MarkMissingAsync(db, record).ConfigureAwait(false);
            await DetachIfUnheldAsync(db, source.Registration.SourceId, record).ConfigureAwait(false);
            db.SearchChanged = true;
        }
    }, token);
    /// <summary>
    /// Only this branch's rows are removed, but the path match covers records from any repository.
    /// </summary>
    internal Task BranchFileGoneAsync(SourceSnapshot source, Guid branchId, string relativePath, CancellationToken token) => WriteAsync(source, async db =>
    {
        await db.ExecuteAsync("DELETE FROM file_commits WHERE BranchId=@p0 AND FileId IN (SELECT RecordId FROM files WHERE RelativePath=@p1)", branchId, relativePath).ConfigureAwait(false);
        await DetachUnheldAsync(db, source.Registration.SourceId).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// DetachLinkedAsync must run before the delete. Detaching clears WorktreeId or drops the
    /// record, so attached files are spared by the delete that follows. DetachUnheldAsync runs last
    /// so it sees the holders that remain after the deletes.
    /// </summary>
    internal Task RemoveWorktreeAsync(SourceSnapshot source, Guid worktreeId, CancellationToken token) => WriteAsync(source, async db =>
    {
        await DetachLinkedAsync(db, "WorktreeId", worktreeId).ConfigureAwait(false);
        await db.ExecuteAsync("DELETE FROM records WHERE Id IN (SELECT RecordId FROM files WHERE WorktreeId=@p0)", worktreeId).ConfigureAwait(false);
        await db.ExecuteAsync("DELETE FROM git_worktrees WHERE Id=@p0", worktreeId).ConfigureAwait(false);
        await DetachUnheldAsync(db, source.Registration.SourceId).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    internal Task RemoveBranchAsync(SourceSnapshot source, Guid branchId, CancellationToken token) => WriteAsync(source, async db =>
    {
        await db.ExecuteAsync("DELETE FROM git_branches WHERE Id=@p0", branchId).ConfigureAwait(false);
        await DetachUnheldAsync(db, source.Registration.SourceId).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// Uses the same order as RemoveWorktreeAsync. Detaching clears RepositoryId, so attached files
    /// escape the records delete.
    /// </summary>
    internal Task RemoveRepositoryAsync(SourceSnapshot source, Guid repositoryId, CancellationToken token) => WriteAsync(source, async db =>
    {
        await DetachLinkedAsync(db, "RepositoryId", repositoryId).ConfigureAwait(false);
        await db.ExecuteAsync("DELETE FROM records WHERE Id IN (SELECT RecordId FROM files WHERE RepositoryId=@p0)", repositoryId).ConfigureAwait(false);
        await db.ExecuteAsync("DELETE FROM git_repositories WHERE Id=@p0", repositoryId).ConfigureAwait(false);
        await DetachUnheldAsync(db, source.Registration.SourceId).ConfigureAwait(false);
        db.SearchChanged = true;
    }, token);
    /// <summary>
    /// Skips the revision check that WriteAsync applies. A non-null reason stores Availability 1
    /// together with the reason, and null stores 0 with no reason.
    /// </summary>
    internal async Task SetAvailabilityAsync(Guid sourceId, string? reason, CancellationToken token)
    {
        var error = (await database.WriteAsync(async db =>
        {
            await db.ExecuteAsync("UPDATE sources SET Availability=@p1,UnavailableReason=@p2 WHERE Id=@p0", sourceId, reason is not null ? 1 : 0, reason).ConfigureAwait(false);
            db.SearchChanged = true;
            return true;
        }, token, "SetAvailabilityAsync").ConfigureAwait(false)).Error;
        if (error is not null) throw new StorageFailure(error);
    }
    /// <summary>
    /// The revision is read inside the same transaction as the write, so a source that was changed
    /// or removed (null revision) fails the comparison and nothing is written. Every NotFound error
    /// surfaces as SourceChangedException, including one raised by the write itself; any other
    /// error becomes StorageFailure.
    /// </summary>
    private async Task WriteAsync(SourceSnapshot source, Func<StoreTransaction, Task> write, CancellationToken token)
    {
        var reply = await database.WriteAsync(async db =>
        {
            var revision = (await db.OneAsync("SELECT Revision FROM sources WHERE Id=@p0", source.Registration.SourceId).ConfigureAwait(false))?.Number("Revision");
            if (revision != source.Revision) throw Errors.Fail(StorageErrorKind.NotFound, null);
            await write(db).ConfigureAwait(false);
            return true;
        }, token, "WriteAsync").ConfigureAwait(false);
        if (reply.Error is { Kind: StorageErrorKind.NotFound }) throw new SourceChangedException("The source changed while it was being written.");
        if (reply.Error is { } error) throw new StorageFailure(error);
    }
    /// <summary>
    /// Detaches every attached file whose column equals id. The column name is placed into the SQL
    /// text, and callers pass literal column names.
    /// </summary>
    private static async Task DetachLinkedAsync(StoreTransaction db, string column, Guid id)
    {
        var rows = await db.RowsAsync($"""
SELECT f.RecordId,{OriginalSql} AS "Original"
FROM files f WHERE f.{column}=@p0 AND EXISTS (SELECT 1 FROM message_attachments a WHERE a.FileId=f.RecordId)
""", id).ConfigureAwait(false);
        foreach (var row in rows) await DetachAsync(db, row.Id("RecordId"), row.Text("Original")).ConfigureAwait(false);
    }
    /// <summary>
    /// Finds the source's git-backed files that have attachments but are no longer held by any
    /// branch or worktree, and detaches each one.
    /// </summary>
    private static async Task DetachUnheldAsync(StoreTransaction db, Guid sourceId)
    {
        var rows = await db.RowsAsync($"""
SELECT f.RecordId,{OriginalSql} AS "Original" FROM files f
WHERE f.SourceId=@p0 AND f.RepositoryId IS NOT NULL
  AND EXISTS (SELECT 1 FROM message_attachments a WHERE a.FileId=f.RecordId)
  AND NOT EXISTS (SELECT 1 FROM file_commits c WHERE c.FileId=f.RecordId)
  AND NOT EXISTS (SELECT 1 FROM worktree_files w WHERE w.FileId=f.RecordId)
""", sourceId).ConfigureAwait(false);
        foreach (var row in rows) await DetachAsync(db, row.Id("RecordId"), row.Text("Original")).ConfigureAwait(false);
    }
    /// <summary>
    /// Single-record form of DetachUnheldAsync, used after one worktree link is removed.
    /// </summary>
    private static async Task DetachIfUnheldAsync(StoreTransaction db, Guid sourceId, Guid recordId)
    {
        var row = await db.OneAsync($"""
SELECT f.RecordId,{OriginalSql} AS "Original" FROM files f
WHERE f.RecordId=@p1 AND f.SourceId=@p0 AND f.RepositoryId IS NOT NULL
  AND EXISTS (SELECT 1 FROM message_attachments a WHERE a.FileId=f.RecordId)
  AND NOT EXISTS (SELECT 1 FROM file_commits c WHERE c.FileId=f.RecordId)
  AND NOT EXISTS (SELECT 1 FROM worktree_files w WHERE w.FileId=f.RecordId)
""", sourceId, recordId).ConfigureAwait(false);
        if (row is not null) await DetachAsync(db, row.Id("RecordId"), row.Text("Original")).ConfigureAwait(false);
    }
    /// <summary>
    /// If another plain file already sits at the original path, its record takes over the
    /// attachments and this record is deleted. Otherwise this record becomes that plain file: git
    /// columns are cleared and MoveAsync leaves it with no source.
    /// </summary>
    private static async Task DetachAsync(StoreTransaction db, Guid record, string original)
    {
        var existing = await db.OneAsync("SELECT RecordId FROM files WHERE memory.path_digest(Path)=memory.path_digest(@p0) AND Path=@p0 AND WorktreeId IS NULL AND RecordId<>@p1", original, record).ConfigureAwait(false);
        if (existing is not null)
        {
            await db.ExecuteAsync("UPDATE message_attachments SET FileId=@p1 WHERE FileId=@p0", record, existing.Id("RecordId")).ConfigureAwait(false);
            await db.ExecuteAsync("DELETE FROM records WHERE Id=@p0", record).ConfigureAwait(false);
            return;
        }
        await db.ExecuteAsync("UPDATE files SET Path=@p1,RepositoryId=NULL,GitObjectId=NULL,GitMode=NULL,WorktreeId=NULL WHERE RecordId=@p0", record, original).ConfigureAwait(false);
        await FileRecords.MoveAsync(db, record, null).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the record for this repository, path and object id, inserting it with no locator on
    /// first sight. Equal versions are shared by every branch and worktree.
    /// </summary>
    private static async Task<Guid> CommittedAsync(StoreTransaction db, Guid sourceId, Guid repositoryId, CommittedFile file)
    {
        var existing = await db.OneAsync("SELECT RecordId FROM files WHERE RepositoryId=@p0 AND memory.path_digest(RelativePath)=memory.path_digest(@p1) AND RelativePath=@p1 AND GitObjectId=@p2", repositoryId, file.RelativePath, file.ObjectId).ConfigureAwait(false);
        return existing?.Id("RecordId") ?? await FileRecords.InsertAsync(db,
            new FileLocation(sourceId, null, file.RelativePath, repositoryId, file.ObjectId, file.Mode), Path.GetFileName(file.RelativePath), file.Content).ConfigureAwait(false);
    }
    /// <summary>
    /// Worktree-only records are keyed by worktree and relative path, not by object id, so each
    /// edit rewrites the same record in place. Content is rewritten only when the hash changed;
    /// otherwise size and time are refreshed.
    /// </summary>
    private static async Task<Guid> UncommittedAsync(StoreTransaction db, Guid sourceId, Guid worktreeId, Guid repositoryId, string relative, CapturedFile file)
    {
        var existing = await db.OneAsync("SELECT RecordId,Sha256 FROM files WHERE WorktreeId=@p0 AND memory.path_digest(RelativePath)=memory.path_digest(@p1) AND RelativePath=@p1", worktreeId, relative).ConfigureAwait(false);
        if (existing is null) return await FileRecords.InsertAsync(db, new FileLocation(sourceId, file.Locator, relative, repositoryId, null, null, worktreeId), Path.GetFileName(relative), file).ConfigureAwait(false);
        var record = existing.Id("RecordId");
        if (existing.Text("Sha256") != file.Sha256) await FileRecords.ReplaceContentAsync(db, record, file).ConfigureAwait(false);
        else await db.ExecuteAsync("UPDATE files SET ByteLength=@p1,ModifiedTicks=@p2 WHERE RecordId=@p0", record, file.ByteLength, file.ModifiedTicks).ConfigureAwait(false);
        return record;
    }
}
