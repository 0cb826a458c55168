using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
namespace Taldenix.Search.Service.Sessions;

/// <summary>Owns one configured session database and its ordinary attachment-grant reconciliation.</summary>
internal sealed partial class TranscriptStore
{
    /// <summary>Adds grant rows for visible attachments that the session does not hold yet.</summary>
    private static async Task ReconcileAttachmentGrantsAsync(Guid owner, Call call)
    {
        var grants = await VisibleGrantsAsync(call, owner).ConfigureAwait(false);
        // Loading the stored preview ids once into a set means each grant is checked in memory,
        // not with one query per grant.
        HashSet<Guid> stored = [.. await call.Set<AttachmentGrantRow>()
            .Where(row => row.SessionId == owner)
            .Select(row => row.PreviewId)
            .ToListAsync(call.Token)
            .ConfigureAwait(false)];
        // Only grants whose preview id has no row for this session yet are added, so running this
        // again adds no duplicates. Duplicates within grants itself are not filtered here.
        foreach (var grant in grants.Where(grant => !stored.Contains(grant.Id)))
        {
            // Rows are only added to the context here, and nothing is written until the caller
            // saves.
            call.Set<AttachmentGrantRow>().Add(new AttachmentGrantRow
            {
                SessionId = owner,
                PreviewId = grant.Id,
                Path = PostgreSqlStoreValues.Decode(grant.SourcePath ?? grant.SnapshotPath)
            });
        }
    }

    /// <summary>Returns existing preview descriptors for node ids (no row insertion).</summary>
    public async Task<PreviewDescriptorDto[]> PreviewsByNodeIdsAsync(IReadOnlyCollection<Guid> nodeIds, Call call)
    {
        // A null or empty list returns an empty array at once, without querying the database.
        if (nodeIds is null || nodeIds.Count == 0) return Array.Empty<PreviewDescriptorDto>();

        var rows = await Previews(call)
            .AsNoTracking()
            .Where(item => nodeIds.Contains(item.NodeId))
            .Select(item => new PreviewDescriptorDto(
                item.Id,
                item.NodeId,
                item.Scope,
                item.AgentId,
                item.InlinePath,
                item.Path,
                item.RootPath,
                item.RelativePath,
                item.Extension,
                item.MimeType,
                item.SnapshotHash,
                item.Status,
                item.ChunkCount))
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return rows.ToArray();
    }

    /// <summary>Checks that a session or project row belongs to the caller's account; other rows pass.</summary>
    private static async Task<bool> RowOwnerAuthorisedAsync(Call call, TranscriptRowDto row)
    {
        // Matching on both id and account means a row from another account fails as if it did not
        // exist.
        if (row is SessionRowDto session)
            return await call.Set<SessionRow>().AnyAsync(item => item.Id == session.Id && item.AccountKey == call.Account, call.Token).ConfigureAwait(false);
        if (row is ProjectRowDto project)
            return await call.Set<ProjectRow>().AnyAsync(item => item.Id == project.Id && item.AccountKey == call.Account, call.Token).ConfigureAwait(false);
        // Rows that are neither sessions nor projects have no account key checked here, so they
        // always pass.
        return true;
    }

    public async Task<SessionList> ListSessionsAsync(Call call)
    {
        var rows = await Sessions(call).AsNoTracking()
            .OrderBy(item => item.CreatedAt)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new SessionList(await StoredAsync(call, rows).ConfigureAwait(false));
    }

    public async Task<ContextList> ListContextsAsync(OwnerArguments args, Call call)
    {
        var rows = await Contexts(call).AsNoTracking().Where(row => row.OwnerId == args.OwnerId).OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false);
        var states = new List<ContextStateDto>(rows.Count);
        // Each context is resolved one at a time, in sequence order, with no extra ids passed in.
        foreach (var row in rows) states.Add(await StateAsync(call, row, Array.Empty<Guid>()).ConfigureAwait(false));
        return new ContextList(states);
    }
}
