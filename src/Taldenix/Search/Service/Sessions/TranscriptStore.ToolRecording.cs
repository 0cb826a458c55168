/*
 * Records tool outcomes into a conversation transcript. RecordProjectionAsync checks that a tool
 * result belongs to the owner, through its model response or its timeline event, makes sure the
 * parent's projection exists, upserts the tool projection and attaches previews to its history
 * node. RecordToolResultAsync checks the execution context's owner, builds the result row and an
 * optional payload row, attaches a history node through the response or the timeline, and adds
 * history and tool previews from one preview decision.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<ToolProjectionRowDto> RecordProjectionAsync(Call call, RecordProjectionArguments args)
    {
        var tool = await call.Set<ToolResultRow>().AsNoTracking().FirstOrDefaultAsync(row => row.Id == args.Projection.ToolResultId, call.Token).ConfigureAwait(false);
        IHistoryComponent component;
        // A missing tool row has no ResponseId, so it falls into this branch, where the null check
        // throws the not-found error.
        if ((tool?.ResponseId) is not Guid responseId)
        {
            if (tool is null || !await call.Set<TimelineEventRow>().AnyAsync(row => row.Id == tool.TimelineEventId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false))
            {
                throw Fail.NotFound("The projected tool result does not belong to this conversation.");
            }

            component = call.Get<TimelineEventRow>(call.Projection(tool.TimelineEventId));
        }
        else
        {
            if (!await call.Set<ModelResponseRow>().AnyAsync(row => row.Id == responseId && row.Context.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false))
            {
                throw Fail.NotFound("The projected tool result does not belong to this conversation.");
            }

            component = call.Get<ModelResponseRow>(call.Projection(responseId));
        }

        // The parent projection is ensured before the tool projection is upserted beneath it.
        await component.EnsureProjectionAsync(call).ConfigureAwait(false);
        await call.Projection(args.Projection.ToolResultId).UpsertAsync(call, RowMap.Entity<ToolProjectionRow>(args.Projection)).ConfigureAwait(false);
        // FirstAsync throws if no history node references this projection after the upsert.
        var node = await call.Set<HistoryNodeRow>().AsNoTracking().FirstAsync(row => row.ToolProjectionId == args.Projection.Id, call.Token).ConfigureAwait(false);
        var owner = (args.OwnerKind, args.OwnerId);
        var sequence = await call.OwnerStore(owner).LatestNodeSequenceAsync(call, owner).ConfigureAwait(false);
        // Previews go one past the owner's latest node sequence; a latest sequence of 7 places
        // them at 8.
        await AddHistoryPreviewsAsync(call, args.OwnerId, node.Id, args.Previews, args.Links, sequence + 1L).ConfigureAwait(false);
        return RowMap.Dto<ToolProjectionRowDto>(args.Projection);
    }

    public async Task<RecordedToolResultRows> RecordToolResultAsync(Call call, RecordToolResultArguments args)
    {
        // Ownership is resolved before the execution context is checked against the same owner.
        await call.OwnerAsync(args.OwnerId).ConfigureAwait(false);
        if (!await call.Set<ExecutionContextRow>().AnyAsync(row => row.Id == args.Result.ExecutionContextId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false))
        {
            throw Fail.NotFound("The tool context does not belong to this conversation.");
        }

        var result = RowMap.Entity<ToolResultRow>(args.Result);
        // Empty content produces no payload row, and the returned payload DTO is then null.
        var payload = args.Payload.Content.Length == 0
            ? null
            : RowMap.Entity<ToolResultPayloadRow>(args.Payload);
        if (payload is not null)
        {
            payload.ToolResultId = result.Id;
        }

        HistoryNodeRow node;
        // Results tied to a model response are appended to that response; all others become
        // timeline entries.
        if (result.ResponseId.HasValue)
        {
            node = ToolResultNode(call, result, payload);
            var response = call.Get<ModelResponseRow>(call.Projection(result.ResponseId.Value));
            await response.AppendToolResultAsync(call, node).ConfigureAwait(false);
        }
        else
        {
            node = await RecordTimelineToolResultAsync(call, args.OwnerId, result, payload).ConfigureAwait(false);
        }
        // The rows are only added to the set here, after the node is built.
        call.Set<ToolResultRow>().Add(result);
        if (payload is not null)
        {
            call.Set<ToolResultPayloadRow>().Add(payload);
        }

        var text = ToolResultText(args.Result);
        // One preview decision is reused for both the history node and the tool previews.
        var preview = await DecideAsync(call, args.Policy, text, Purpose.TurnPreview, v => v.Global).ConfigureAwait(false);
        await AddHistoryPreviewsAsync(call, args.OwnerId, node.Id, [preview], []).ConfigureAwait(false);
        await AddToolPreviewsAsync(call, args.OwnerId, result, text, preview).ConfigureAwait(false);
        return new RecordedToolResultRows(
            RowMap.Dto<ToolResultRowDto>(result),
            payload is null ? null : RowMap.Dto<ToolResultPayloadRowDto>(payload),
            RowMap.Dto<HistoryNodeRowDto>(node));
    }
}
