using Taldenix.Agent.Plugin;

namespace Taldenix.Goals;

/// <summary>The goal as it was before a control, and whether the control changed it.</summary>
internal readonly record struct GoalControl(GoalRecord? Before, bool Changed);

/// <summary>
/// Continues an idle conversation by handing the decision to the coordinator.
/// </summary>
internal sealed class GoalContinuation : IConversationContinuationHandler
{
    private readonly GoalCoordinator _coordinator;

    public GoalContinuation(GoalCoordinator coordinator) => _coordinator = coordinator;

    /// <summary>
    /// The reply is whatever the coordinator decides for this idle conversation.
    /// </summary>
    public async ValueTask<ContinuationReply> ContinueAsync(ConversationIdle idle, CancellationToken cancellationToken)
        => await _coordinator.DecideAsync(idle, cancellationToken).ConfigureAwait(false);
}
