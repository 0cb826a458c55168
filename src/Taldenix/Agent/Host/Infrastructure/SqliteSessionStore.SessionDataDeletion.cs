/*
 * Deletes every stored row tied to a set of session ids, clearing dependent rows before the rows
 * they point at. Links that are lost once rows go (session head nodes, context delta ids held by
 * checkpoints, and the ids of messages the sessions sent or received) are read first. After the
 * deletes, the history reachable from the head nodes is released, and its deltas are merged with
 * the collected ones and handed to deltas.ReleaseAsync.
 */
using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// ownerIds is a query, not a list, so each Contains becomes a subquery that is run against the
    /// tables as they stand at that statement.
    /// </summary>
    private async Task DeleteSessionDataAsync(AgentDbContext data, IQueryable<Guid> ownerIds, CancellationToken cancellationToken)
    {
        // Head node ids must be read here, because the update further down sets them to null and
        // the history would then be unreachable.
        var headNodeIds = await data.Sessions
            .Where(row => ownerIds.Contains(row.Id) && row.HeadNodeId != null)
            .Select(row => row.HeadNodeId.Value)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var ownedContextIds = data.ExecutionContexts
            .Where(row => ownerIds.Contains(row.OwnerId))
            .Select(row => row.Id);

        // A HashSet keeps each delta id once, even when both normal and native checkpoints point
        // at the same delta.
        var deltaIds = new HashSet<Guid>(await data.ContextCheckpoints
            .Where(row => ownedContextIds.Contains(row.ExecutionContextId))
            .Select(row => row.ContextDeltaId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false));

        var nativeDeltas = await data.NativeContextCheckpoints
            .Where(row => ownedContextIds.Contains(row.ExecutionContextId) && row.ContextDeltaId != null)
            .Select(row => row.ContextDeltaId.Value)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        deltaIds.UnionWith(nativeDeltas);

        // Message ids are captured now, while the sender and recipient sessions still exist.
        var messages = await data.ConversationMessages
            .Where(row => ownerIds.Contains(row.SenderId) || ownerIds.Contains(row.RecipientId))
            .Select(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        await data.HumanQuestions.Where(row => ownerIds.Contains(row.SessionId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.UsageReceipts.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.UsageOperations.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        // Clearing these references first means the sessions no longer point at the contexts and
        // nodes that are removed next.
        await data.Sessions
            .Where(row => ownerIds.Contains(row.Id))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.CurrentContextId, (Guid?)null)
                .SetProperty(row => row.HeadNodeId, (Guid?)null), cancellationToken)
            .ConfigureAwait(false);

        // This deferred query is reused by the deletes below, so they must run before the contexts
        // themselves are deleted; afterwards it matches nothing.
        var contexts = data.ExecutionContexts.Where(row => ownerIds.Contains(row.OwnerId));
        await data.ToolProjections.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.ContextMedia.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.ContextPromptOriginals.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.ContextReplacements.Where(row => contexts.Select(context => context.Id).Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.ContextCheckpoints.Where(row => contexts.Select(context => context.Id).Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.NativeContextCheckpoints.Where(row => contexts.Select(context => context.Id).Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await contexts.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await data.Sessions.Where(row => ownerIds.Contains(row.Id)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        // A message is kept while either side still has a session: a message from a deleted
        // session to a surviving one stays.
        await data.ConversationMessages
            .Where(row => messages.Contains(row.Id) && !data.Sessions.Any(session => session.Id == row.SenderId || session.Id == row.RecipientId))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        // Releases the history under the saved heads and returns the deltas it freed.
        var releasedDeltas = await ReleaseHistoryAsync(data, headNodeIds, cancellationToken).ConfigureAwait(false);
        deltaIds.UnionWith(releasedDeltas);

        await deltas.ReleaseAsync(data, deltaIds, cancellationToken).ConfigureAwait(false);
    }
}
