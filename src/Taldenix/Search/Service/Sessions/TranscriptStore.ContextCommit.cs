/*
 * Commits a finished execution context. It first checks that the context exists, belongs to the
 * expected owner and is at the expected store version. It then overwrites the configuration, bumps
 * the version and sets or clears the native handle. When a serialized context or native handle is
 * supplied, it adds checkpoint rows anchored to the conversation's history head, or to a cutoff
 * turn's parent. It can also make the context the conversation's current one under a revision
 * check, saves once and returns the state with the new checkpoint ids.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static async Task<ContextStateDto> CommitContextAsync(
        Call call,
        ContextCommitDto commit)
    {
        ExecutionContextRow context = await TranscriptStore.Contexts(call)
            .SingleOrDefaultAsync(row => row.Id == commit.ExecutionContextId, call.Token)
            .ConfigureAwait(false);
        if (context == null) {throw Fail.NotFound(
            $"Context {commit.ExecutionContextId} does not exist.");}
        if (commit.ExpectedOwnerId != null && context.OwnerId != commit.ExpectedOwnerId) {
            throw Fail.Argument("The completed context belongs to a different conversation.");}
        // A caller working from a stale store version is rejected before anything changes, so two
        // commits made against the same version cannot both succeed.
        if (context.StoreVersion != commit.ExpectedStoreVersion) {
            throw Fail.Concurrency(
                $"Context {context.Id} is at store version {context.StoreVersion}, not {commit.ExpectedStoreVersion}.");
        }
        context.Configuration = commit.Configuration;
        context.ConfigurationFormatVersion = 2;
        // checked makes an overflowing version throw instead of wrapping around.
        context.StoreVersion = checked(context.StoreVersion + 1);
        // The clear flag takes precedence; a null handle without the flag leaves the stored handle
        // as it was.
        if (commit.ClearsNativeHandle) {context.NativeHandle = null;}
        else if (commit.NativeHandle != null) {context.NativeHandle = commit.NativeHandle;}
        List<Guid> checkpoints = new();
        if (commit.Context != null || commit.NativeHandle != null) {
            PathHead head = await TranscriptStore.HeadAsync(call, context.OwnerId).ConfigureAwait(false);
            Guid? headNodeId = head?.Id;
            if (commit.HistoryBeforeTurnId is Guid turnId) {
                HistoryNodeRow cutoff = await call.Set<HistoryNodeRow>().AsNoTracking()
                    .SingleOrDefaultAsync(turn => turn.Id == turnId, call.Token).ConfigureAwait(false);
                if (cutoff == null || !await TranscriptStore.OnPathAsync(call, head, cutoff)
                        .ConfigureAwait(false)) {
                    throw Fail.NotFound("The history cutoff does not belong to this conversation.");}
                // Cutting before turn T anchors the checkpoint at T's parent, so T and later turns
                // fall outside it.
                headNodeId = cutoff.ParentId;
            }
            Guid? deltaId = null;
            if (commit.Context != null) {
                ContextCheckpointRow latest = await TranscriptStore.LatestCheckpointAsync(call, context.Id)
                    .ConfigureAwait(false);
                // The context is stored as a delta against the latest checkpoint's delta, or with
                // no base when the context has no checkpoint yet.
                deltaId = await call.Store.StoreDeltaAsync(
                    call, commit.Context, latest?.ContextDeltaId)
                    .ConfigureAwait(false);
            }
            if (commit.Context != null) {
                // deltaId is always assigned when Context is non-null, so the null-forgiving
                // access below holds.
                call.Set<ContextCheckpointRow>().Add(new ContextCheckpointRow
                {
                    Id = commit.CheckpointId, ExecutionContextId = context.Id,
                    StoreVersion = context.StoreVersion, ContextDeltaId = deltaId!.Value,
                    HeadNodeId = headNodeId
                });
                checkpoints.Add(commit.CheckpointId);
            }
            if (commit.NativeHandle != null) {
                call.Set<NativeContextCheckpointRow>().Add(new NativeContextCheckpointRow
                {
                    Id = commit.NativeCheckpointId, ExecutionContextId = context.Id,
                    StoreVersion = context.StoreVersion, Configuration = commit.Configuration,
                    ConfigurationFormatVersion = 2, NativeHandle = commit.NativeHandle,
                    BoundaryId = commit.NativeBoundaryId, HeadNodeId = headNodeId,
                    ContextDeltaId = deltaId
                });
                checkpoints.Add(commit.NativeCheckpointId);
            }
        }
        if (commit.ExpectedSelectionRevision is long revision) {
            await TranscriptStore.ApplySelectionAsync(call, context, revision).ConfigureAwait(false);
        }
        // Every change above goes through this single save, and any earlier throw leaves nothing
        // saved by this method.
        await call.SaveAsync().ConfigureAwait(false);
        return await TranscriptStore.StateAsync(call, context, checkpoints.ToArray())
            .ConfigureAwait(false);
    }

    private static async Task<SessionRow> ApplySelectionAsync(
        Call call,
        ExecutionContextRow context,
        long expectedSelectionRevision)
    {
        // SingleAsync throws if the owning session row is missing.
        SessionRow session = await call.Set<SessionRow>().SingleAsync(
            row => row.Id == context.OwnerId, call.Token).ConfigureAwait(false);
        if (session.ContextSelectionRevision != expectedSelectionRevision) {
            throw Fail.Concurrency("The conversation's selected context changed before activation.");}
        // The revision only advances when the selection really changes; reselecting the current
        // context leaves it untouched.
        if (session.CurrentContextId != context.Id) {
            session.CurrentContextId = context.Id;
            session.ContextSelectionRevision = checked(session.ContextSelectionRevision + 1);
        }
        return session;
    }
}
