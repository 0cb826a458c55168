/*
 * Two async steps keyed by conversation owner and project id: DescribeAsync returns text, and
 * ClearAsync returns nothing.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public interface IConversationClearParticipant
{
    ValueTask<string> DescribeAsync(
        ConversationOwner owner,
        Guid projectId,
        CancellationToken cancellationToken);
    ValueTask ClearAsync(
        ConversationOwner owner,
        Guid projectId,
        CancellationToken cancellationToken);
}
