/*
 * Reads preview descriptors and sessions from the session database without tracking the loaded
 * entities. Preview lookup filters by node id and projects rows into descriptor DTOs inside the
 * query. Session listing loads rows in creation order and passes them to StoredAsync before
 * wrapping the result.
 */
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
    /// <summary>Returns existing preview descriptors for node ids (no row insertion).</summary>
    public async Task<PreviewDescriptorDto[]> PreviewsByNodeIdsAsync(IReadOnlyCollection<Guid> nodeIds, Call call)
    {
        // A null or empty id set returns an empty array without querying the database.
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
        // The query sets no ordering, so the array order is whatever the database returns.
        return rows.ToArray();
    }

    public async Task<SessionList> ListSessionsAsync(Call call)
    {
        // Sessions come oldest first, ordered by CreatedAt ascending.
        var rows = await Sessions(call).AsNoTracking()
            .OrderBy(item => item.CreatedAt)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new SessionList(await StoredAsync(call, rows).ConfigureAwait(false));
    }
}
