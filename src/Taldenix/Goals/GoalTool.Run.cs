using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

/// <summary>
/// The goal tool's actions, as the goal turn's text names them: set (a worker's goal, by workerId, or this
/// conversation's own, which asks the person before it replaces an unfinished one), update, complete,
/// needs-you, resume, accept (a worker's goal, by workerId) and show.
/// </summary>
internal sealed partial class GoalTool
{
    private async Task<string> RunAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken token)
    {
        ConversationOwner owner = context.Owner;
        Guid projectId = context.ProjectId;
        string? workerId = Text(input, "workerId");
        switch (Text(input, "action"))
        {
            case "set" when workerId is not null:
                return await SetForWorkerAsync(owner, workerId, input, token).ConfigureAwait(false);
            case "set":
                if (await coordinator.GetAsync(projectId, owner.Id, token).ConfigureAwait(false) is { Unfinished: true }
                    && !await ConfirmReplacementAsync(token).ConfigureAwait(false))
                    return "The person kept the current goal.";
                bool worker = await workers.GetAsync(owner.Id, token).ConfigureAwait(false) is not null;
                GoalRecord set = await coordinator.SetAsync(projectId, owner, worker ? GoalOwnerKind.Worker : GoalOwnerKind.Session, null,
                    Text(input, "objective") ?? string.Empty, Lines(input, "completionConditions") ?? [], GoalSetter.Person,
                    ReadTick(input, worker ? null : GoalTick.DefaultSessionMinutes), false, token).ConfigureAwait(false);
                return GoalText.View(set);
            case "update":
                await coordinator.UpdateAsync(projectId, owner, Text(input, "objective"), Lines(input, "completionConditions"),
                    Text(input, "changeNote") ?? string.Empty, token).ConfigureAwait(false);
                break;
            case "complete":
                await coordinator.CompleteAsync(projectId, owner, Lines(input, "evidence", keepBlank: true) ?? [], token).ConfigureAwait(false);
                break;
            case "needs-you":
                await coordinator.NeedsYouAsync(projectId, owner, Text(input, "reason") ?? throw new GoalException("Give the reason the goal needs the person."),
                    token).ConfigureAwait(false);
                break;
            case "resume":
                await coordinator.ResumeNeedsYouAsync(projectId, owner, token).ConfigureAwait(false);
                break;
            case "accept":
                BackgroundWorkerSnapshot accepted = await WorkerAsync(owner, workerId ?? throw new GoalException("accept needs the workerId."), token).ConfigureAwait(false);
                await coordinator.AcceptAsync(accepted.ProjectId, accepted.Id, accepted.Name, accepted.Outcome is not null, token).ConfigureAwait(false);
                return $"Worker {accepted.Name}'s goal is met.";
            case "show":
                break;
            default:
                throw new GoalException("action is one of set, update, complete, needs-you, resume, accept or show.");
        }
        return await coordinator.GetAsync(projectId, owner.Id, token).ConfigureAwait(false) is { } goal ? GoalText.View(goal) : "No goal is set.";
    }
}
