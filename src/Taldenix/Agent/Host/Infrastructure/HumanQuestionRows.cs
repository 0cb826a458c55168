using Microsoft.EntityFrameworkCore;
namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the human-question side of the store-owned conversation-message
/// domain: its queries-by-session and by-plugin scans.</summary>
internal static class HumanQuestionRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<HumanQuestionRow>(question =>
        {
            question.ToTable("human_questions");

            // Questions are queried by session and state.
            question.HasIndex(row => new { row.SessionId, row.State });

            // The scan by state and plugin.
            question.HasIndex(row => new { row.State, row.PluginId });
        });
    }
}
