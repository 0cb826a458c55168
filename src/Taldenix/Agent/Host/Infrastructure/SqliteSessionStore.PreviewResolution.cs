/*
 * Gathers the attachment previews linked to a set of input ids with one read-only query that joins
 * pending preview links to preview records. It then groups the results per input as immutable
 * descriptors, with rows ordered by link position.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Snapshot previews are mutable session-core state; the store encapsulates the whole
    /// preview aggregate and returns only immutable descriptors.
    /// </summary>
    private static async Task<ILookup<Guid, AttachmentPreviewDescriptor>> ResolvePreviewsAsync(
        AgentDbContext data,
        IReadOnlyCollection<Guid> inputIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id set skips the database round trip. The key selector never runs on an empty
        // sequence.
        if (inputIds.Count == 0)
        {
            return Array.Empty<AttachmentPreviewDescriptor>().ToLookup(_ => Guid.Empty);
        }

        // The inner join drops any link whose preview record is absent. Contains filters the links
        // to the given input ids.
        var rows = await data.PendingPreviewLinks.AsNoTracking()
            .Where(link => inputIds.Contains(link.InputId))
            .Join(
                data.PreviewRecords.AsNoTracking(),
                link => link.PreviewId,
                preview => preview.Id,
                (link, preview) => new { link, preview })
            .OrderBy(joined => joined.link.Position)
            .Select(joined => new
            {
                Holder = joined.link.InputId,
                joined.link.Position,
                Id = joined.preview.Id,
                Name = joined.preview.Name,
                Classification = joined.preview.Classification,
                Status = joined.preview.Status,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // ToLookup keeps source order inside each group, so every input's descriptors stay sorted
        // by Position. An id with no links yields an empty sequence.
        return rows.ToLookup(
            row => row.Holder,
            row => new AttachmentPreviewDescriptor(
                row.Id, row.Position, row.Name, row.Classification, row.Status));
    }

}
