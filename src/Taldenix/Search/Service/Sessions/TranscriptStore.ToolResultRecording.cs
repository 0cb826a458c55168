/*
 * Records a tool result for a conversation, or returns the rows already stored for the same run
 * and invocation. The owning session is resolved first because its Kind and Id become the new
 * result's origin. New payload, result and history-node rows are built from the arguments and
 * linked by Id, and the node is then appended along with its previews.
 */
using System.Linq.Expressions;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    // Idempotent: when a result for the same run and invocation already exists, the stored rows
    // are returned unchanged instead of writing a duplicate.
    public static async Task<RecordedToolResultRows> RecordToolResultAsync(RecordToolResultArguments args, Call call)
    {
        var session = await call.OwnerAsync(args.OwnerId, "The tool-result conversation does not exist.").ConfigureAwait(false);
        // Read without tracking; SingleOrDefault allows at most one row per run and invocation
        // pair.
        var existing = await call.Set<ToolResultRow>().AsNoTracking().SingleOrDefaultAsync(row => row.RunId == args.Result.RunId && row.InvocationId == args.Result.InvocationId, call.Token).ConfigureAwait(false);
        if (existing is not null)
        {
            var stored = await call.Set<ToolResultPayloadRow>().AsNoTracking().SingleAsync(row => row.Id == existing.PayloadId, call.Token).ConfigureAwait(false);
            var historyNode = await call.Set<HistoryNodeRow>().AsNoTracking().SingleAsync(row => row.ToolResultId == existing.Id, call.Token).ConfigureAwait(false);
            // The leading true marks a replay of rows already stored.
            return new RecordedToolResultRows(true, RowMap.Dto<ToolResultRowDto>(existing), RowMap.Dto<ToolResultPayloadRowDto>(stored), RowMap.Dto<HistoryNodeRowDto>(historyNode), await HistoryDescriptorsAsync(call, [historyNode.Id]).ConfigureAwait(false));
        }

        var result = RowMap.Entity<ToolResultRow>(args.Result);
        result.OriginKind = session.Kind;
        result.OriginId = session.Id;
        result.PayloadId = args.Payload.Id;
        var node = RowMap.Entity<HistoryNodeRow>(args.Node);
        // Links through the Id mapped from args.Result, so that mapping must keep the Id.
        node.ToolResultId = result.Id;
        call.Set<ToolResultPayloadRow>().Add(RowMap.Entity<ToolResultPayloadRow>(args.Payload));
        call.Set<ToolResultRow>().Add(result);
        await AppendNodeAsync(call, session, node).ConfigureAwait(false);
        // Previews hang off node.Id, so the node must be appended first.
        await RecordPreviewsAsync(call, node.Id, args.Previews, args.Links, session.Id).ConfigureAwait(false);
        // The caller's payload is returned as given rather than remapped from the added entity.
        return new RecordedToolResultRows(
            false,
            RowMap.Dto<ToolResultRowDto>(result),
            args.Payload,
            RowMap.Dto<HistoryNodeRowDto>(node),
            await HistoryDescriptorsAsync(call, [node.Id]).ConfigureAwait(false));
    }
}
