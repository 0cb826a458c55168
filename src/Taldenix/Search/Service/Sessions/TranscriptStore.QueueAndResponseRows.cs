/*
 * Reads the transcript store's queue, question, response-row, tool-payload, preview and grant
 * data, turning entity rows into DTOs. Each method takes a Call, which supplies the entity sets,
 * shared-SQL access, store id, device path and cancellation token. Several methods query once per
 * queue entry, run id or history node inside a loop, so their cost grows with those counts.
 * ResponseRowsAsync resolves the context head, walks it, and loads the referenced responses in one
 * batch before building a row per node. ListGrantsAsync merges conversation-scope and run-scope
 * grants into one winner per id, then attaches that winner's details to matching attachment
 * grants.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    // ---------------------------------------------------------------- reads

    private static async Task<QueueSnapshotDto> QueueSnapshotAsync(Call call, Guid owner)
    {
        // The failed and pending counts come from the queue helper, scoped to this store and
        // owner.
        var (failed, pending) = await call.Queue().QueueCountsAsync(call.StoreId, owner).ConfigureAwait(false);
        // Paused stays false when there is no device path, and also when the control table has no
        // row for it, because FirstOrDefault on an empty result gives false.
        bool paused = false;
        if (call.DevicePath is not null)
        {
            paused = (await call.QuerySharedAsync(
                    "SELECT paused FROM prompt_queue_control WHERE device_local_path = {0}",
                    (DbDataReader reader) => reader.GetInt64(0) != 0,
                    call.DevicePath).ConfigureAwait(false)).FirstOrDefault();
        }

        // Only pending or running entries are projected, oldest enqueue time first.
        var active = await call.Set<PromptQueueRow>().Where(row => row.OwnerPartyId == owner
            && (row.Status == PromptStatuses.Pending || row.Status == PromptStatuses.Running)).OrderBy(row => row.EnqueuedAt)
            .ToListAsync(call.Token).ConfigureAwait(false);

        var projected = new List<ActiveQueueEntryDto>();
        foreach (var entry in active)
        {
            // Deliveries and attachments are two extra queries per active entry, each kept in
            // Ordinal order.
            var deliveries = await call.Set<InputDeliveryRow>().Where(row => row.PromptQueueItemId == entry.Id).OrderBy(row => row.Ordinal)
                .ToListAsync(call.Token).ConfigureAwait(false);
            var attachments = await call.Set<InputAttachmentRow>().Where(row => row.PromptQueueItemId == entry.Id).OrderBy(row => row.Ordinal)
                .ToListAsync(call.Token).ConfigureAwait(false);
            // The entry's policy is reduced to "memoize" or "ingest". Each input's artifact
            // reference falls back to HydratedFrom when it has no SHA-256.
            projected.Add(new ActiveQueueEntryDto(
                entry.Id,
                entry.EnqueuedAt,
                entry.LastError,
                entry.Effort,
                entry.ResponseRunId,
                ModelCapabilities.WantsMemoize(entry.Policy) ? "memoize" : "ingest",
                deliveries.Select(row => new ActiveQueueInputDto(row.RunInputId, row.Kind, row.TextValue, row.ArtifactSha256 ?? row.HydratedFrom, row.Ordinal)).ToArray(),
                attachments.Select(row => new ActiveQueueAttachmentDto(row.Id, row.ArtifactSha256, row.CapturedName, row.DetectedLanguage, row.ByteSize, row.ImageWidth, row.ImageHeight, row.Ordinal)).ToArray()));
        }

        return new QueueSnapshotDto(failed, pending, paused, projected.ToArray());
    }

    private static async Task<(HumanQuestionStateDto[] Human, PeerQuestionStateDto[] Peers)> ActiveQuestionStatesAsync(Call call, Guid owner, Guid[] runIds)
    {
        // Human questions are matched by owner, but peer questions are matched per run id in the
        // loop below.
        var human = await call.Set<HumanQuestionRow>().Where(row => row.OwnerPartyId == owner && row.Status == HumanQuestionStatuses.Pending)
            .OrderBy(row => row.CreatedAt).ToListAsync(call.Token).ConfigureAwait(false);

        var peers = new List<PeerQuestionStateDto>();
        foreach (var id in runIds)
        {
            var rows = await call.Set<PeerQuestionRow>().Where(row => row.ModelResponseId == id && row.Status == PeerQuestionStatuses.Pending)
                .OrderBy(row => row.CreatedAt).ToListAsync(call.Token).ConfigureAwait(false);
            // Runs with no pending peer question are left out, so Peers can be shorter than
            // runIds.
            if (rows.Count > 0)
            {
                peers.Add(new PeerQuestionStateDto(id, rows.Select(row => new PeerQuestionDto(row.Id, row.QuestionText, row.AskerRunId)).ToArray()));
            }
        }

        return (human.Select(row => new HumanQuestionStateDto(row.Id, row.QuestionText, row.Choice1, row.Choice2, row.Default1, row.CreatedAt)).ToArray(), peers.ToArray());
    }

    /// <summary>Per-response prompt rows for the responses on the resident path.</summary>
    private static async Task<ResponseRows> ResponseRowsAsync(Call call, Guid owner, Guid? contextId)
    {
        // The walk runs from the head's tip down to its floor, and int.MaxValue lifts any limit on
        // the node count.
        var head = await ResolveHeadAsync(call, contextId).ConfigureAwait(false);
        var nodes = await WalkAsync(call, head, head.Tip, int.MaxValue, head.Floor).ConfigureAwait(false);
        // Both the final and the progressive response ids are gathered, nulls dropped, and the set
        // removes duplicates so each response is fetched once.
        var ids = new HashSet<Guid>(nodes.SelectMany(node => new[] { node.ModelResponseId, node.ModelResponseProgressiveId }).Where(id => id is not null).Select(id => id!.Value));
        // An empty id set skips the query and leaves the lookup empty.
        var responses = ids.Count == 0
            ? new Dictionary<Guid, ModelResponseRow>()
            : (await call.Set<ModelResponseRow>().Where(row => ids.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false))
                .ToDictionary(row => row.Id);

        var rows = new List<ResponseAssistantRowDto>();
        // Nodes without a response id produce no row.
        foreach (var node in nodes.Where(node => node.ModelResponseId is not null))
        {
            var response = responses[node.ModelResponseId!.Value];
            var progressive = node.ModelResponseProgressiveId is null ? null : responses[node.ModelResponseProgressiveId.Value];
            // The enqueue time comes from the live queue row, then from the parked lookup, then 0.
            // It is also 0 when the response has no queue item.
            long queuedAt = response.QueueItemId is Guid queueId
                ? (await call.Set<PromptQueueRow>().Where(row => row.Id == queueId).Select(row => (long?)row.EnqueuedAt)
                    .FirstOrDefaultAsync(call.Token).ConfigureAwait(false)
                   ?? await ParkedQueuedAtAsync(call, queueId).ConfigureAwait(false)
                   ?? 0)
                : 0;
            // Node inputs are read in Ordinal order, and entries with null text are dropped
            // instead of kept as empty strings.
            var texts = (await call.Set<NodeInputRow>().Where(row => row.HistoryNodeId == node.Id).OrderBy(row => row.Ordinal)
                .ToListAsync(call.Token).ConfigureAwait(false))
                .Select(row => row.TextValue).Where(text => text is not null).ToArray();

            // The progressive response's text is preferred over the final response's text whenever
            // a progressive response exists.
            rows.Add(new ResponseAssistantRowDto(
                response.Id,
                response.QueueItemId,
                node.Id,
                queuedAt,
                node.CreatedAt,
                response.Status,
                texts,
                progressive?.ResponseText ?? response.ResponseText,
                response.AccountingJson,
                response.ErrorMessage,
                FormatElapsed(response.StartedAt, response.CompletedAt)));
        }

        // Unlike ActiveQuestionStatesAsync, this list also includes failed human questions. Each
        // is flagged through the boolean in its DTO.
        var attention = await call.Set<HumanQuestionRow>().Where(row => row.OwnerPartyId == owner
            && (row.Status == HumanQuestionStatuses.Pending || row.Status == HumanQuestionStatuses.Failed)).OrderBy(row => row.CreatedAt)
            .ToListAsync(call.Token).ConfigureAwait(false);

        return new ResponseRows(
            rows.ToArray(),
            attention.Select(row => new ResponseHumanQuestionDto(row.Id, row.Status == HumanQuestionStatuses.Failed, row.QuestionText, row.HumanReason, row.CreatedAt)).ToArray());
    }

    private static async Task<ToolResultPayloadRowDto[]> ToolPayloadsAsync(Call call, IEnumerable<ToolResultRow> results)
    {
        // The ids of the passed results are translated into the query's Contains filter. The
        // output is grouped by result id and then ordered by payload ordinal.
        var payloads = await call.Set<ToolResultPayloadRow>()
            .Where(payload => results.Select(result => result.Id).Contains(payload.ToolResultId))
            .OrderBy(payload => payload.ToolResultId).ThenBy(payload => payload.PayloadOrdinal)
            .ToListAsync(call.Token).ConfigureAwait(false);
        return payloads.Select(payload => new ToolResultPayloadRowDto(payload.ToolResultId, payload.PayloadOrdinal, payload.PayloadType, payload.ArtifactSha256, payload.TextValue)).ToArray();
    }

    private static async Task<PreviewDescriptorDto[]> PreviewsForAsync(Call call, IReadOnlyCollection<Guid> inputIds)
    {
        // An empty id list returns at once without querying.
        if (inputIds.Count == 0)
        {
            return Array.Empty<PreviewDescriptorDto>();
        }

        var rows = await call.Set<InputPreviewDescriptorRow>().Where(row => inputIds.Contains(row.NodeInputId))
            .OrderBy(row => row.NodeInputId).ThenBy(row => row.Ordinal).ToListAsync(call.Token).ConfigureAwait(false);
        // Null start and end streams become empty byte arrays. Thumbnail fields pass through
        // unchanged.
        return rows.Select(row => new PreviewDescriptorDto(row.NodeInputId, row.TooLarge, row.StartStream ?? Array.Empty<byte>(), row.EndStream ?? Array.Empty<byte>(), row.StartLine, row.EndLine, row.StartColumn, row.EndColumn, row.ThumbnailMime, row.ThumbnailBytes)).ToArray();
    }

    public static async Task<GrantList> ListGrantsAsync(Call call, OwnerArguments args)
    {
        // With no conversation lineage, only run-scope grants are collected.
        var convoId = await call.ConversationLineageAsync().ConfigureAwait(false);
        var grants = new List<GrantSource>();

        if (convoId is not null)
        {
            // The lineage covers the conversation itself and its direct children only, one level
            // deep.
            var lineages = await call.Set<ConversationRow>().Where(row => row.Id == convoId || row.ParentConversationId == convoId)
                .Select(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
            var convs = await call.Set<PromptHistoryConversationGrantRow>().Where(row => row.OwnerPartyId == args.Owner && lineages.Contains(row.ConversationId))
                .ToListAsync(call.Token).ConfigureAwait(false);
            grants.AddRange(convs.Select(row => new GrantSource(row.ConversationId, "conversation", row.GrantedAt, row.GrantedByUser, row.GrantedByRun)));
        }

        var runIds = await call.ResidentResponseRunIdsAsync().ConfigureAwait(false);
        if (runIds.Count > 0)
        {
            var runs = await call.Set<PromptHistoryRunGrantRow>().Where(row => row.OwnerPartyId == args.Owner && runIds.Contains(row.ModelResponseId))
                .ToListAsync(call.Token).ConfigureAwait(false);
            grants.AddRange(runs.Select(row => new GrantSource(row.ModelResponseId, "run", row.GrantedAt, row.GrantedByUser, row.GrantedByRun)));
        }

        var byResponse = new Dictionary<Guid, GrantSource>();
        // Conversation-scope grants sort first and newer grants sort before older ones, and TryAdd
        // keeps the first grant seen for each id. For example, a run grant at time 200 and a
        // conversation grant at time 100 on the same id leave the conversation grant as the
        // winner.
        foreach (var grant in grants.OrderByDescending(grant => grant.Scope == "conversation").ThenByDescending(grant => grant.GrantedAt))
        {
            byResponse.TryAdd(grant.Id, grant);
        }

        // With no grants the attachment query is skipped.
        if (byResponse.Count == 0)
        {
            return new GrantList(Array.Empty<GrantDto>());
        }

        // Attachment grants are matched by response id against the winning grant keys, which may
        // have come from conversation ids or run ids.
        var attachments = await call.Set<AttachmentGrantRow>().Where(row => row.OwnerPartyId == args.Owner && byResponse.Keys.Contains(row.ModelResponseId))
            .ToListAsync(call.Token).ConfigureAwait(false);

        return new GrantList(attachments.Select(row =>
        {
            // This lookup cannot miss, because the query above only returns rows whose response id
            // is among the keys.
            var grant = byResponse[row.ModelResponseId];
            return new GrantDto(row.ModelResponseId, row.ArtifactSha256, row.CapturedName, grant.Scope, grant.GrantedAt, grant.GrantedByUser, grant.GrantedByRun);
        }).ToArray());
    }
}
