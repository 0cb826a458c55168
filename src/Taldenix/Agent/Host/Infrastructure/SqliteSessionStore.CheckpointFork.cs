/*
 * Resolves the history rows and the execution context with its checkpoint that a fork of a session
 * at a given checkpoint branches from, inside one serializable transaction. Ordinary sessions take
 * their own owned checkpoint and walk their own history up to the checkpoint. Worker sessions are
 * instead traced back to the primary session's tool return that started them. That return's anchor
 * and projected node must match the primary head's current positions. The method then walks the
 * primary history and picks a context from three candidates. Any missing or inconsistent reference
 * throws before the transaction commits.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{

    private async Task<StoredSession> ForkAtSessionCheckpointAsync(
        Guid sessionId,
        Guid checkpointId,
        string? title,
        SessionRowCodec.PreparedNativeFork? nativeFork,
        CancellationToken cancellationToken)
    {
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        // Serializable isolation keeps the sessions, nodes, returns and contexts read below
        // consistent with each other until the commit.
        await using var transaction = await data.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken)
            .ConfigureAwait(false);
        var parent = await data.Sessions.SingleOrDefaultAsync(
            row => row.Id == sessionId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The session does not exist.");
        // These stay null for non-worker sessions; only the worker branch points them at the
        // primary session.
        string? sourceParentKind = null;
        Guid? sourceParentId = null;
        IReadOnlyList<HistoryNodeRow> rows;
        ExecutionContextRow? branchContext = null;
        ContextCheckpointRow? branchCheckpoint = null;
        // A worker is forked against the primary session's history, not its own, so its ownership
        // decides which branch runs.
        var forkedWorker = OwnerKind.Parse(parent.OwnerKind) ==
            OwnerKind.WorkerAssistant;
        if (forkedWorker)
        {
            // A worker must carry both the primary session id and the id of the tool-return
            // message that started it.
            if (parent.ParentSessionId is not { } session ||
                parent.ParentMessageId is not { } message)
            {
                throw new InvalidOperationException(
                    "The worker is missing its owning tool return.");
            }
            sourceParentKind = OwnerKind.PrimaryAssistant.Value;
            sourceParentId = session;
            // The Position filter keeps the later cast to int lossless, and requiring a head node
            // means a primary session without history yields no head and throws.
            var primaryHead = await (from p in data.Sessions.AsNoTracking()
                                     join node in data.HistoryNodes.AsNoTracking()
                                         on p.HeadNodeId equals node.Id
                                     where p.Id == session
                                       && p.OwnerKind
                                           == OwnerKind.PrimaryAssistant.Value
                                       && p.HeadNodeId != null
                                       && node.Position <= int.MaxValue
                                     select new PathHead(
                                         node.Id,
                                         (int)node.Position,
                                         p.HistoryStart))
                .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException(
                    "The worker has no initiating session.");

            // The return is matched by id and by primary owner, so a message id belonging to
            // another session is not accepted.
            ToolReturnRow? returnRow =
                await data.ToolReturns.AsNoTracking()
                    .SingleOrDefaultAsync(
                        row => row.Id == message &&
                            row.OwnerKind == OwnerKind.PrimaryAssistant.Value &&
                            row.OwnerId == session,
                        cancellationToken).ConfigureAwait(false);
            HistoryNodeRow? projected =
                await data.HistoryNodes.AsNoTracking()
                    .SingleOrDefaultAsync(
                        row => row.Id == message,
                        cancellationToken).ConfigureAwait(false);
            if (returnRow is null || projected is null)
            {
                throw new InvalidOperationException(
                    "The worker's initiating tool return is unavailable.");
            }
            // The anchor must sit one node before the projected return node. For example, with the
            // head at position 10 and HistoryFromEndPosition 3, the ancestor is looked up at 6 and
            // the projected node must be at 7.
            var ancestor = await data.HistoryNodes.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Position ==
                        primaryHead.Position - 1 -
                            returnRow.HistoryFromEndPosition,
                    cancellationToken).ConfigureAwait(false);
            // Besides both position checks, the projected node must lie on the primary head's
            // path, not just share a position with it on another branch.
            if (ancestor?.Id != returnRow.AnchorNodeId ||
                projected.Position !=
                    primaryHead.Position - returnRow.HistoryFromEndPosition ||
                !await OnPathAsync(
                    data, primaryHead, projected, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "The worker's returned-history reference is corrupt.");
            }
            // When the fork checkpoint is the projected node itself, its position is passed to the
            // walk; otherwise the return's from-end distance is passed.
            rows = await WalkAsync(
                data, primaryHead, projected.Id,
                int.MaxValue, projected.Id == checkpointId
                    ? projected.Position
                    : returnRow.HistoryFromEndPosition,
                cancellationToken).ConfigureAwait(false);
            // This is the primary session's currently selected context, used below as the live
            // candidate.
            var selectedContext =
                await data.ExecutionContexts.AsNoTracking().SingleOrDefaultAsync(
                    row => row.Id == primaryHead.CurrentContextId &&
                        row.OwnerKind ==
                            OwnerKind.PrimaryAssistant.Value &&
                        row.OwnerId == session,
                    cancellationToken).ConfigureAwait(false);
            ContextCheckpointRow? selectedAnchor = null;
            if (selectedContext?.AnchorNodeId is { } selectedAnchorId)
            {
                selectedAnchor =
                    await data.ContextCheckpoints.AsNoTracking()
                        .SingleOrDefaultAsync(
                            row => row.Id == selectedAnchorId,
                            cancellationToken).ConfigureAwait(false);
            }
            // A return that recorded a context sequence names the context that was active when it
            // was produced; that context's anchor checkpoint is loaded with it.
            if (returnRow.ContextSequence is { } sequence)
            {
                branchContext =
                    await data.ExecutionContexts.AsNoTracking()
                        .SingleOrDefaultAsync(
                            row => row.OwnerKind ==
                                    OwnerKind.PrimaryAssistant.Value &&
                                row.OwnerId == session &&
                                row.Sequence == sequence,
                            cancellationToken).ConfigureAwait(false);
                if (branchContext?.AnchorNodeId is { } anchorId)
                {
                    branchCheckpoint =
                        await data.ContextCheckpoints.AsNoTracking()
                            .SingleOrDefaultAsync(
                                row => row.Id == anchorId,
                                cancellationToken).ConfigureAwait(false);
                }
            }
            (ExecutionContextRow? authority, ContextCheckpointRow? authorityAnchor)
                = await OwnedForkCheckpointAsync(
                    data, session, checkpointId, cancellationToken).ConfigureAwait(false);
            var matchesLive = selectedContext is not null &&
                ReferenceEquals(branchContext, selectedContext) &&
                ReferenceEquals(branchCheckpoint, selectedAnchor);
            var returningTurn = selectedContext?.CarrierOutputId is { } output &&
                output == returnRow.ResponseId && selectedAnchor is not null &&
                selectedContext.PromptAnchorMessageId is { } prompt &&
                await OnPathAsync(
                    data, new PathHead(
                        primaryHead.Id, (int)primaryHead.Position, 0),
                    new HistoryNodeRow {
                        Id = prompt, Position = selectedAnchor.Position, Role = null
                    }, cancellationToken).ConfigureAwait(false);
            // When the recorded context matches the live one, the values loaded from the return's
            // sequence are kept as they are.
            if (matchesLive)
            {
            }
            else if (returningTurn)
            {
                branchContext = selectedContext;
                branchCheckpoint = selectedAnchor;
            }
            else
            {
                // Otherwise the checkpoint owned by the primary session for this fork checkpoint
                // decides.
                branchContext = authority;
                branchCheckpoint = authorityAnchor;
            }
            // The chosen context must anchor on the chosen checkpoint, and the projected node may
            // not lie further back than the returned history reaches. For example, with the
            // checkpoint at 8 and HistoryFromEndPosition 3, a projected position below 5 throws.
            if (branchContext is null ||
                branchCheckpoint is null ||
                branchContext.AnchorNodeId != branchCheckpoint.Id ||
                projected.Position <
                    branchCheckpoint.Position - returnRow.HistoryFromEndPosition ||
                ((checkpointId != projected.Id ||
                    projected.Position < branchCheckpoint.Position) &&
                projected.Position < branchCheckpoint.Position -
                    returnRow.HistoryFromEndPosition))
            {
                throw new InvalidOperationException(
                    "The worker's returned-history checkpoint is unavailable.");
            }
        }
        else
        {
            (branchContext, branchCheckpoint) =
                await OwnedForkCheckpointAsync(
                    data, sessionId, checkpointId, cancellationToken)
                    .ConfigureAwait(false);
            // Non-worker sessions walk their own history from their head to the checkpoint,
            // passing 0 where the worker branch passes a position or distance.
            rows = await WalkAsync(
                data, parent, checkpointId, int.MaxValue, 0, cancellationToken)
                .ConfigureAwait(false);
        }
        // Saving and committing end the transaction opened above; any exception thrown earlier
        // skips both, so nothing read here is committed.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The returned session is the parent row decoded through the codec.
        return SessionRowCodec.ReadSession(parent);
    }
}
