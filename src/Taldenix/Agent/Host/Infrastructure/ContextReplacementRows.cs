using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the store-owned checkpoint and replacement rows (see those row
/// records) as rows of the cohesive database.</summary>
internal static class ContextReplacementRows
{
    internal static void Configure(ModelBuilder model)
    {
        // A checkpoint's identity scoped to its execution context.
        model.Entity<ContextCheckpointRow>()
            .HasAlternateKey(row => new { row.ExecutionContextId, row.Id });

        model.Entity<ContextReplacementRow>(replacement =>
        {
            replacement.ToTable("context_replacements");

            // Every transition re-checks the state it read at this exact value, so two
            // workflow owners cannot both win the same transition.
            replacement.Property(row => row.State).IsConcurrencyToken();

            // Supports finding a context's replacements in a given state.
            replacement.HasIndex(row => new { row.ExecutionContextId, row.State });
        });
    }
}
