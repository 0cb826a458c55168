using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

/// <summary>Clearing a conversation clears its goal too, and the clear confirmation says so when there is one.</summary>
internal sealed class GoalClear(GoalCoordinator coordinator) : IConversationClearParticipant
{
    public async ValueTask<string?> DescribeAsync(ConversationOwner owner, Guid projectId, CancellationToken cancellationToken) =>
        await coordinator.GetAsync(projectId, owner.Id, cancellationToken).ConfigureAwait(false) is null ? null : "The goal is cleared.";

    public async ValueTask ClearAsync(ConversationOwner owner, Guid projectId, CancellationToken cancellationToken) =>
        await coordinator.ClearAsync(projectId, owner, cancellationToken).ConfigureAwait(false);
}
