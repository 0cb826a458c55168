using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Runs tools; a tool that ends the turn cleanly gets a note appended to its result telling the model to end its turn.</summary>
internal static class ToolExecution
{
    internal const string EndTurnInstruction
        = "End your turn now, with no further tool calls. What this tool changed applies from the next turn, which the application starts to continue the task.";

    /// <summary>Reads the tool's primary input; any failure other than cancellation is returned as a message instead of thrown.</summary>
    internal static async Task<PrimaryInputRead> ReadPrimaryInputAsync(IAgentTool tool, JsonElement arguments, AgentToolContext context, CancellationToken cancellationToken)
    {
        try { return new(await tool.PrimaryInputForAsync(arguments, context, cancellationToken).ConfigureAwait(false), null); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { return new(null, $"{tool.Name} could not read those arguments: {exception.Message}"); }
    }

    internal static async Task<ToolExecutionResult> ExecuteAsync(IAgentTool tool, JsonElement arguments, AgentToolContext context, CancellationToken cancellationToken)
    {
        // A token already cancelled means the tool never runs, which is reported differently from
        // a cancellation during the run.
        if (cancellationToken.IsCancellationRequested) return ToolExecutionResult.NotStarted();
        AgentToolResult result;
        try
        {
            result = await tool.ExecuteAsync(arguments, context, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return new(AgentToolResult.Error("Execution was cancelled; external effects may have occurred."), ToolExecutionDisposition.EffectsMayHaveOccurred, true); }
        catch (AgentToolExecutionException exception) { return new(AgentToolResult.Error(exception.Message), exception.Disposition, false) { Notice = $"{tool.Name} failed: {exception.Message}" }; }
        catch (Exception exception) { return new(AgentToolResult.Error($"{tool.Name} failed: {exception.Message}"), ToolExecutionDisposition.EffectsMayHaveOccurred, false) { Notice = $"{tool.Name} failed: {exception.Message}" }; }
        // The end-turn note is added only to successful results and is addressed to the model
        // alone.
        if (result.EndsTurn && !result.Failed)
        {
            result = result with { Content = [.. result.Content, new ToolTextContent(EndTurnInstruction) { Audience = ToolContentAudience.Model }] };
        }
        // Capture only after every completion-side success path has appended model guidance, including the end-turn hint above.
        return new(ToolResultData.Capture(result), ToolExecutionDisposition.Completed, false);
    }
}
