using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{

    /// <summary>
    /// Forks a session at a checkpoint into a new session placed first in its project. Returns null
    /// when the source session does not exist; everything is written in one transaction, so a
    /// failure leaves no partial fork.
    /// </summary>
    public async Task<StoredSession?> ForkAtSessionCheckpointAsync(
        Guid sessionId, Guid checkpointId, string title,
        Taldenix.Agent.Host.Core.Inference.NativeForkRestore? nativeFork = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        SessionRowCodec.ValidateId(checkpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Read without tracking: the source row is only copied, never updated here.
        var source = await context.Sessions.AsNoTracking().FirstOrDefaultAsync(
            row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        if (source is null) return null;
        SessionStoreChecks.RequireSessionFork(source.Kind);
        var owner = new Taldenix.Agent.Sdk.ConversationOwner(sessionId);
        var current = await context.Sessions.AsNoTracking()
            .SingleAsync(row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        var copy = SessionRowCodec.CopyForkSession(source, title, DateTimeOffset.UtcNow);
        ExecutionContextRow child;
        Guid head;
        // With a native fork, the child context reuses the model's saved state through the native
        // handle; otherwise it replays from a stored context delta.
        if (nativeFork is not null)
        {
            var parent = await OwnedNativeForkCheckpointAsync(context, sessionId,
                checkpointId, nativeFork, cancellationToken).ConfigureAwait(false);
            var (context0, ids) = parent;
            // Rejects forking from a checkpoint whose context predates the source session's last
            // history clear.
            SessionRowCodec.RequireForkAfterClear(source, context0.Sequence, checkpointId);
            head = ids.HeadNodeId;
            child = SessionRowCodec.WriteForkContext(
                copy.Id, context0.Id, nativeFork.Configuration, nativeFork.NativeHandle);
            var initial = nativeFork.Context;
            // Content is copied to a fresh array so the stored delta does not share the caller's
            // buffer.
            var deltaId = initial is null ? (Guid?)null
                : await deltas.WriteAsync(context, initial with { Content = initial.Content.ToArray() },
                    ids.ContextDeltaId, cancellationToken).ConfigureAwait(false);
            context.NativeContextCheckpoints.Add(SessionRowCodec.WriteNativeForkCheckpoint(
                child, nativeFork.Fork.Handle.BoundaryId, deltaId, head));
            // A context checkpoint is added only when a delta was written, so a native fork
            // without initial context has only the native checkpoint.
            if (deltaId is { } replicatedDelta)
                context.ContextCheckpoints.Add(SessionRowCodec.WriteForkCheckpoint(
                    child.Id, replicatedDelta, head));
        }
        else
        {
            // The checkpoint id may name either a fork boundary or an ordinary checkpoint owned by
            // the session; boundaries are tried first.
            var boundary = await context.ForkBoundaries.AsNoTracking().SingleOrDefaultAsync(
                row => row.Id == checkpointId, cancellationToken).ConfigureAwait(false);
            Guid sourceDeltaId;
            Guid sourceContextId;
            ExecutionContextConfiguration configuration;
            if (boundary is not null)
            {
                var node = await context.HistoryNodes.AsNoTracking().SingleOrDefaultAsync(
                    row => row.BoundaryId == boundary.Id, cancellationToken).ConfigureAwait(false);
                // A boundary counts only if its history node lies on the path to this session's
                // current head, which keeps a fork from reaching into another conversation.
                if (node is null || !await OnPathAsync(context, await HeadAsync(context, owner, cancellationToken)
                        .ConfigureAwait(false), node, cancellationToken).ConfigureAwait(false))
                    throw new ArgumentException("The fork boundary belongs to a different conversation.",
                        nameof(checkpointId));
                // The source context may be missing, in which case a null sequence is passed to
                // the clear check.
                SessionRowCodec.RequireForkAfterClear(source, await context.ExecutionContexts
                    .AsNoTracking().Where(row => row.Id == boundary.SourceContextId)
                    .Select(row => (long?)row.Sequence)
                    .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false), checkpointId);
                sourceDeltaId = boundary.ContextDeltaId;
                sourceContextId = boundary.SourceContextId;
                configuration = StoredExecutionConfiguration.Read(boundary.Configuration,
                    boundary.ConfigurationFormatVersion, boundary.Id);
                head = boundary.HeadNodeId;
            }
            else
            {
                var checkpoint = await OwnedForkCheckpointAsync(context, sessionId, checkpointId,
                    cancellationToken).ConfigureAwait(false);
                var (context0, stored) = checkpoint;
                SessionRowCodec.RequireForkAfterClear(source, context0.Sequence, checkpointId);
                sourceDeltaId = stored.ContextDeltaId;
                sourceContextId = context0.Id;
                configuration = SessionRowCodec.DetachedForkConfiguration(context0);
                head = stored.HeadNodeId;
            }
            child = SessionRowCodec.WriteForkContext(
                copy.Id, sourceContextId, StoredExecutionConfiguration.Write(configuration), null);
            context.ContextCheckpoints.Add(SessionRowCodec.WriteForkCheckpoint(child.Id, sourceDeltaId, head));
        }
        // Position is computed inside the same transaction so the new session sorts above every
        // existing session of the project.
        copy = copy with
        {
            Position = await TopPositionAsync(context, context.Sessions.Where(
                row => row.ProjectId == copy.ProjectId), Guid.Empty, cancellationToken).ConfigureAwait(false),
        };
        var row = SessionRowCodec.WriteSession(copy);
        // The fork starts at the checkpoint's history node but keeps the source's activity
        // sequence.
        row.HeadNodeId = head; row.ActivitySequence = current.ActivitySequence;
        context.Sessions.Add(row); context.ExecutionContexts.Add(child);
        // The session and child context must be saved before the context selection runs against
        // the child.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await ApplyContextSelectionAsync(context, child, 0L, cancellationToken).ConfigureAwait(false);
        await SaveContextChangesAsync(context, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return copy;
    }
}
