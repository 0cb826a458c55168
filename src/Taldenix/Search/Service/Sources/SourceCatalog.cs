/*
 * Reads and writes the registered search sources kept in the sources table. ListAsync turns each
 * row into a snapshot. It combines stored availability and counts with runtime waiting data from
 * RuntimeWaiting, and adds views built from the git tables in the same read. SaveAsync validates a
 * registration, rejects file-system roots inside service-owned paths, then upserts the row inside
 * database.MutateAsync with revision checks and merged exclusions. RemoveAsync deletes the
 * source's unattached file records and its row. After a successful write, both can notify
 * ConfigurationChanged.
 */
using Taldenix.Search.Contracts;
using System.Data.Common;
using System.Text.Json;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Sources;

internal sealed class SourceCatalog(StoreDatabase database, ISourceFileSystem files, ServiceOwnedPaths owned) : ISourceCatalog
{
    /// <summary>
    /// Numeric codes stored in the Kind and Availability columns. Registration and ViewsAsync read
    /// Kind back, and SaveAsync writes Availability as 0 on insert.
    /// </summary>
    private const long FileSystemKind = 0;
    private const long ApplicationKind = 1;
    private const long Available = 0;
    private const long Unavailable = 1;

    /// <summary>
    /// Raised with the source id after a write succeeds; SaveAsync raises it only for file-system
    /// sources, RemoveAsync for any kind.
    /// </summary>
    internal Action<Guid>? ConfigurationChanged { get; set; }
    /// <summary>
    /// When unset, waiting falls back to default(SourceWaiting), so runtime state adds nothing to
    /// the snapshot.
    /// </summary>
    internal Func<Guid, SourceWaiting>? RuntimeWaiting { get; set; }

    public async Task<StorageReply<SourceList>> ListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var db = await database.ReadAsync(cancellationToken).ConfigureAwait(false);
            var result = new List<SourceSnapshot>();
            foreach (var row in await db.RowsAsync("SELECT * FROM sources ORDER BY Id").ConfigureAwait(false))
            {
                var source = row.Id("Id");
                var waiting = RuntimeWaiting?.Invoke(source) ?? default;
                var coverage = new List<SourceCoverage>();
                if (row.Number("Availability") == Unavailable)
                    coverage.Add(new(source, CoverageState.Unavailable, row.Text("UnavailableReason")));
                var active = row.Number("ItemCount");
                var pending = row.Number("PendingCount");
                // Example: ItemCount 10, PendingCount 3 and waiting.Files 2 give remaining 5, and
                // Progress below becomes (7, 12).
                var remaining = pending + waiting.Files;
                // Indexing is reported even with nothing remaining if waiting.Any is true, though
                // Progress stays null in that case.
                if (remaining > 0 || waiting.Any)
                    coverage.Add(new(source, CoverageState.Indexing, null));
                // Available is reported only when the source is neither unavailable nor indexing.
                if (coverage.Count == 0)
                    coverage.Add(new(source, CoverageState.Available, null));
                result.Add(new(Registration(row), row.Number("Revision"),
                    row.Number("Availability") == Available ? SourceAvailability.Available : SourceAvailability.Unavailable,
                    row.Text("UnavailableReason"), coverage.Distinct().ToArray(),
                    await ViewsAsync(db, row).ConfigureAwait(false))
                {
                    Progress = remaining > 0 ? new((int)(active - pending), (int)(active + waiting.Files)) : null,
                    FailedItems = (int)row.Number("UnavailableCount")
                });
            }
            // Only DbException becomes an Unavailable reply; other exceptions propagate to the
            // caller.
            return new(new(result), null);
        }
        catch (DbException error) { return new(null, Errors.Unavailable(error)); }
    }

    public async Task<StorageReply<SourceRevision>> SaveAsync(SourceChange change,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var registration = change.Registration;
            // A StorageFailure raised by these checks is turned into an error reply by the catch
            // at the end of the method.
            Validate(registration);
            // Drafts skip the probe, which lets a draft exist before it has a root path.
            if (registration.Kind is RegisteredSourceKind.FileSystem && !registration.Draft)
            {
                var probe = await files.ProbeAsync(registration.RootPath!, cancellationToken).ConfigureAwait(false);
                // Both the path as given and the locator the probe reports are checked, so a root
                // that resolves into service-owned data is also refused.
                if (owned.Contains(registration.RootPath!) || probe.Path is { } path && owned.Contains(path.Locator))
                    throw new StorageFailure(new(StorageErrorKind.InvalidContract,
                        "The service's own data directory cannot be indexed.", "rootPath"));
            }
            var reply = await database.MutateAsync(change.MutationId,
                JsonSerializer.SerializeToUtf8Bytes(change, SearchJson.Options), async db =>
            {
                // FOR UPDATE locks the row so the revision read here cannot change before the
                // upsert below.
                var before = await db.OneAsync(
                    "SELECT * FROM sources WHERE Id=@p0 FOR UPDATE", registration.SourceId).ConfigureAwait(false);
                // For a new source the stored row is null, so ExpectedRevision must also be null.
                RequireRevision(before, change.ExpectedRevision);
                Errors.Require(before is null || Registration(before).Kind == registration.Kind, "kind");
                // A saved non-draft source can never be turned back into a draft.
                Errors.Require(before is null || before.Flag("Draft") || !registration.Draft, "draft");
                // Each application name may belong to only one source; another id holding it is a
                // conflict.
                if (registration.Kind == RegisteredSourceKind.Application &&
                    await db.OneAsync("SELECT Id FROM sources WHERE Application=@p0 AND Id<>@p1",
                        registration.Application!, registration.SourceId).ConfigureAwait(false) is not null)
                    throw Errors.Fail(StorageErrorKind.Conflict);
                // Stored exclusions are the base; the change's additions are merged in and its
                // removals taken out.
                var previous = before is null
                    ? new(Array.Empty<string>(), Array.Empty<string>())
                    : Registration(before).Exclusions;
                // Extensions are normalized to a leading dot and lower case, so "TXT" becomes
                // ".txt"; directories are kept exactly as given.
                var exclusions = new SourceExclusions(
                    Merge(previous.Directories, registration.Exclusions.Directories,
                          change.RemoveExclusions.Directories, value => value),
                    Merge(previous.FileExtensions, registration.Exclusions.FileExtensions,
                          change.RemoveExclusions.FileExtensions,
                          value => (value.StartsWith('.') ? value : "." + value).ToLowerInvariant()));
                // A new source starts at revision 1; an existing one moves from n to n + 1.
                var revision = (before?.Number("Revision") ?? 0) + 1;
                // Kind and Availability are left out of the update set, so an existing row keeps
                // them. The WHERE compares against revision - 1, the revision read above.
                var changed = await db.ExecuteAsync(
                    """
                    INSERT INTO sources(Id,Name,Draft,Kind,Revision,RootPath,Application,Exclusions,Availability)
                    VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,0)
                    ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name,Draft=excluded.Draft,Revision=excluded.Revision,
                        RootPath=excluded.RootPath,Application=excluded.Application,Exclusions=excluded.Exclusions
                    WHERE sources.Revision = @p8
                    """, registration.SourceId, registration.Name, registration.Draft,
                    registration.Kind == RegisteredSourceKind.FileSystem ? FileSystemKind : ApplicationKind, revision,
                    registration.RootPath!, registration.Application!, JsonSerializer.Serialize(exclusions,
                    SearchJson.Options), revision - 1).ConfigureAwait(false);
                // Zero rows means the guarded update did not apply, which is reported as a
                // conflict.
                if (changed == 0)
                    throw Errors.Fail(StorageErrorKind.Conflict);
                db.SearchChanged = true;
                return new SourceRevision(registration.SourceId, revision);
            }, cancellationToken).ConfigureAwait(false);
            // Notification happens only after the mutation returned without an error.
            if (reply.Error is null && registration.Kind == RegisteredSourceKind.FileSystem)
                ConfigurationChanged?.Invoke(registration.SourceId);
            return reply;
        }
        catch (StorageFailure error) { return new(null, error.Error); }
    }

    public async Task<StorageReply<MutationOutcome>> RemoveAsync(Guid mutationId, SourceRemoval removal,
        CancellationToken cancellationToken = default)
    {
        // Unlike SaveAsync there is no catch here, so failures reach the caller only through
        // reply.Error.
        var reply = await database.MutateAsync(mutationId,
            JsonSerializer.SerializeToUtf8Bytes(new { mutationId, removal }, SearchJson.Options), async db =>
        {
            var source = await db.OneAsync("SELECT * FROM sources WHERE Id=@p0 FOR UPDATE", removal.SourceId)
                .ConfigureAwait(false);
            RequireRevision(source, removal.ExpectedRevision);
            // Application sources that still hold items cannot be removed here.
            if (source.Number("Kind") == ApplicationKind && source.Number("ItemCount") != 0)
                throw new StorageFailure(new(StorageErrorKind.Unavailable,
                    "This source contains application records. Remove those records through the owning application.", null));
            // Deletes records behind this source's files, except files still referenced as message
            // attachments.
            await db.ExecuteAsync("""
                DELETE FROM records WHERE Id IN (SELECT f.RecordId FROM files f WHERE f.SourceId=@p0
                    AND NOT EXISTS (SELECT 1 FROM message_attachments a WHERE a.FileId=f.RecordId))
                """, removal.SourceId).ConfigureAwait(false);
            await db.ExecuteAsync("DELETE FROM sources WHERE Id=@p0", removal.SourceId).ConfigureAwait(false);
            db.SearchChanged = true;
            // The reported revision is the expected one, not an incremented value.
            return new SourceRevision(removal.SourceId, removal.ExpectedRevision);
        }, cancellationToken).ConfigureAwait(false);
        if (reply.Error is not null)
            return new(null, reply.Error);
        ConfigurationChanged?.Invoke(removal.SourceId);
        // The outcome carries the SourceRevision as a JSON element with state Applied.
        return new(new(mutationId, MutationState.Applied, JsonSerializer.SerializeToElement(reply.Value,
            SearchJson.Options)), null);
    }

    /// <summary>
    /// Any Kind value other than FileSystemKind maps to Application.
    /// </summary>
    internal static SourceRegistration Registration(StoreRow row) => new(row.Id("Id"), row.Text("Name"),
        row.Number("Kind") == FileSystemKind ? RegisteredSourceKind.FileSystem : RegisteredSourceKind.Application,
        row.Text("RootPath"), row.Text("Application"), row.Json<SourceExclusions>("Exclusions"),
        row.Flag("Draft"));

    private static async Task<IReadOnlyList<SourceView>> ViewsAsync(StoreTransaction db, StoreRow source)
    {
        var id = source.Id("Id");
        // Application sources have a single view, located by the application, and no repository data.
        if (source.Number("Kind") == ApplicationKind)
            return new[] { new SourceView(SourceViewKind.Application, source.Text("Application"), null, null, null, null) };
        // Views are ordered as the root first, then worktrees sorted by path, then branches sorted
        // by common directory and ref name.
        var views = new List<SourceView>
        {
            new(SourceViewKind.RepositoryRoot, source.Text("RootPath"), null, null, null, null)
        };
        foreach (var worktree in await db.RowsAsync(
            """
            SELECT w.Id,w.RepositoryId,w.Path,w.BranchId,b.RefName FROM git_worktrees w JOIN git_repositories r ON r.Id=w.RepositoryId
            LEFT JOIN git_branches b ON b.Id=w.BranchId WHERE r.SourceId=@p0 ORDER BY w.Path
            """, id).ConfigureAwait(false))
        {
            // The LEFT JOIN lets a worktree with no branch row appear, with a null BranchId and no
            // ref name.
            views.Add(new(SourceViewKind.Worktree, worktree.Text("Path"), worktree.Id("RepositoryId"),
                      worktree.OptionalId("BranchId"), worktree.Text("RefName"), worktree.Id("Id")));
        }
        // Only branches that have at least one file commit are listed.
        foreach (var branch in await db.RowsAsync(
            """
            SELECT b.Id,b.RepositoryId,b.RefName,r.CommonDirectory FROM git_branches b JOIN git_repositories r ON r.Id=b.RepositoryId
            WHERE r.SourceId=@p0 AND EXISTS (SELECT 1 FROM file_commits c WHERE c.BranchId=b.Id) ORDER BY r.CommonDirectory,b.RefName
            """, id).ConfigureAwait(false))
        {
            views.Add(new(SourceViewKind.RepositoryBranch, branch.Text("CommonDirectory"), branch.Id("RepositoryId"),
                      branch.Id("Id"), branch.Text("RefName"), null));
        }
        return views;
    }

    /// <summary>
    /// A missing row yields a null revision, so a null expectation matches absence and any number
    /// matches only an equal stored revision.
    /// </summary>
    private static void RequireRevision(StoreRow? row, long? expected)
    {
        if (row?.Number("Revision") != expected)
            throw Errors.Fail(StorageErrorKind.Conflict);
    }

    private static void Validate(SourceRegistration value)
    {
        // Rules: a real id and defined kind. Non-drafts need a name. File-system sources have no
        // application, and non-drafts need a fully qualified root.
        Errors.Require(value.SourceId != Guid.Empty && Enum.IsDefined(value.Kind), "source");
        Errors.Require(value.Draft || !string.IsNullOrWhiteSpace(value.Name), "name");
        if (value.Kind == RegisteredSourceKind.FileSystem)
        {
            Errors.Require(value.Application is null, "application");
            Errors.Require(value.Draft || (value.RootPath is not null && Path.IsPathFullyQualified(value.RootPath)),
                "rootPath");
        }
        else
        {
            // Application sources cannot be drafts, must name the application, must have no root
            // path and carry no exclusions.
            Errors.Require(!value.Draft && !string.IsNullOrWhiteSpace(value.Application) && value.RootPath is null,
                "application");
            Errors.Require(value.Exclusions.Directories.Count == 0 && value.Exclusions.FileExtensions.Count == 0,
                "exclusions");
        }
    }

    /// <summary>
    /// Example: previous [".md"], add ["TXT"] and remove [".md"] give [".txt"].
    /// </summary>
    private static string[] Merge(IReadOnlyList<string> previous, IReadOnlyList<string> add,
        IReadOnlyList<string> remove, Func<string, string> normalize)
    {
        Errors.Require(add.Concat(remove).All(value => !string.IsNullOrWhiteSpace(value)), "exclusions");
        var set = add.Select(normalize).ToArray();
        var removed = remove.Select(normalize).ToArray();
        // A value that is both added and removed in one change is rejected; the comparison runs
        // after normalization, so "TXT" and ".txt" clash.
        Errors.Require(!set.Intersect(removed, StringComparer.Ordinal).Any(), "exclusions");
        // The result is deduplicated and sorted ordinally, which makes the stored JSON independent
        // of input order.
        return previous.Concat(set).Except(removed, StringComparer.Ordinal).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
    }
}
