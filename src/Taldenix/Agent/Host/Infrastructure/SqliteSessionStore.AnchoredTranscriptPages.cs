/*
 * Reads one page of history nodes whose tool result matches a given tool id and feature, limited
 * to the head's floor-to-position range and paged by position in either direction. Matching nodes
 * are pulled in ordered batches, and each is kept only if OnAnchoredPathAsync accepts it, using
 * the anchor-chain rows loaded for the head.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Returns the kept rows and, when more rows exist past the page, the position of the last
    /// returned row as the cursor for the next call.
    /// </summary>
    private static async Task<(List<HistoryNodeRow> Rows, long? NextSequence)> ReadPageAsync(
        AgentDbContext data,
        PathHead head,
        string toolId,
        string toolFeature,
        TranscriptPage page,
        CancellationToken cancellationToken)
    {
        var candidates = await data.HistoryNodes
            .FromSqlRaw(AnchorChainQuery, Key(head.Id))
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The position-to-id map and the result cache start fresh per call and are shared by every
        // OnAnchoredPathAsync check below.
        var byPosition = candidates.ToDictionary(row => row.Position, row => row.Id);
        var anchoredResults = new Dictionary<int, HashSet<Guid>>();

        // Fetch only the matching tool-result (tool_id, feature) pairs. The
        // projection still needs the node's position/id to decide whether the
        // claim lands on the path being read.
        var anchors = from result in data.ToolResults.AsNoTracking()
            where (result.ToolId == toolId) && (result.Feature == toolFeature)
            join node in data.HistoryNodes.AsNoTracking() on result.Id equals node.ToolResultId
            where (node.Position <= head.Position) && (node.Position >= head.Floor)
            select node;
        // Missing cursors open the range fully: with head.Position 10, before defaults to 11, so
        // position 10 is included.
        var after = page.AfterSequence ?? -1;
        var before = page.BeforeSequence ?? (head.Position + 1);
        // ThenBy on Id makes ties at one position order the same way in each query, so Skip/Take
        // batches neither repeat nor drop rows.
        IOrderedQueryable<HistoryNodeRow> query = page.NewestFirst
            ? anchors.Where(node => node.Position < before)
                .OrderByDescending(node => node.Position).ThenBy(node => node.Id)
            : anchors.Where(node => node.Position > after)
                .OrderBy(node => node.Position).ThenBy(node => node.Id);
        var rows = new List<HistoryNodeRow>();
        const int batchSize = 256;
        var offset = 0;

        // Collects up to Limit + 1 accepted rows; the extra row only signals that another page
        // exists.
        while (rows.Count <= page.Limit)
        {
            var batch = await query.Skip(offset).Take(batchSize).ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var row in batch)
            {
                if (rows.Count > page.Limit)
                {
                    break;
                }

                if (await OnAnchoredPathAsync(data, head, byPosition, anchoredResults, row, cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(row);
                }
            }

            // A short batch means the query has no more rows.
            if (batch.Count < batchSize)
            {
                break;
            }

            offset += batchSize;
        }

        var hasMore = rows.Count > page.Limit;
        // Drops the probe row so the page holds at most Limit rows.
        if (hasMore) rows.RemoveAt(rows.Count - 1);
        return (rows, hasMore ? rows[^1].Position : null);
    }
}
