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
