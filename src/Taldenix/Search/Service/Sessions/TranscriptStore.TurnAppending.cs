/*
 * Appends one turn to a session's history. It first checks the owner, then maps the incoming node,
 * takes the activity sequence and provenance from a queued input (or gives user turns a fresh
 * sequence), and optionally stores a chat message. It then appends the node, links the queued
 * input's pending previews and saves, looks up grants for those previews, and saves again.
 */
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Taldenix.Search.Contracts.Sessions;
namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public static async global::System.Threading.Tasks.Task<AppendedTurn> AppendAsync(Call call, AppendTurnArguments args)
    {
        var principal = await call.OwnerAsync(args.OwnerId, "The display conversation does not exist.").ConfigureAwait(false);
        var node = RowMap.Entity<HistoryNodeRow>(args.Node);
        // Client-supplied values are cleared, so only the input lookup or NextActivityAsync below
        // can set them.
        node.ActivitySequence = null; node.Provenance = null;
        Guid? queued = null;
        if (args.InputId is Guid inputId)
        {
            // The input must match both id and owner; otherwise NotFound is thrown before anything
            // is added.
            var input = await call.Set<InputDeliveryRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == inputId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false)
                ?? throw Fail.NotFound("The input does not belong to this session.");
            // Only user turns take the queued input's activity sequence; provenance is copied for
            // every role.
            if (node.Role == "user") node.ActivitySequence = input.ActivitySequence;
            node.Provenance = input.Provenance; queued = input.Id;
        }
        else if (node.Role == "user") node.ActivitySequence = await NextActivityAsync(call, args.OwnerId).ConfigureAwait(false);
        if (args.Message is { } message) { call.Set<ChatMessageRow>().Add(RowMap.Entity<ChatMessageRow>(message)); node.MessageId = message.Id; }
        else node.MessageId = null;
        await AppendNodeAsync(call, principal, node).ConfigureAwait(false);
        var previews = global::System.Array.Empty<PreviewDescriptorDto>();
        if (queued is Guid deliveryId)
        {
            previews = (await PendingDescriptorsAsync(call, deliveryId).ConfigureAwait(false)).ToArray();
            // Each link copies the preview's position, keeping its order under the new node.
            call.Set<HistoryPreviewLinkRow>().AddRange(previews.Select(preview => new HistoryPreviewLinkRow { NodeId = node.Id, Position = preview.Position, PreviewId = preview.PreviewId }));
        }
        // The first save stores the node and preview links before grants are looked up for the
        // promoted previews.
        await call.SaveAsync().ConfigureAwait(false);
        // This stays empty without a queued input, so grants are looked up for no previews.
        var promoted = new List<Guid>(); promoted.AddRange(previews.Select(preview => preview.PreviewId));
        var grants = await GrantLinksAsync(call, principal.Id, promoted).ConfigureAwait(false);
        // Stores any changes made by GrantLinksAsync.
        await call.SaveAsync().ConfigureAwait(false);
        return new AppendedTurn(RowMap.Dto<HistoryNodeRowDto>(node), previews, RowMap.Dtos<AttachmentGrantRowDto>(grants));
    }
}
