using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    /// <summary>
    /// Returns the newest history node of a session: the cached head if the row has one, otherwise
    /// the highest-Position node whose origin matches the session's kind and id. Null when the
    /// session row is missing or has no nodes.
    /// </summary>
    private static async Task<Guid?> HeadAsync(Call call, Guid member)
    {
        var row = await call.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == member, call.Token).ConfigureAwait(false);
        if (row == null)
            return null;
        if (row.HeadNodeId is { } cached)
            return cached;
        // Origin is matched on both kind and id, so nodes of another origin kind sharing this id
        // are not picked.
        return await call.Set<HistoryNodeRow>().AsNoTracking()
            .Where(node => node.OriginKind == row.Kind && node.OriginId == member)
            .OrderByDescending(node => node.Position).Select(node => (Guid?)node.Id)
            .FirstOrDefaultAsync(call.Token).ConfigureAwait(false);
    }

    private static async Task<SessionWriteResult> WriteAsync(Call call, SessionWriteArguments args)
    {
        // Changes are applied before the fork is moved, so the returned deltas never reflect the
        // reorder.
        var (deltas, contexts) = await ApplyChangesAsync(call, args.Changes).ConfigureAwait(false);
        if (args.ForkSessionId is { } forkId)
        {
            var row = await call.OwnerAsync(forkId, "The conversation does not exist.").ConfigureAwait(false);
            var project = row.ProjectId;
            var parent = call.Sessions;
            var position = await TopPositionAsync(parent.Where(session => session.ProjectId == project), forkId, call.Token)
                .ConfigureAwait(false);
            row.Position = position;
            // Position is saved before GrantPathAsync runs, which then sees the fork already at
            // the top.
            await call.SaveAsync().ConfigureAwait(false);
            await GrantPathAsync(call, forkId).ConfigureAwait(false);
            await call.SaveAsync().ConfigureAwait(false);
        }
        // One snapshot per queue owner, in the order given.
        var states = new List<QueueSnapshotDto>(args.QueueOwners.Count);
        foreach (var owner in args.QueueOwners)
            states.Add(await QueueAsync(call, owner).ConfigureAwait(false));
        return new(deltas, contexts, states);
    }
}
