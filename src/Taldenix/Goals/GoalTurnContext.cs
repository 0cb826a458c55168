/*
 * Builds extra prompt text for each agent turn from goal data held by the coordinator. It records
 * whether the turn carries person requests, adds the owner's goal block when that goal is
 * unfinished, and, on turns without a worker, appends goals awaiting review.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

internal sealed class GoalTurnContext : IAgentTurnContextHandler
{
    private readonly GoalCoordinator _coordinator;

    public GoalTurnContext(GoalCoordinator coordinator) => _coordinator = coordinator;

    public async ValueTask<AgentTurnContextResult?> ApplyAsync(AgentTurnContext turn,
        CancellationToken cancellationToken)
    {
        _coordinator.SetPersonRequest(turn.Owner.Id, turn.UserRequests.Count > 0);
        var sections = new List<string>();
        var own = await _coordinator.GetAsync(turn.ProjectId, turn.Owner.Id, cancellationToken)
            .ConfigureAwait(false);
        if (own is { Unfinished: true })
        {
            sections.Add(GoalText.Block(own));
        }
        if (turn.Worker is null)
        {
            var reviews = await _coordinator.ReviewAsync(turn.ProjectId, turn.Owner.Id, cancellationToken)
                .ConfigureAwait(false);
            if (reviews.Count > 0)
            {
                sections.Add(GoalText.Review(reviews));
            }
        }
        // Null means no suffix when neither section was added; otherwise sections are joined with
        // a blank line between them.
        return sections.Count == 0 ? null : new AgentTurnContextResult { PromptSuffix = string.Join("\n\n", sections) };
    }
}
