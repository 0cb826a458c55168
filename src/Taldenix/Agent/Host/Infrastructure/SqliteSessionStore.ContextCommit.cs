/*
 * Applies a prepared commit to one stored execution context through EF Core. It rejects the commit
 * if the owner or the expected store version does not match, settles any usage, rewrites the
 * configuration and native handle, and bumps the store version. When the commit carries a context
 * snapshot or a native handle, it adds checkpoint rows stamped with the new version and anchored
 * at the conversation head, or before a history cutoff. It then resolves the newest checkpoints
 * and returns the rebuilt context; rows are changed and added here but SaveChanges is not called.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    private async Task<StoredExecutionContext> ApplyContextCommitAsync(
        AgentDbContext data,
        SessionRowCodec.PreparedContextCommit prepared,
        ConversationOwner? expectedOwner,
        CancellationToken cancellationToken)
    {
        var commit = prepared.Commit;
        // A cutoff moves the head node that a context checkpoint records, so it is only accepted
        // together with a host-owned context snapshot.
        if (commit.HistoryBeforeTurnId is not null &&
            (prepared.Context is null || commit.Configuration.Ownership != LlmAgentOwnership.Host))
        {
            throw new ArgumentException("A history cutoff requires a host-owned context checkpoint.", nameof(prepared));
        }

        var row = await data.ExecutionContexts.SingleOrDefaultAsync(
            value => value.Id == commit.ExecutionContextId,
            cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Context {commit.ExecutionContextId} does not exist.");
        // A null expectedOwner skips the ownership check entirely.
        if (expectedOwner is not null && row.OwnerId != expectedOwner.Id)
        {
            throw new ArgumentException("The completed context belongs to a different conversation.", nameof(prepared));
        }
        // Optimistic concurrency: with the row at version 4 and a commit built against 3, this
        // throws before anything is modified.
        if (row.StoreVersion != commit.ExpectedStoreVersion)
        {
            throw new SessionStoreConcurrencyException(
                $"Context {row.Id} is at store version {row.StoreVersion}, not {commit.ExpectedStoreVersion}.");
        }
        if (commit.Usage is { } usage)
        {
            // Usage is charged to the row's stored owner, which also covers the case where no
            // expectedOwner was passed.
            await ApplyUsageSettlementAsync(data, new ConversationOwner(row.OwnerId), usage, cancellationToken).ConfigureAwait(false);
        }
        SessionRowCodec.ValidateSameContext(SessionRowCodec.ReadConfiguration(row), commit.Configuration);
        row.Configuration = prepared.Configuration;
        row.ConfigurationFormatVersion = 2;
        // The checked addition throws on overflow rather than wrapping; checkpoints below are
        // stamped with this new version.
        row.StoreVersion = checked(row.StoreVersion + 1);
        // Clearing wins over a new handle; if neither applies, the existing handle is kept.
        if (commit.ClearsNativeHandle) { row.NativeHandle = null; }
        else if (prepared.NativeHandle is not null) { row.NativeHandle = prepared.NativeHandle; }

        ContextCheckpointRow? checkpoint = null;
        NativeContextCheckpointRow? nativeCheckpoint = null;
        if (prepared.Context is not null || prepared.NativeHandle is not null)
        {
            var head = await HeadAsync(data, new ConversationOwner(row.OwnerId), cancellationToken).ConfigureAwait(false);
            var headId = head?.Id;
            // The cutoff turn must lie on the path from the current head. The checkpoint then
            // anchors at that turn's parent, so the cutoff turn and everything after it are
            // excluded.
            if (commit.HistoryBeforeTurnId is { } cutoffId)
            {
                var turn = await data.HistoryNodes.AsNoTracking()
                    .SingleOrDefaultAsync(value => value.Id == cutoffId, cancellationToken).ConfigureAwait(false);
                if (turn is null || !await OnPathAsync(data, head, turn, cancellationToken).ConfigureAwait(false))
                {
                    throw new KeyNotFoundException("The history cutoff does not belong to this conversation.");
                }
                headId = turn.ParentId;
            }
            Guid? deltaId = null;
            if (prepared.Context is { } prepared_)
            {
                // The delta is chained to the previous checkpoint's delta, or starts fresh when no
                // checkpoint exists yet.
                var previous = await LatestCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false);
                deltaId = await deltas.WriteAsync(data, prepared_, previous?.ContextDeltaId, cancellationToken).ConfigureAwait(false);
            }
            // A context checkpoint row is added only when a delta id came back from the writer.
            if (deltaId is { } writtenDeltaId)
            {
                checkpoint = new ContextCheckpointRow
                {
                    Id = Guid.NewGuid(),
                    ExecutionContextId = row.Id,
                    StoreVersion = row.StoreVersion,
                    ContextDeltaId = writtenDeltaId,
                    HeadNodeId = headId
                };
                data.ContextCheckpoints.Add(checkpoint);
            }
            if (prepared.NativeHandle is not null)
            {
                nativeCheckpoint = new NativeContextCheckpointRow
                {
                    Id = Guid.NewGuid(),
                    ExecutionContextId = row.Id,
                    StoreVersion = row.StoreVersion,
                    Configuration = prepared.Configuration,
                    ConfigurationFormatVersion = 2,
                    NativeHandle = prepared.NativeHandle,
                    BoundaryId = commit.NativeHandle!.BoundaryId,
                    HeadNodeId = headId,
                    ContextDeltaId = deltaId
                };
                data.NativeContextCheckpoints.Add(nativeCheckpoint);
            }
        }

        // Without a new checkpoint, the most recent stored checkpoint is read back, so the
        // returned context still links to one.
        var linkedCheckpoint = checkpoint is null
            ? await ReadCheckpointAsync(data, await LatestCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false)
            : SessionRowCodec.CheckpointOf(checkpoint, prepared.Context!);
        var linkedNative = nativeCheckpoint is null
            ? await ReadNativeCheckpointAsync(
                data,
                await LatestNativeCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false)
            : SessionRowCodec.NativeCheckpointOf(nativeCheckpoint, prepared.Context!);
        // The selection revision is applied last, after the version bump and the checkpoint rows.
        if (commit.ExpectedSelectionRevision is { } selectionRevision)
        {
            await ApplyContextSelectionAsync(data, row, selectionRevision, cancellationToken).ConfigureAwait(false);
        }
        return SessionRowCodec.ExecutionContextOf(row, linkedCheckpoint, linkedNative);
    }
}
