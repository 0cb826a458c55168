/*
 * Handles a tool call that pauses or resumes a session member's goal through the coordinator. The
 * input's sessionId and action pick the call, which carries a source built from the context's
 * owner, run id and invocation id. The updated record returns as text plus serialized JSON.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

internal sealed class SessionGoalTool : IAgentToolHandler
{
    private readonly GoalCoordinator _coordinator;

    public SessionGoalTool(GoalCoordinator coordinator) => _coordinator = coordinator;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            var source = new ConversationCommandSource(context.Owner, context.RunId, context.InvocationId);
            var id = input.GetProperty("sessionId").GetGuid();
            // Any action other than pause or resume throws, and the catch below turns that into an
            // error result.
            var record = input.GetProperty("action").GetString() switch
            {
                "pause" => await _coordinator.PauseMemberAsync(source, id, cancellationToken).ConfigureAwait(false),
                "resume" => await _coordinator.ResumeMemberAsync(source, id, cancellationToken).ConfigureAwait(false),
                _ => throw new GoalException("Unknown session goal action.")
            };
            return new AgentToolResult([new ToolTextContent(GoalText.View(record))], false,
                JsonSerializer.SerializeToElement(record, GoalJson.Options));
        }
        catch (Exception ex) when (ex is GoalException or ArgumentException or InvalidOperationException or KeyNotFoundException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only the exception types named in the filter become error results; others propagate
            // to the caller.
            return AgentToolResult.Error(ex.Message);
        }
    }
}
