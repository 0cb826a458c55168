using Microsoft.EntityFrameworkCore;
namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of context media and prompt-original data (see those rows): two
/// store-owned side tables.</summary>
internal static class ContextMediaRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<ContextMediaRow>(media =>
        {
            media.ToTable("context_media");
            // Side rows are fetched by their owner, hence the owner index.
            media.HasIndex(row => row.OwnerId);
        });
        model.Entity<ContextPromptOriginalRow>(original =>
        {
            original.ToTable("context_prompt_originals");
            original.HasIndex(row => row.OwnerId);
        });
    }
}
