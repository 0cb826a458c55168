/*
 * Implements the model's goal tool on top of a GoalCoordinator, a background worker registry and a
 * confirmation callback. ExecuteAsync runs the request and turns goal refusals, malformed data and
 * storage errors into error results that carry the exception message. The private helpers read the
 * JSON input (trimmed text, non-blank lines and a validated tick), check that a worker was started
 * by the calling session, and ask the person before a goal is replaced.
 */
using System.Text.Json;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

/// <summary>
/// The model's <c>goal</c> tool.
/// </summary>
internal sealed partial class GoalTool(GoalCoordinator coordinator, IBackgroundWorkers workers, Func<ConfirmationRequest, CancellationToken, Task<bool>> confirm) : IAgentToolHandler
{
    /// <summary>
    /// Any exception type other than the four caught here propagates to the caller unchanged.
    /// </summary>
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            return AgentToolResult.Ok(await RunAsync(input, context, cancellationToken).ConfigureAwait(false));
        }
        catch (GoalException refusal)
        {
            return AgentToolResult.Error(refusal.Message);
        }
        catch (InvalidDataException malformed)
        {
            return AgentToolResult.Error(malformed.Message);
        }
        catch (IOException storage)
        {
            return AgentToolResult.Error(storage.Message);
        }
        catch (UnauthorizedAccessException storage)
        {
            return AgentToolResult.Error(storage.Message);
        }
    }

    /// <summary>Set the started worker's goal, with the named tick or, without one, continuing as soon as idle.</summary>
    private async Task<string> SetForWorkerAsync(ConversationOwner parent, string workerId, JsonElement input, CancellationToken token)
    {
        // Throws a GoalException before anything is set if the id is malformed or the worker
        // belongs to another session.
        BackgroundWorkerSnapshot worker = await WorkerAsync(parent, workerId, token).ConfigureAwait(false);
        // There is no default tick, so an absent tick and "now" both yield null, which means the
        // goal continues as soon as the worker is idle.
        int? tick = ReadTick(input, null);
        await coordinator.SetAsync(
            worker.ProjectId,
            new(worker.Id),
            GoalOwnerKind.Worker,
            parent.Id,
            Text(input, "objective") ?? string.Empty,
            Lines(input, "completionConditions") ?? [],
            GoalSetter.Parent,
            tick,
            false,
            token).ConfigureAwait(false);
        // The coordinator has already been called at this point. For a worker that has an outcome,
        // the reply tells the model to start the goal with worker_continue.
        return worker.Outcome is null
            ? $"Goal set for worker {worker.Name} ({(tick is null ? "now" : GoalTick.Describe(tick))}). It applies from the worker's next turn and continues {(tick is null ? "when that turn ends" : "at the next paced tick")}."
            : $"Worker {worker.Name} has already finished. Start the goal with worker_continue.";
    }

    private async Task<BackgroundWorkerSnapshot> WorkerAsync(ConversationOwner parent, string workerId, CancellationToken token)
    {
        if (!Guid.TryParse(workerId, out Guid id))
            throw new GoalException("workerId is not a worker's id.");

        BackgroundWorkerSnapshot? snapshot = await workers.GetAsync(id, token).ConfigureAwait(false);
        // An unknown id and a worker from another session both get the same refusal.
        if (snapshot is null || snapshot.OriginatingSessionId != parent.Id)
            throw new GoalException("This worker was not started by this session.");

        return snapshot;
    }

    private async Task<bool> ConfirmReplacementAsync(CancellationToken token)
    {
        try
        {
            return await confirm(GoalText.Replacement, token).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            throw new GoalException("The replacement could not be confirmed.");
        }
    }

    /// <summary>Read <c>tick</c>, or the default when it is absent; anything but <c>now</c> or a whole tick is refused.</summary>
    private static int? ReadTick(JsonElement input, int? defaultMinutes)
    {
        if (!input.TryGetProperty("tick", out JsonElement element))
            return defaultMinutes;

        // A non-string tick value is replaced by an empty token before classification, and only
        // Now or Tick tokens get past the next check.
        GoalTickToken token = GoalTick.Read(element.ValueKind == JsonValueKind.String ? element.GetString()! : string.Empty);
        if (token.Kind is not (GoalTickTokenKind.Now or GoalTickTokenKind.Tick))
            throw new GoalException(GoalTick.Refusal);

        // "now" carries no minutes, so it returns null, the same value used for no pacing.
        return token.Minutes;
    }

    private static string? Text(JsonElement input, string name) => input.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
        ? element.GetString()!.Trim()
        : null;

    private static string[]? Lines(JsonElement input, string name, bool keepBlank = false)
    {
        if (!input.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            return null;

        // Null array items become empty strings. Blank lines are dropped unless keepBlank is set,
        // and the kept lines are not trimmed.
        return [.. element.EnumerateArray().Select(item => item.GetString() ?? string.Empty).Where(line => keepBlank || line.Trim().Length > 0)];
    }
}
