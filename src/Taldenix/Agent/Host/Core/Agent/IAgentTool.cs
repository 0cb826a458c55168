using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Help text for one tool group, tied to the plugin and generation it was loaded from.
/// </summary>
public sealed record ToolGroupHelp(string GroupName, string PluginId, Guid GenerationId, Taldenix.Agent.Host.AgenticTools.Common.WorkflowHelpContent Content);

/// <summary>Extension tool contract used by the agentic loop.</summary>
public interface IAgentTool
{
    string Name { get; }
    string Description { get; }
    JsonElement InputSchema { get; }
    ToolEffect Effect { get; }

    /// <summary>Whether the tool may run beside other calls. The default
    /// is false.</summary>
    bool ReadOnlyCompatible => false;

    /// <summary>How much of a successful result's output must survive
    /// compaction. The default keeps none, so an extension tool cannot
    /// stop being prunable just by not knowing this exists.</summary>
    ToolOutputKeep OutputKeep => ToolOutputKeep.None;
    /// <summary>
    /// Asked before execution with the same input; null means the call has no primary input to
    /// report.
    /// </summary>
    ValueTask<PrimaryInput?> PrimaryInputForAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken);
    /// <summary>
    /// Runs the call; the result carries both success and failure, and cancellation is honoured
    /// through the token.
    /// </summary>
    Task<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken);
}
