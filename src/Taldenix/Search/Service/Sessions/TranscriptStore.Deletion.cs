using System.Data.Common;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The removal steps that DeleteStepAsync (TranscriptStore.StepwiseRemoval.cs) runs: the sessions to remove,
/// the rows one of them owns, a batch of the history that only they reach, and last the session
/// and project rows. The rows go child-first, since the links between them restrict deletion.
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>
    /// The account's sessions among the named ones, with the workers that originate from them (and
    /// from those workers), in that order.
    /// </summary>
    private static async Task<Guid[]> MembersAsync(Call call, IReadOnlyCollection<Guid> named)
    {
        // The bulk deletes of the steps bypass the change tracker, so changes the caller decided
        // are saved first.
        await call.SaveAsync().ConfigureAwait(false);
        var members = new List<Guid>();
        Guid[] level = [.. await call.Sessions.Where(row => named.Contains(row.Id)).Select(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)];
        while (level.Length != 0)
        {
            members.AddRange(level);
            Guid[] origins = level;
            level = [.. (await call.Sessions.Where(row => row.OriginatingSessionId != null && origins.Contains(row.OriginatingSessionId.Value))
                .Select(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)).Except(members)];
        }
        return [.. members];
    }

    /// <summary>Clears the owned rows of the first member that still has any; false when none has.</summary>
    private static async Task<bool> ClearOneMemberAsync(Call call, Guid[] set)
    {
        foreach (Guid member in set)
        {
            if (await ClearMemberAsync(call, member).ConfigureAwait(false) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Deletes what one session owns apart from its history: its contexts with their checkpoints,
    /// replacements and projections (and the deltas nothing else holds), its queue and inputs, its
    /// usage, its worker turns, questions and context media. Returns how many rows went.
    /// </summary>
    private static async Task<int> ClearMemberAsync(Call call, Guid owner)
    {
        CancellationToken token = call.Token;
        IQueryable<Guid> contexts = call.Set<ExecutionContextRow>().Where(row => row.OwnerId == owner).Select(row => row.Id);
        IQueryable<Guid> inputs = call.Set<InputDeliveryRow>().Where(row => row.OwnerId == owner).Select(row => row.Id);
        IQueryable<Guid> turns = call.Set<WorkerTurnRow>().Where(row => row.WorkerId == owner).Select(row => row.ResponseId);
        Guid[] deltas = [.. await call.Set<ContextCheckpointRow>().Where(row => contexts.Contains(row.ExecutionContextId)).Select(row => row.ContextDeltaId)
            .Concat(call.Set<NativeContextCheckpointRow>().Where(row => contexts.Contains(row.ExecutionContextId) && row.ContextDeltaId != null)
                .Select(row => row.ContextDeltaId!.Value))
            .ToListAsync(token).ConfigureAwait(false)];
        Guid[] previews = [.. await call.Set<PendingPreviewLinkRow>().Where(row => inputs.Contains(row.InputId)).Select(row => row.PreviewId)
            .Concat(call.Set<WorkerTurnPreviewLinkRow>().Where(row => turns.Contains(row.ResponseId)).Select(row => row.PreviewId))
            .ToListAsync(token).ConfigureAwait(false)];

        int removed = await call.Set<SessionRow>().Where(row => row.Id == owner && row.CurrentContextId != null)
            .ExecuteUpdateAsync(setter => setter.SetProperty(row => row.CurrentContextId, (Guid?)null), token).ConfigureAwait(false);
        removed += await call.Set<ToolProjectionRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<ContextReplacementRow>().Where(row => contexts.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<ContextCheckpointRow>().Where(row => contexts.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<NativeContextCheckpointRow>().Where(row => contexts.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<ExecutionContextRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        await ReleaseDeltasAsync(call, deltas).ConfigureAwait(false);
        removed += await call.Set<PromptQueueRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<InputAttachmentRow>().Where(row => inputs.Contains(row.InputId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<PendingPreviewLinkRow>().Where(row => inputs.Contains(row.InputId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<InputDeliveryRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<UsageReceiptRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<UsageOperationRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<WorkerTurnPreviewLinkRow>().Where(row => turns.Contains(row.ResponseId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<WorkerTurnRow>().Where(row => row.WorkerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<HumanQuestionRow>().Where(row => row.SessionId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<ContextMediaRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        removed += await call.Set<ContextPromptOriginalRow>().Where(row => row.OwnerId == owner).ExecuteDeleteAsync(token).ConfigureAwait(false);
        await DeleteUnlinkedPreviewsAsync(call, previews).ConfigureAwait(false);
        return removed;
    }

    /// <summary>
    /// Releases up to batchNodes history nodes from the head of the first member whose head still
    /// reaches nodes that no one else holds (UnreachedQuery), newest first, with the messages,
    /// responses, tool results and fork boundaries they carried; the member's head steps back to
    /// the parent of the oldest node released. False when no member has such history left.
    /// </summary>
    private static async Task<bool> ReleaseOneHistoryAsync(Call call, Guid[] set, int batchNodes)
    {
        CancellationToken token = call.Token;
        foreach (SessionRow member in await call.Sessions.Where(row => set.Contains(row.Id) && row.HeadNodeId != null)
            .OrderBy(row => row.Id).ToListAsync(token).ConfigureAwait(false))
        {
            List<Guid> doomed = await UnreachedAsync(call, member.HeadNodeId!.Value, batchNodes, set).ConfigureAwait(false);
            if (doomed.Count == 0)
                continue;
            List<HistoryNodeRow> nodes = await call.Set<HistoryNodeRow>().AsNoTracking().Where(row => doomed.Contains(row.Id))
                .OrderByDescending(row => row.Position).ToListAsync(token).ConfigureAwait(false);
            member.HeadNodeId = nodes[^1].ParentId;
            await call.SaveAsync().ConfigureAwait(false);

            Guid[] responses = [.. nodes.Where(row => row.ResponseId != null).Select(row => row.ResponseId!.Value)];
            Guid[] results = [.. nodes.Where(row => row.ToolResultId != null).Select(row => row.ToolResultId!.Value)];
            Guid[] boundaries = [.. nodes.Where(row => row.BoundaryId != null).Select(row => row.BoundaryId!.Value)];
            Guid[] messages = [.. nodes.Where(row => row.MessageId != null).Select(row => row.MessageId!.Value)
                .Concat(await call.Set<ModelResponseRow>().Where(row => responses.Contains(row.Id)).Select(row => row.MessageId).ToListAsync(token).ConfigureAwait(false))];
            Guid[] payloads = [.. await call.Set<ToolResultRow>().Where(row => results.Contains(row.Id)).Select(row => row.PayloadId).ToListAsync(token).ConfigureAwait(false)];
            Guid[] deltas = [.. await call.Set<ForkBoundaryRow>().Where(row => boundaries.Contains(row.Id)).Select(row => row.ContextDeltaId).ToListAsync(token).ConfigureAwait(false)];
            Guid[] previews = [.. await call.Set<HistoryPreviewLinkRow>().Where(row => doomed.Contains(row.NodeId)).Select(row => row.PreviewId).ToListAsync(token).ConfigureAwait(false)];

            if (call.DeriveImportDeleteIndexes)
                await DeletePreparedHistoryIndexesAsync(call, doomed).ConfigureAwait(false);
            await call.Set<HistoryPreviewLinkRow>().Where(row => doomed.Contains(row.NodeId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            // One node at a time, children before parents, since a node's parent and anchor links
            // restrict its deletion.
            foreach (HistoryNodeRow node in nodes)
                await call.Set<HistoryNodeRow>().Where(row => row.Id == node.Id).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ToolProjectionRow>().Where(row => results.Contains(row.ToolResultId)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ToolResultRow>().Where(row => results.Contains(row.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ToolResultPayloadRow>().Where(row => payloads.Contains(row.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ModelResponseRow>().Where(row => responses.Contains(row.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ChatMessageRow>().Where(row => messages.Contains(row.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await call.Set<ForkBoundaryRow>().Where(row => boundaries.Contains(row.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await ReleaseDeltasAsync(call, deltas).ConfigureAwait(false);
            await DeleteUnlinkedPreviewsAsync(call, previews).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The history a member made that a session outside the set still reaches (a fork sharing its
    /// early turns) passes to the first such session of the project whose path holds it, as a
    /// node's origin must be a session that exists.
    /// </summary>
    private const string AdoptQuery = """
WITH RECURSIVE path(SessionId, Kind, Id, ParentId) AS (
    SELECT s.Id, s.Kind, h.Id, h.ParentId FROM sessions s JOIN history_nodes h ON h.Id = s.HeadNodeId
    WHERE s.ProjectId IN (SELECT m.ProjectId FROM sessions m WHERE m.Id = ANY(@owners)) AND s.Id <> ALL(@owners)
    UNION
    SELECT p.SessionId, p.Kind, h.Id, h.ParentId FROM history_nodes h JOIN path p ON h.Id = p.ParentId)
UPDATE history_nodes n SET OriginId = r.SessionId, OriginKind = r.Kind
FROM (SELECT DISTINCT ON (Id) Id, SessionId, Kind FROM path ORDER BY Id, SessionId) r
WHERE n.Id = r.Id AND n.OriginId = ANY(@owners);
""";

    /// <summary>
    /// Deletes the member sessions (their grants, resume rows and usage summaries go with them),
    /// once the history they made that others still reach has passed to those others, and then
    /// the project, when a project is being deleted.
    /// </summary>
    private static async Task FinishAsync(Call call, Guid[] set, Guid? project)
    {
        if (set.Length != 0)
        {
            await call.Data.Database.OpenConnectionAsync(call.Token).ConfigureAwait(false);
            await using (DbCommand adopt = Command(call, AdoptQuery))
            {
                Parameter(adopt, "owners", set);
                await adopt.ExecuteNonQueryAsync(call.Token).ConfigureAwait(false);
            }
            // The links between members are cleared first, as a worker's origin restricts the
            // deletion of the session it came from.
            await call.Sessions.Where(row => set.Contains(row.Id) && row.OriginatingSessionId != null)
                .ExecuteUpdateAsync(setter => setter.SetProperty(row => row.OriginatingSessionId, (Guid?)null), call.Token).ConfigureAwait(false);
            await call.Sessions.Where(row => set.Contains(row.Id)).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
        }
        if (project is { } id)
            await call.Projects.Where(row => row.Id == id).ExecuteDeleteAsync(call.Token).ConfigureAwait(false);
    }
}
