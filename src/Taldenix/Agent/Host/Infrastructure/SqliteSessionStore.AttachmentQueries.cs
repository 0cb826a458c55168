/*
 * Reads preview records for the session store using untracked EF Core queries. One query turns
 * preview ids into attachment grants, and the other groups linked preview descriptors by history
 * node.
 */
using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing {
	static async Task<IReadOnlyList<AttachmentGrant>> QueryAttachmentGrantsAsync(
		IReadOnlyList<Guid> previewIds,
		AgentDbContext data,
		CancellationToken cancellationToken) {
		if (previewIds.Count == 0) return Array.Empty<AttachmentGrant>();
		// An id is skipped if it has no matching record or its record has neither path, and a
		// repeated id matches only one row, so the result can be shorter than previewIds.
		var rows = await data.PreviewRecords.AsNoTracking()
			.Where(row => previewIds.Contains(row.Id)
				&& (row.SourcePath != null || row.SnapshotPath != null))
			.Select(row => new GrantRow(row.Id, row.SourcePath, row.SnapshotPath))
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		var grants = new List<AttachmentGrant>();
		grants.AddRange(rows.Select(Grant));
		return grants;
	}

	static async Task<ILookup<Guid, AttachmentPreviewDescriptor>> QueryAttachmentPreviewDescriptorsAsync(
		IReadOnlyCollection<Guid> nodeIds,
		AgentDbContext data,
		CancellationToken cancellationToken) {
		// An empty lookup yields an empty sequence for any key, so callers can index the result
		// without checking it first.
		if (nodeIds.Count == 0) return Enumerable.Empty<AttachmentPreviewDescriptor>().ToLookup(_ => Guid.Empty);
		var rows = await data.HistoryPreviewLinks.AsNoTracking()
			.Where(link => nodeIds.Contains(link.NodeId))
			.Join(
				data.PreviewRecords.AsNoTracking(),
				link => link.PreviewId,
				preview => preview.Id,
				(link, preview) => new {link, preview})
			.OrderBy(row => row.link.Position)
			.Select(row => new {
				Holder = row.link.NodeId,
				row.link.Position,
				Id = row.preview.Id,
				Name = row.preview.Name,
				Classification = row.preview.Classification,
				Status = row.preview.Status
			})
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// ToLookup keeps source order within each group, so each node's descriptors stay sorted by
		// link Position.
		return rows
			.ToLookup(row => row.Holder, row => new AttachmentPreviewDescriptor(row.Id, row.Position, row.Name, row.Classification, row.Status));
	}
}
