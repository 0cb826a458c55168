using Microsoft.EntityFrameworkCore;
namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the immutable history spine and its fork boundaries.</summary>
internal static class HistoryNodeRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<HistoryNodeRow>(node =>
        {
            node.ToTable("history_nodes");

            // Locates nodes by origin, in activity order.
            node.HasIndex(row => new { row.OriginKind, row.OriginId, row.ActivitySequence });
        });

        model.Entity<ForkBoundaryRow>().ToTable("fork_boundaries");
    }
}
