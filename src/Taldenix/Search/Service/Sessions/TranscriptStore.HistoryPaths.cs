/*
 * Reads, walks and prunes an owner's history path. HeadAsync resolves the head by joining the
 * owner's session row to its head node, and it carries the head's position and the owner's floor
 * (HistoryStart) as a PathHead. WalkAsync and AncestorAtAsync then run raw SQL over the node set.
 * Both are clamped so that nothing below the floor is visible. Visible counts and on-path checks
 * come from the head's position and floor. Index deletion and the unreached query run as raw
 * commands that bind their parameters by name.
 */
using System.Data.Common;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// Stores and derives conversation history.
///
/// History is a parent-refed DAG: every node carries its parent's identifier and its own position
/// in the owner's visible sequence. The node at a given position is derived as the single ancestor
/// on the head's parent chain at that position.
/// </summary>
internal sealed partial class TranscriptStore
{
    private static async Task DeletePreparedHistoryIndexesAsync(Call call, IReadOnlyList<Guid> doomed)
    {
        // The list is turned into an array so that it can be bound as the array parameter used by
        // ANY(@nodes).
        var nodes = doomed.ToArray();

        // Derived index storage is removed through its keyed parents, dependents before the items
        // they reference.
        foreach (var sql in new[] {
            "DELETE FROM index_terms WHERE chunkid IN (\n    SELECT c.Id FROM index_chunks AS c JOIN index_items AS i ON i.Id = c.ItemId\n    WHERE i.MessageId = ANY(@nodes));",
            "DELETE FROM index_names WHERE itemid IN (\n    SELECT i.Id FROM index_items AS i WHERE i.MessageId = ANY(@nodes));",
            "DELETE FROM index_chunks WHERE ItemId IN (\n    SELECT i.Id FROM index_items AS i WHERE i.MessageId = ANY(@nodes));",
            "DELETE FROM index_items WHERE MessageId = ANY(@nodes);"
        })
        {
            await using var command = Command(call, sql);
            Parameter(command, "nodes", nodes);
            await command.ExecuteNonQueryAsync(call.Token);
        }
    }

    private static async Task<List<Guid>> UnreachedAsync(Call call, Guid head, int limit, Guid[] set)
    {
        // The connection is opened before the raw command runs. The reader returns one Guid per
        // row, taken from the first column.
        await call.Data.Database.OpenConnectionAsync(call.Token);
        await using var command = Command(call, UnreachedQuery);
        Parameter(command, "head", head);
        // The limit is widened to long before it is bound.
        Parameter(command, "limit", (long)limit);
        Parameter(command, "owners", set);
        var ids = new List<Guid>();
        await using var reader = await command.ExecuteReaderAsync(call.Token);
        while (await reader.ReadAsync(call.Token))
            ids.Add(reader.GetGuid(0));
        return ids;
    }

    /// <summary>
    /// Owners without a head node return null. SingleOrDefaultAsync throws if the join yields more
    /// than one row.
    /// </summary>
    private static Task<PathHead?> HeadAsync(Call call, Guid owner) =>
        call.Sessions.AsNoTracking().Where(principal => principal.Id == owner && principal.HeadNodeId != null)
            .Join(call.Set<HistoryNodeRow>().AsNoTracking(), principal => principal.HeadNodeId,
                node => (Guid?)node.Id,
                (principal, node) => new PathHead(node.Id, node.Position, principal.HistoryStart))
            .SingleOrDefaultAsync(call.Token);

    private static Task<List<HistoryNodeRow>> WalkAsync(Call call, PathHead head, Guid startId,
        int limit, int minimumPosition)
    {
        // A zero or negative limit returns an empty list without running a query.
        if (limit <= 0)
            return Task.FromResult<List<HistoryNodeRow>>([]);

        // The lower bound is raised to the floor. For example, minimumPosition 0 with floor 5
        // walks no lower than position 5.
        return call.Set<HistoryNodeRow>().FromSqlRaw(WalkQuery,
            startId, limit, Math.Max(minimumPosition, head.Floor)).AsNoTracking().ToListAsync(call.Token);
    }

    /// <summary>
    /// Negative or below-floor positions return null without a query. Only a result of exactly one
    /// row counts as found; zero rows or several rows give null.
    /// </summary>
    private static async Task<HistoryNodeRow?> AncestorAtAsync(Call call, PathHead head, int position) =>
        position < 0 || position < head.Floor ? null
            : (await call.Set<HistoryNodeRow>().FromSqlRaw(SeekQuery, head.Id, position).AsNoTracking()
                .ToListAsync(call.Token).ConfigureAwait(false)) is [{ } found] ? found : null;

    /// <summary>
    /// A node is on the path only if its position lies between the floor and the head's position,
    /// and the ancestor at that position is that same node.
    /// </summary>
    private static async Task<bool> OnPathAsync(Call call, PathHead? head, HistoryNodeRow node) =>
        head is not null && node.Position <= head.Position && node.Position >= head.Floor
        && (await AncestorAtAsync(call, head, node.Position))?.Id == node.Id;

    /// <summary>
    /// For example, head position 9 and floor 3 give 7 visible nodes. A floor above the head's
    /// position plus one gives 0.
    /// </summary>
    private static int VisibleCount(PathHead? head) => head is null ? 0 : Math.Max(head.Position + 1 - head.Floor, 0);

    /// <summary>
    /// The owner's visible history floor.
    /// </summary>
    private static Task<int> FloorAsync(Call call, Guid owner) =>
        call.Sessions.AsNoTracking().Where(row => row.Id == owner).Select(row => row.HistoryStart)
            .FirstOrDefaultAsync(call.Token);

    private static async Task<long> NextActivityAsync(Call call, Guid owner)
    {
        var principal = await call.OwnerAsync(owner, "The conversation does not exist.");
        // The checked addition throws OverflowException at long.MaxValue instead of wrapping. The
        // new value is stored on the principal and returned.
        principal.ActivitySequence = checked(principal.ActivitySequence + 1);
        return principal.ActivitySequence;
    }

    private static async Task<List<GrantSource>> VisibleGrantsAsync(Call call, Guid owner)
    {
        // An owner with no session row gets floor 0 from FirstOrDefaultAsync.
        var floor = await FloorAsync(call, owner);
        return await call.Data.Database.SqlQueryRaw<GrantSource>(GrantQuery, owner, floor)
            .ToListAsync(call.Token);
    }

    private static async Task<TurnWindow> ReadTurnPointsAsync(Call call, OwnerArguments args)
    {
        var head = await HeadAsync(call, args.OwnerId);
        // The walk starts at the head with no limit and minimum 0, so only the owner's floor
        // bounds it.
        var walk = head is null ? [] : await WalkAsync(call, head, head.Id, int.MaxValue, 0);
        // Only the walked nodes and the visible count are filled in; every other collection is
        // left empty.
        return new TurnWindow(RowMap.Dtos<HistoryNodeRowDto>(walk), Array.Empty<ToolResultRowDto>(),
            Array.Empty<ToolResultPayloadRowDto>(), Array.Empty<PreviewDescriptorDto>(),
            Array.Empty<HumanQuestionStateDto>(), Array.Empty<PeerQuestionStateDto>(), VisibleCount(head));
    }
}
