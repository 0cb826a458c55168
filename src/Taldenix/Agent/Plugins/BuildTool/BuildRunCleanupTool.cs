namespace Taldenix.Agent.Plugins.BuildTool;

using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

/// <summary>
/// Removes this conversation's finished runs from its run store. A run that is still held by the coordinator,
/// not finished or not this conversation's is kept, and the result says why for each.
/// </summary>
internal sealed class BuildRunCleanupTool(BuildToolServices services) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (ToolInputRules.RejectNul(input) is { } injection)
        {
            return BuildResults.Refuse(services, context, BuildToolDefinitions.Cleanup, injection);
        }

        var store = await services.Coordinator.StoreAsync(context.Owner, cancellationToken).ConfigureAwait(false);
        var report = new ToolResultBuilder(services.Implementation, context.AvailableTools, null, 32768);
        var removed = 0;
        var kept = 0;
        foreach (var runId in input.GetProperty("runIds").EnumerateArray().Select(item => Guid.Parse(item.GetString()!)))
        {
            var item = report.AddItem(runId.ToString("D"));
            // A run the coordinator still holds may be writing into its folder.
            var removal = services.Coordinator.IsHeld(runId)
                ? new ArtifactRemoval(false, "The run is still running.")
                : await store.RemoveAsync(runId, cancellationToken).ConfigureAwait(false);
            item.Status = removal.Removed ? ToolStatus.Succeeded : ToolStatus.Refused;
            if (removal.Removed) removed++;
            else kept++;
            report.AddLine(removal.Removed ? $"Run {runId:D}: removed." : $"Run {runId:D}: kept. {removal.Reason}");
        }
        report.Status = kept == 0 ? ToolStatus.Succeeded : removed == 0 ? ToolStatus.Refused : ToolStatus.Partial;
        report.Data["removed"] = removed;
        report.Data["kept"] = kept;
        return report.Build();
    }
}
