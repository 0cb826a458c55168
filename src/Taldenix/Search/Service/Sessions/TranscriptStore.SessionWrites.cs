/*
 * Applies a batch of session changes, and if a fork id is given, moves that session to the top
 * position among its project's sessions and reconciles its attachment grants; it then gathers a
 * queue snapshot for each requested owner.
 */
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static async Task<SessionWriteResult> WriteAsync(Call call, SessionWriteArguments args)
    {
        var (deltas, contexts) = await ApplyChangesAsync(call, args.Changes).ConfigureAwait(false);
        if (args.ForkSessionId is { } forkId)
        {
            var row = await call.OwnerAsync(forkId, "The conversation does not exist.").ConfigureAwait(false);
            var project = row.ProjectId;
            var parent = call.Sessions;
            // The position query is limited to sessions in the same project as the fork.
            var position = await TopPositionAsync(parent.Where(session => session.ProjectId == project), forkId, call.Token)
                .ConfigureAwait(false);
            row.Position = position;
            // Position is saved before the grants are reconciled, which then sees the fork already at
            // the top.
            await call.SaveAsync().ConfigureAwait(false);
            await ReconcileAttachmentGrantsAsync(forkId, call).ConfigureAwait(false);
            // A second save persists whatever the grant reconciliation changed.
            await call.SaveAsync().ConfigureAwait(false);
        }
        // The snapshots are built one at a time, in the same order as QueueOwners.
        var states = new List<QueueSnapshotDto>(args.QueueOwners.Count);
        foreach (var owner in args.QueueOwners)
            states.Add(await QueueAsync(call, owner).ConfigureAwait(false));
        return new(deltas, contexts, states);
    }
}
