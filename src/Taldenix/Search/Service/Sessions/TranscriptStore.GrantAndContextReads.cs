/*
 * Two untracked, read-only queries share the Call context and its cancellation token. Grant
 * listing gathers visible preview ids in memory, then filters the owner's attachment grants
 * against them. Context reading loads one row and derives its state.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// Holds all transcript SQL so Session Manager serves human-readable business operations.
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>Returns active grants, visible preview links, and pending input owned by the requester.</summary>
    public static async Task<GrantList> ListGrantsAsync(OwnerArguments args, Call call)
    {
        // An unknown owner gets an empty list, not an error.
        if (!await call.Sessions.AnyAsync(row => row.Id == args.OwnerId, call.Token).ConfigureAwait(false)) return new GrantList([]);
        HashSet<Guid> visible = [.. (await VisibleGrantsAsync(call, args.OwnerId).ConfigureAwait(false)).Select(row => row.Id)];
        IQueryable<PendingPreviewLinkRow> links = call.Set<PendingPreviewLinkRow>().AsNoTracking();
        IQueryable<InputDeliveryRow> inputs = call.Set<InputDeliveryRow>().AsNoTracking();
        // Previews linked to pending input owned by this owner also count as visible, even if
        // VisibleGrantsAsync omits them.
        List<Guid> linked = await links
            .Join(inputs, link => link.InputId, input => input.Id, (link, input) => new { link, input })
            .Where(row => row.input.OwnerId == args.OwnerId)
            .Select(row => row.link.PreviewId)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        visible.UnionWith(linked);
        IQueryable<AttachmentGrantRow> ids = call.Set<AttachmentGrantRow>().AsNoTracking();
        List<AttachmentGrantRow> loaded = await ids.Where(row => row.SessionId == args.OwnerId).ToListAsync(call.Token).ConfigureAwait(false);
        // The filter runs in memory against the combined set, so a grant whose PreviewId appears
        // in neither source is dropped.
        return new GrantList(RowMap.Dtos<AttachmentGrantRowDto>(loaded.Where(row => visible.Contains(row.PreviewId))));
    }

    /// <summary>Reads one execution context and returns its state.</summary>
    public static async Task<ContextResult> ReadContextAsync(IdArguments args, Call call)
    {
        // SingleOrDefaultAsync throws if several rows share the id.
        ExecutionContextRow? row = await Contexts(call)
            .AsNoTracking()
            .SingleOrDefaultAsync(value => value.Id == args.Id, call.Token)
            .ConfigureAwait(false);
        // A missing context yields a result with null state.
        ContextStateDto? state = row is null ? null : await StateAsync(call, row, Array.Empty<Guid>()).ConfigureAwait(false);
        return new ContextResult(state);
    }
}
