using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The mapping of the store-owned conversation-message domain (see that row): its
/// own table; the human-question table's mapping lives in HumanQuestionRows.</summary>
internal static class ConversationMessageRows
{
    internal static void Configure(ModelBuilder model)
    {
        model.Entity<ConversationMessageRow>(message =>
        {
            message.ToTable("conversation_messages");

            // Covers finding a sender's open questions that wait for a reply; the second index
            // covers scanning states by deadline.
            message.HasIndex(row => new { row.SenderId, row.QuestionState, row.WaitForReply });
            message.HasIndex(row => new { row.QuestionState, row.Deadline });
            // Concurrent updates of the same message are rejected when the revision changed since
            // it was read.
            message.Property(row => row.Revision).IsConcurrencyToken();
        });
    }
}
