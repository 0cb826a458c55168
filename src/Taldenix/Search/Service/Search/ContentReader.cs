/*
 * Serves byte-bounded slices of an item's indexed text to one account within one store. ReadAsync
 * validates the request and confirms the reference belongs to this store. It then checks
 * eligibility with EligibleAsync inside a read transaction, loads the text with TextAsync and cuts
 * a UTF-8 byte window that never splits a character. Items that are missing, ineligible or in
 * another store come back as a reply without error whose state is not Available, while malformed
 * requests and Npgsql failures come back as errors.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Search;

/// <summary>Bounded, account-scoped access to indexed text.</summary>
internal sealed class ContentReader(StoreDatabase database, Guid storeId, ItemContent content)
{
    /// <summary>
    /// Offsets and lengths count UTF-8 bytes of the whole text, so a caller pages by passing the
    /// returned next offset back as Offset until the result reports completion.
    /// </summary>
    internal async Task<SearchReply<IndexedReadResult>> ReadAsync(IndexedReadRequest request, CancellationToken token = default)
    {
        try
        {
            // Reference is tested first so the later Kind check cannot dereference null; MaxBytes
            // caps one slice at 32,768 bytes.
            if (request.Reference is null || request.Offset < 0 || request.MaxBytes is < 1 or > 32_768
                || !Enum.IsDefined(request.Domain) || !Enum.IsDefined(request.Reference.Kind))
            {
                return Invalid("range or domain");
            }
            var reference = request.Reference;
            // Only File and GitFile count as files; every other kind is treated as conversation
            // content for the domain check below.
            var fileKind = reference.Kind is SearchItemKind.File or SearchItemKind.GitFile;
            // A file reference read under the conversations domain, or a non-file under files and
            // code, is rejected as invalid instead of reported absent; SearchDomain.All accepts
            // both.
            if ((request.Domain == SearchDomain.FilesAndCode && !fileKind)
                || (request.Domain == SearchDomain.Conversations && fileKind))
            {
                return Invalid("domain");
            }
            // A reference from another store gets the same Absent reply as an ineligible item.
            if (reference.StoreId != storeId)
                return Missing(request, IndexedReadState.Absent);

            await using var db = await database.ReadAsync(token).ConfigureAwait(false);
            // Eligibility is checked before any text is loaded, so an item the account may not see
            // is never read from blobs.
            if (!await EligibleAsync(db, request.AccountKey, reference).ConfigureAwait(false))
                return Missing(request, IndexedReadState.Absent);
            // The blob readers live only for this read and are disposed when the method returns.
            await using var blobs = content.OpenBlobs();
            var item = await TextAsync(db, reference.Kind, reference.ItemId, blobs, token).ConfigureAwait(false);
            if (item.Text is null)
                return Missing(request, item.State);
            // Text is encoded once so all offset arithmetic is in bytes; because Offset may not
            // exceed this int length, the later cast to int cannot overflow.
            var bytes = Encoding.UTF8.GetBytes(item.Text);
            var total = (long)bytes.Length;
            if (request.Offset > total) return Invalid("offset");
            var start = (int)request.Offset;
            // A byte of the form 10xxxxxx continues a multi-byte character, so an offset landing
            // on one would split a character and is refused. For "aé" (61 C3 A9), offset 2 is
            // invalid.
            if (start < bytes.Length && (bytes[start] & 0xC0) == 0x80) return Invalid("offset");
            // The window shrinks while the byte just past it is a continuation byte, so it ends on
            // a character boundary. With "aé", offset 0 and MaxBytes 2 give count 1, text "a" and
            // next offset 1.
            var count = (int)Math.Min(request.MaxBytes, total - start);
            while (start + count < total && count > 0 && (bytes[start + count] & 0xC0) == 0x80) count--;
            // No bytes left before the end means MaxBytes is smaller than the next character, as
            // with offset 1 and MaxBytes 1 in "aé"; an offset equal to the total instead yields an
            // empty, complete slice.
            if (count == 0 && start < total) return Invalid("maxBytes");
            var end = start + count;
            // NextOffset is null and the completion flag true exactly when the slice reaches the
            // last byte.
            return new SearchReply<IndexedReadResult>(new IndexedReadResult(
                reference, IndexedReadState.Available, request.Offset, Encoding.UTF8.GetString(bytes, start, count), count,
                total, end < total ? end : null, end == total), null);
        }
        catch (Npgsql.NpgsqlException error)
        {
            // Only Npgsql errors become a StoreUnavailable reply carrying the exception type and
            // message; other exceptions propagate.
            return new SearchReply<IndexedReadResult>(null, new SearchError(
                SearchErrorKind.StoreUnavailable, $"The indexed content could not be read ({error.GetType().Name}): {error.Message}"));
        }
    }

    /// <summary>Opens the private blob readers used by import and read preparation.</summary>
    internal GitSourceReader.GitBlobReaders OpenBlobs() => content.OpenBlobs();

    /// <summary>Retrieves the indexed source text for one item.</summary>
    internal async Task<ItemText> TextAsync(StoreTransaction db, SearchItemKind kind, Guid itemId, GitSourceReader.GitBlobReaders blobs, CancellationToken token)
    {
        switch (kind)
        {
            case SearchItemKind.ConversationMessage:
                return await ItemContent.MessageTextAsync(db, itemId).ConfigureAwait(false) is { } message
                    ? new ItemText(IndexedReadState.Available, message)
                    : new ItemText(IndexedReadState.Absent, null);
            // A memory record whose text column is null reads as an empty but available text.
            case SearchItemKind.UserMemory:
                var memory = await db.OneAsync(
                    "SELECT text AS \"Text\" FROM records WHERE id = @p0 AND kind = 'memory'", itemId).ConfigureAwait(false);
                return memory is null
                    ? new ItemText(IndexedReadState.Absent, null)
                    : new ItemText(IndexedReadState.Available, memory.Text("Text") ?? string.Empty);
            // Every kind other than message and memory, including File and GitFile, is looked up
            // in the files table; the worktree path chosen is the alphabetically first one for the
            // file's repository.
            default:
                var file = await db.OneAsync(
                    """
                    SELECT f.recordid AS "RecordId", r.title AS "Title", r.revision AS "Revision", f.mediatype AS "MediaType",
                        f.bytelength AS "ByteLength", f.sha256 AS "Sha256", f.path AS "Path", f.relativepath AS "RelativePath",
                        f.gitobjectid AS "GitObjectId",
                        (SELECT w.path FROM git_worktrees w WHERE w.repositoryid = f.repositoryid ORDER BY w.path LIMIT 1) AS "WorktreePath",
                        f.transcript AS "Transcript"
                    FROM files f JOIN records r ON r.id = f.recordid
                    WHERE f.recordid = @p0
                    """, itemId).ConfigureAwait(false);
                if (file is null)
                    return new ItemText(IndexedReadState.Absent, null);
                var extracted = await content.FileTextAsync(IndexedFile.From(file), blobs, token).ConfigureAwait(false);
                // A file row whose extractor returns nothing is Absent, while one that returns a
                // result without text is Unsupported.
                return extracted is null ? new ItemText(IndexedReadState.Absent, null)
                    : extracted.Text is null ? new ItemText(IndexedReadState.Unsupported, null) : new ItemText(IndexedReadState.Available, extracted.Text);
        }
    }

    /// <summary>Requires an owned conversation, a visible user record, or an indexed file from a selected source or attached in one of the account's own conversations.</summary>
    internal static async Task<bool> EligibleAsync(StoreTransaction db, string account, IndexedContentReference reference)
    {
        // Message references match index items by message id, all others by record id.
        var idColumn = reference.Kind == SearchItemKind.ConversationMessage ? "i.messageid" : "i.recordid";
        // GitFile references are tried against current working copies and then against all
        // retained branches; every other kind stops after the first pass, since the Git mode is
        // only read in the file branch of the query.
        GitSelectionKind[] modes = [GitSelectionKind.CurrentWorkingCopies, GitSelectionKind.AllRetainedBranches];
        foreach (var mode in modes)
        {
            // Each pass builds a grant for all domains with no selected branches; its parameters
            // fill @p0 through @p5 and the item id is appended as @p6.
            var grant = new SearchEligibility(account, SearchDomain.All, Array.Empty<Guid>(),
                new GitSelection(mode, Array.Empty<RetainedBranch>()));
            // Parameters: $1 account, $2 selected sources, $3 Git mode, $4 selected branches,
            // $5 conversation-session-domain, $6 file-domain, $7 indexed item id.
            var found = await db.OneAsync(
                $"""
                SELECT i.id FROM index_items i WHERE {idColumn} = @p6 AND (
                  (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
                       WHERE n.id = i.messageid AND s.accountkey = @p0::text))
                  OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
                  OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
                      AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                            (f.sourceid IS NOT NULL AND (
                                 f.repositoryid IS NULL
                              OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                              OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                              OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                                    WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                         OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                               JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                               WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
                )
                """, [.. grant.Parameters, reference.ItemId]).ConfigureAwait(false);
            // Any matching index item proves visibility, so the first hit returns true.
            if (found is not null)
                return true;
            if (reference.Kind != SearchItemKind.GitFile)
                break;
        }
        return false;
    }

    /// <summary>
    /// Absent or unsupported content is a reply without error whose text, total and next offset are
    /// null and whose length is zero.
    /// </summary>
    private static SearchReply<IndexedReadResult> Missing(IndexedReadRequest request, IndexedReadState state) => new(
        new IndexedReadResult(request.Reference, state, request.Offset, null, 0, null, null, false), null);

    /// <summary>
    /// The field name goes both into the message and into the error's own field, so callers can
    /// tell which input failed.
    /// </summary>
    private static SearchReply<IndexedReadResult> Invalid(string field) => new(null,
        new SearchError(SearchErrorKind.InvalidRequest, $"The search or read request is invalid: {field}.", field));
}
