using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the context-difference rows: each difference row, indexed by
/// its parent, and its entries over their own table.</summary>
internal static class ContextDeltaRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<ContextDeltaRow>(delta =>
        {
            delta.ToTable("context_deltas");
            // Materializing walks from a difference to its parent, so parent lookups are indexed.
            delta.HasIndex(row => row.ParentDeltaId);
        });
        model.Entity<ContextDeltaEntryRow>().ToTable("context_delta_entries");

        // Both checkpoint kinds are looked up by the difference they reference.
        model.Entity<ContextCheckpointRow>()
            .HasIndex(row => row.ContextDeltaId);
        model.Entity<NativeContextCheckpointRow>()
            .HasIndex(row => row.ContextDeltaId);
    }
}
