/*
 * Reads conversation-scoped data from the store and maps it into contract DTOs: native checkpoints
 * with their deltas, the prompt queue, peers, other session ids, queued prompt rows and human
 * questions. Each method takes an arguments record plus a Call, which supplies the entity sets,
 * the cancellation token and the writer state. All entity reads use no-tracking queries, except
 * the context ownership check, the session existence checks and the work inside ReadDeltaAsync and
 * QueueAsync, which this code does not show. Lookups that are scoped to one conversation throw a
 * not-found error only when the owning record is missing.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    /// <summary>
    /// Checks ownership first and then returns the checkpoint with the highest StoreVersion. A null
    /// BoundaryId matches checkpoints at any boundary.
    /// </summary>
    private static async Task<NativeCheckpointResult> ReadNativeCheckpointAsync(NativeCheckpointArguments args, Call call)
    {
        var contextBelongsToConversation = await Contexts(call)
            .AnyAsync(row => row.Id == args.ContextId && row.OwnerId == args.OwnerId, call.Token)
            .ConfigureAwait(false);
        // Without this check, a caller could read the checkpoints of a context that belongs to
        // another conversation.
        if (!contextBelongsToConversation) throw Fail.NotFound("The execution context does not belong to this conversation.");
        var checkpoint = await call.Set<NativeContextCheckpointRow>().AsNoTracking()
            .Where(row => row.ExecutionContextId == args.ContextId
                && (args.BoundaryId == null || row.BoundaryId == args.BoundaryId))
            .OrderByDescending(row => row.StoreVersion)
            .FirstOrDefaultAsync(call.Token)
            .ConfigureAwait(false);
        // A missing checkpoint is a valid empty result, not an error.
        if (checkpoint is null) return new NativeCheckpointResult(null, null);
        var dto = RowMap.Dto<NativeContextCheckpointRowDto>(checkpoint);
        // Loads a delta only when the checkpoint references one, so the delta stays null
        // otherwise.
        var delta = checkpoint.ContextDeltaId is { } deltaId ? await ReadDeltaAsync(call, deltaId).ConfigureAwait(false) : null;
        return new NativeCheckpointResult(dto, delta);
    }

    private static async Task<QueueSnapshotDto> DequeueAsync(OwnerArguments args, Call call)
    {
        // Tells a missing conversation apart from one whose queue is empty.
        if (!await call.Sessions.AnyAsync(row => row.Id == args.OwnerId, call.Token).ConfigureAwait(false))
            throw Fail.NotFound($"Conversation {args.OwnerId} does not exist.");
        return await QueueAsync(call, args.OwnerId).ConfigureAwait(false);
    }

    private static async Task<PeerList> ReadPeersAsync(ReadPeersArguments args, Call call)
    {
        // Projects the peer rows inside the query. The PrincipalRole cast assumes the two enums
        // share the same numeric values.
        var rows = await call.Peers.AsNoTracking().Where(row => row.OwnerId == args.OwnerId)
            .OrderBy(row => row.SessionOwnerId).Select(row => new PeerRowDto
            {
                Id = row.Id, OwnerId = row.OwnerId, SessionOwnerId = row.SessionOwnerId, Name = row.Name, Module = row.Module,
                Provider = row.Provider, ModelId = row.ModelId, Interface = row.Interface, InterfaceLabel = row.InterfaceLabel, PrincipalRole = (PrincipalRoleDto)row.PrincipalRole
            })
            .ToListAsync(call.Token).ConfigureAwait(false);
        return new PeerList(rows);
    }

    private static async Task<IdList> ListOwnerIdsAsync(OwnerIdsArguments args, Call call)
    {
        // Returns every session id except the caller's, in ascending order. For example, sessions
        // 3, 5 and 7 with owner 5 give [3, 7].
        var ids = await call.Sessions.AsNoTracking().Where(row => row.Id != args.OwnerId)
            .OrderBy(row => row.Id).Select(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        return new IdList(ids);
    }

    private static async Task<OriginalList> ListOriginalsAsync(OwnerIdsArguments args, Call call)
    {
        var originals = await call.Set<ContextPromptOriginalRow>().AsNoTracking().Where(row => row.OwnerId == args.OwnerId)
            .OrderBy(row => row.QueuePosition).ToListAsync(call.Token).ConfigureAwait(false);
        // The document id comes from the writer state, not from the rows.
        return new OriginalList(new DocumentId(call.WriterState.DocumentId), originals.Select(row => RowMap.Dto<OriginalPromptRowDto>(row)).ToList());
    }

    private static async Task<HumanQuestionList> ListHumanQuestionsAsync(PluginArguments args, Call call)
    {
        var rows = await call.Questions.AsNoTracking().Where(row => row.OwnerId == args.OwnerId)
            .OrderBy(row => row.Ordinal).ToListAsync(call.Token).ConfigureAwait(false);
        return new HumanQuestionList(rows.Select(row => RowMap.Dto<HumanQuestionRowDto>(row)).ToList());
    }
}
