/*
 * Claims pending tool-return inputs for one owner inside that owner's queue transaction. The
 * public method validates its arguments and passes the private worker to QueueTransactionAsync.
 * The worker loads the owner's pending tool-return rows, keeps those the codec matches to the run
 * and turn, and removes the rest. It then advances the session's queue revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure
{
    public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
    {
        /// <summary>
        /// Claims one run's queued tool returns in the owner's queue transaction.
        /// </summary>
        public Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> ClaimToolReturnsAsync(
            ConversationOwner owner, Guid runId, string turnId, CancellationToken cancellationToken = default)
        {
            SessionRowCodec.ValidateOwner(owner);
            SessionRowCodec.ValidateId(runId);
            // The method is not async, so a blank turnId throws straight to the caller instead of
            // faulting the returned task.
            ArgumentException.ThrowIfNullOrWhiteSpace(turnId);
            return QueueTransactionAsync(owner, (data, session) =>
                ClaimToolReturnsAsync(data, session, owner, runId, turnId, cancellationToken), cancellationToken);
        }

        private static async Task<IReadOnlyList<StoredPromptClaim>> ClaimToolReturnsAsync(AgentDbContext data, IInputQueueOwner session, ConversationOwner owner, Guid runId, string turnId, CancellationToken cancellationToken)
        {
            // Joining on PromptId keeps only queued prompts whose delivery is a tool return, and
            // sorting by Sequence keeps claims in queue order.
            var rows = await (
                    from queued in data.PromptQueue
                    where queued.OwnerId == owner.Id && queued.State == PromptState.Pending
                    join input in data.InputDeliveries on queued.PromptId equals input.Id
                    where input.Kind == InputOriginKind.ToolReturn
                    orderby queued.Sequence
                    select new { Queued = queued, Input = input })
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            var claimed = new List<StoredPromptClaim>();
            foreach (var row in rows)
            {
                var matchedToolRequestId = SessionRowCodec.ClaimToolReturnRow(row.Input, row.Queued, runId, turnId);
                if (matchedToolRequestId is null)
                {
                    // Rows the codec rejects are deleted rather than left pending.
                    data.PromptQueue.Remove(row.Queued);
                    continue;
                }
                claimed.Add(new StoredPromptClaim(await ReadInputAsync(data, row.Input, cancellationToken).ConfigureAwait(false), matchedToolRequestId.Value, runId, turnId));
            }
            // The revision also rises when every row was removed and none claimed, because
            // removals change the queue too; checked makes overflow throw.
            if (rows.Count > 0)
                session.QueueRevision = checked(session.QueueRevision + 1);
            return claimed.AsReadOnly();
        }
    }
}
