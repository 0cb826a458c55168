/*
 * Activates a conversation context for its owner and stores preview records with their history
 * links, both through the shared call's change set. Activation checks that the context belongs to
 * the owner and that its store version still matches before it applies the selection, saves, and
 * returns the new selection revision with the context state.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public static async Task<ContextSelectionDto> ActivateContextAsync(Call call, ActivateContextArguments args)
    {
        // Matching on both id and owner means a context owned by someone else fails as not found.
        var target = await Contexts(call).AsNoTracking()
            .SingleOrDefaultAsync(context => context.Id == args.ContextId && context.OwnerId == args.OwnerId, call.Token)
            .ConfigureAwait(false);
        if (target is null)
            throw Fail.NotFound("The requested context does not belong to this conversation.");
        // A version mismatch aborts before any selection change is staged.
        if (target.StoreVersion != args.ExpectedStoreVersion)
            throw Fail.Concurrency("The target context changed before activation.");
        var row = await ApplySelectionAsync(call, target, args.ExpectedSelectionRevision).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return new(row.ContextSelectionRevision, await StateAsync(call, target, Array.Empty<Guid>()).ConfigureAwait(false));
    }

    public static async Task RecordPreviewsAsync(Call call, Guid nodeId, IReadOnlyList<PreviewRecordRowDto> previews, IReadOnlyList<HistoryPreviewLinkRowDto> links, Guid owner)
    {
        call.Set<PreviewRecordRow>().AddRange(previews.Select(RowMap.Entity<PreviewRecordRow>));
        // Every link gets this node's id, overriding any NodeId the caller supplied.
        call.Set<HistoryPreviewLinkRow>().AddRange(links.Select(link => RowMap.Entity<HistoryPreviewLinkRow>(link with { NodeId = nodeId })));
        await call.SaveAsync().ConfigureAwait(false);
        // The grant runs only after previews and links are saved, and its result is discarded; the
        // second save persists any changes the grant step makes.
        _ = await GrantLinksAsync(call, owner, [.. links.Select(link => link.PreviewId)]).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
    }
}
