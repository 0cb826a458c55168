/*
 * Stores and reads attachment previews, linking each preview record either to a pending input or
 * to a history node, each link with its own position. AddPendingPreviews and AddHistoryPreviews
 * add the records together with their links, and LinkInputPreviewsAsync copies an input's pending
 * links onto a history node without removing them. A single preview is returned only when it is
 * linked to one of the owner's pending inputs or to a node on the head's ancestor chain at or
 * above the head floor. Grants map a preview to a path, and SourcePath wins over SnapshotPath.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Globalization;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
{
    /// <summary>
    /// holderId is either a pending input id or a history node id, and the preview must be linked
    /// to it under this owner.
    /// </summary>
    public async Task<AttachmentPreview> ReadAttachmentPreviewAsync(ConversationOwner owner, Guid holderId, Guid previewId, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // An unknown preview id throws from SingleAsync.
        var record = await data.PreviewRecords.AsNoTracking().SingleAsync(row => row.Id == previewId, cancellationToken).ConfigureAwait(false);
        var preview = new AttachmentPreview(record.Id, record.Name, record.Classification, record.MediaType,
            record.OriginalLength, record.Status, record.Width, record.Height, record.Png, record.UnavailableReason)
        {
            SourcePath = record.SourcePath,
            SnapshotPath = record.SnapshotPath,
        };
        // Without a head the floor is 0, so no history positions are cut off.
        var floor = (await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false))?.Floor ?? 0;
        // The pending-link check runs first, and the raw query runs only when it fails. That query
        // starts at the owner's head node and follows ParentId, stopping at the first node whose
        // Position is below the floor; with floor 5 no node under Position 5 is reached. It then
        // counts links where that path contains holderId as a node linked to previewId.
        var exists = await data.PendingPreviewLinks.AnyAsync(link => link.InputId == holderId && link.PreviewId == previewId
                && data.InputDeliveries.Any(input => input.Id == holderId && input.OwnerId == owner.Id), cancellationToken).ConfigureAwait(false)
            || (await data.Database.SqlQueryRaw<int>(
                """
                WITH RECURSIVE path(Id, ParentId) AS (
                  SELECT n.Id, n.ParentId FROM history_nodes n
                  JOIN sessions o ON o.HeadNodeId = n.Id AND o.Id = {0}
                  WHERE n.Position >= {1}
                  UNION ALL
                  SELECT n.Id, n.ParentId FROM history_nodes n JOIN path p ON n.Id = p.ParentId
                  WHERE n.Position >= {1})
                SELECT COUNT(*) AS Value FROM path
                  JOIN history_preview_links l ON l.NodeId = path.Id
                  WHERE l.NodeId = {2} AND l.PreviewId = {3}
                """, Key(owner.Id), floor, Key(holderId), Key(previewId)).ToListAsync(cancellationToken).ConfigureAwait(false)).Single() != 0;
        // The preview is read before this check, but it is returned only when the link exists.
        if (!exists)
            throw new KeyNotFoundException("The wanted preview is not part of that conversation.");
        return preview;
    }

    public async Task<IReadOnlyList<AttachmentGrant>> ReadAttachmentGrantsAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The head read and the grant query share one read transaction.
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var floor = (await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false))?.Floor ?? 0;
        var rows = await data.Database.SqlQueryRaw<GrantRow>(GrantQuery, Key(owner.Id), floor).ToListAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(Grant).ToList();
    }

    /// <summary>
    /// When both paths are set, SourcePath is used.
    /// </summary>
    private static AttachmentGrant Grant(GrantRow row) => new(row.Id, row.SourcePath ?? row.SnapshotPath);

    /// <summary>
    /// SqlQueryRaw maps columns by name, so GrantQuery must return Id, SourcePath and SnapshotPath.
    /// </summary>
    private sealed record GrantRow(Guid Id, string? SourcePath, string? SnapshotPath);

    private static async Task<IReadOnlyList<AttachmentGrant>> GrantsOfAsync(AgentDbContext data, IReadOnlyList<Guid> previewIds, CancellationToken cancellationToken)
    {
        // An empty id list returns at once, with no query.
        if (previewIds.Count == 0) return [];
        // Records with neither path, and ids with no record, are dropped, so the result can be
        // shorter than previewIds.
        var rows = await data.PreviewRecords.AsNoTracking()
            .Where(row => previewIds.Contains(row.Id) && (row.SourcePath != null || row.SnapshotPath != null))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var order = previewIds.ToList();
        // Rows are put back into the caller's order by their first index in previewIds; the
        // null-forgiving operator is backed by the path filter above.
        return rows.OrderBy(row => order.IndexOf(row.Id)).Select(row => new AttachmentGrant(row.Id, (row.SourcePath ?? row.SnapshotPath)!)).ToList();
    }

    private static void AddPreviewRecords(AgentDbContext data, IReadOnlyList<PreparedAttachmentPreview> previews)
    {
        foreach (var prepared in previews)
        {
            var preview = prepared.Preview;
            data.PreviewRecords.Add(SessionRowCodec.WritePreview(preview));
        }
    }

    private static void AddHistoryPreviews(AgentDbContext data, Guid nodeId, IReadOnlyList<PreparedAttachmentPreview> previews)
    {
        AddPreviewRecords(data, previews);
        // Link positions come from each prepared preview, not from its index in the list.
        data.HistoryPreviewLinks.AddRange(previews.Select(prepared => new HistoryPreviewLinkRow
        {
            NodeId = nodeId,
            Position = prepared.Position,
            PreviewId = prepared.Preview.Id
        }));
    }

    private static void AddPendingPreviews(AgentDbContext data, Guid inputId, IReadOnlyList<PreparedAttachmentPreview> previews)
    {
        AddPreviewRecords(data, previews);
        data.PendingPreviewLinks.AddRange(previews.Select(prepared => new PendingPreviewLinkRow
        {
            InputId = inputId,
            Position = prepared.Position,
            PreviewId = prepared.Preview.Id
        }));
    }

    private static async Task<IReadOnlyList<AttachmentPreviewDescriptor>> LinkInputPreviewsAsync(AgentDbContext data, Guid inputId, Guid nodeId, CancellationToken cancellationToken)
    {
        // Indexing a lookup with a missing key gives an empty sequence, so an input without
        // previews adds no links and returns an empty array.
        var descriptors = (await PendingDescriptorsAsync(data, [inputId], cancellationToken).ConfigureAwait(false))[inputId].ToArray();
        // The pending links stay in place; only history links are added.
        data.HistoryPreviewLinks.AddRange(descriptors.Select(preview => new HistoryPreviewLinkRow
        {
            NodeId = nodeId,
            Position = preview.Position,
            PreviewId = preview.PreviewId
        }));
        return descriptors;
    }

    private static async Task<ILookup<Guid, AttachmentPreviewDescriptor>> PendingDescriptorsAsync(
        AgentDbContext data, IReadOnlyCollection<Guid> inputIds, CancellationToken cancellationToken)
    {
        // The empty lookup has no groups, so its key selector never runs.
        if (inputIds.Count == 0) return Enumerable.Empty<AttachmentPreviewDescriptor>().ToLookup(value => Guid.Empty);
        // The inner join drops links whose preview record is missing, and sorting by input and
        // then Position keeps each group in position order, which ToLookup preserves.
        var rows = await data.PendingPreviewLinks.AsNoTracking()
            .Where(row => inputIds.Contains(row.InputId))
            .Join(data.PreviewRecords.AsNoTracking(), link => link.PreviewId, preview => preview.Id, (link, preview) => new { link.InputId, link.Position, Preview = preview })
            .Select(joined => new { joined.InputId, joined.Position, joined.Preview.Id, joined.Preview.Name, joined.Preview.Classification, joined.Preview.Status })
            .OrderBy(row => row.InputId).ThenBy(row => row.Position)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row => new KeyValuePair<Guid, AttachmentPreviewDescriptor>(row.InputId, new AttachmentPreviewDescriptor(row.Id, row.Position, row.Name, row.Classification, row.Status))).ToLookup(row => row.Key, row => row.Value);
    }

    private static async Task<ILookup<Guid, AttachmentPreviewDescriptor>> HistoryDescriptorsAsync(
        AgentDbContext data, IReadOnlyCollection<Guid> nodeIds, CancellationToken cancellationToken)
    {
        // The history read mirrors the pending one, keyed by node id instead of input id.
        if (nodeIds.Count == 0) return Enumerable.Empty<AttachmentPreviewDescriptor>().ToLookup(value => Guid.Empty);
        var rows = await data.HistoryPreviewLinks.AsNoTracking()
            .Where(row => nodeIds.Contains(row.NodeId))
            .Join(data.
                PreviewRecords.AsNoTracking(), link => link.PreviewId, preview => preview.Id, (link, preview) => new { link.NodeId, link.Position, Preview = preview })
            .Select(joined => new { joined.NodeId, joined.Position, joined.Preview.Id, joined.Preview.Name, joined.Preview.Classification, joined.Preview.Status })
            .OrderBy(row => row.NodeId).ThenBy(row => row.Position)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row => new KeyValuePair<Guid, AttachmentPreviewDescriptor>(row.NodeId, new AttachmentPreviewDescriptor(row.Id, row.Position, row.Name, row.Classification, row.Status))).ToLookup(row => row.Key, row => row.Value);
    }
}
