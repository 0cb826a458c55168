using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the prompt-queue rows (see those row types): the input
/// deliveries, their attachments over their own table, and the prompt queue.</summary>
internal static class PromptQueueRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<InputDeliveryRow>(input =>
        {
            input.ToTable("input_deliveries");
            // Inputs are scoped by owner plus Id, which dependents use as a composite reference.
            input.HasAlternateKey(row => new { row.OwnerId, row.Id });
        });
        model.Entity<InputAttachmentRow>().ToTable("input_attachments");
        model.Entity<PromptQueueRow>().ToTable("prompt_queue");
    }
}
