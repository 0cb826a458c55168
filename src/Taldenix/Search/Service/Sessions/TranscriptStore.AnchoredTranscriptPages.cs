/*
 * Pages through history nodes tied to results for one tool and feature within the head's position
 * range, keeping only nodes that OnAnchoredPathAsync accepts against the head's ancestor chain.
 * The chain is loaded once, and a cache of granted result services is shared across all checks in
 * the call.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore {
    /// <summary>Loads a bounded anchored transcript slice by walking ancestors.</summary>
    public async Task<(List<HistoryNodeRow> Rows, long? NextBeforeSequence)> LoadAnchoredTranscriptPageAsync(
        Call call,
        PathHead head,
        string? toolId,
        string? toolFeature,
        TranscriptPageDto page) {
        List<HistoryNodeRow> ancestors = await call.Set<HistoryNodeRow>()
            .FromSqlRaw(AnchorChainQuery, head.Id)
            .AsNoTracking()
            .ToListAsync(call.Token).ConfigureAwait(false);
        // Ancestor positions map to node ids so each candidate can be checked against the chain.
        var ancestorPositions = ancestors.ToDictionary(row => row.Position, row => row.Id);
        var grantedResultServices = new Dictionary<int, HashSet<Guid>>();
        IQueryable<HistoryNodeRow> query = from result in call.Set<ToolResultRow>().AsNoTracking()
                                         where result.ToolId == toolId &&
                                               result.Feature == toolFeature
                                         join node in call.Set<HistoryNodeRow>().AsNoTracking() on (Guid?)result.Id equals node.ToolResultId
                                         where node.Position <= head.Position && node.Position >= head.Floor
                                         select node;
        // The defaults leave a side open. For example, a head at position 10 gives before = 11, so
        // the head itself is included; after = -1 admits position 0.
        long after = page.AfterSequence ?? -1L, before = page.BeforeSequence ?? head.Position + 1L;
        query = page.NewestFirst ? query.Where(node => node.Position < before).OrderByDescending(node => node.Position).ThenBy(node => node.Id)
                                 : query.Where(node => node.Position > after).OrderBy(node => node.Position).ThenBy(node => node.Id);
        var rows = new List<HistoryNodeRow>();
        const int chunkSize = 256;
        // The loop collects up to Limit + 1 accepted rows; the extra row only signals that another
        // page exists.
        for (int skip = 0; rows.Count <= page.Limit; skip += chunkSize) {
            List<HistoryNodeRow> chunk = await query.Skip(skip).Take(chunkSize).ToListAsync(call.Token).ConfigureAwait(false);
            foreach (HistoryNodeRow node in chunk) {
                if (rows.Count > page.Limit) break;
                if (await OnAnchoredPathAsync(call, head, ancestorPositions, grantedResultServices, node).ConfigureAwait(false)) rows.Add(node);
            }
            // A short chunk means the query is exhausted.
            if (chunk.Count < chunkSize) break;
        }
        bool has = rows.Count > page.Limit;
        if (has) rows.RemoveAt(rows.Count - 1);
        // For example, with Limit 2 and accepted positions 9, 7, 5, position 5 is dropped and 7 is
        // returned as the cursor.
        return (rows, has ? rows[^1].Position : null);
    }
}
