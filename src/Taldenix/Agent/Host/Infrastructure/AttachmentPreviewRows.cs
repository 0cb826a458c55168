using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the store-owned attachment-preview domain (see those rows):
/// the preview record and both of its ownership links, over their own tables.</summary>
internal static class AttachmentPreviewRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<PreviewRecordRow>().ToTable("preview_records");

        model.Entity<PendingPreviewLinkRow>(link =>
        {
            link.ToTable("pending_preview_links");
            // Indexed so links are found from the preview they point at, for example before
            // removing a preview record.
            link.HasIndex(row => row.PreviewId);
        });

        model.Entity<HistoryPreviewLinkRow>(link =>
        {
            link.ToTable("history_preview_links");
            link.HasIndex(row => row.PreviewId);
        });
    }
}
