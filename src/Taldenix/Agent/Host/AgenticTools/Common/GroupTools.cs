using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The tools our group contributed, as the effective profile reports them. Switching tools off
/// changes this set, and guidance built from it changes with it rather than citing names the
/// agent no longer has.
/// </summary>
public sealed class GroupTools
{
    private GroupTools(IReadOnlyList<AvailableAgentTool> tools) => Tools = tools;

    public IReadOnlyList<AvailableAgentTool> Tools { get; }

    /// <summary>
    /// Takes exactly the default workflow of this plugin generation.
    /// </summary>
    public static GroupTools From(
        IReadOnlyList<AvailableAgentTool> availableTools,
        ToolImplementation group)
    {
        ArgumentNullException.ThrowIfNull(availableTools);
        ArgumentNullException.ThrowIfNull(group);
        List<AvailableAgentTool> tools = [];
        // All four fields must match ordinally. Tools from another generation of the same plugin,
        // or from any source other than the default workflow, are excluded.
        tools.AddRange(availableTools.Where(tool =>
            string.Equals(tool.PluginId, group.PluginId, StringComparison.Ordinal) &&
            tool.GenerationId == group.GenerationId &&
            string.Equals(tool.SourceId, "workflow", StringComparison.Ordinal) &&
            string.Equals(tool.SourceKey, "default", StringComparison.Ordinal)));
        return new GroupTools(tools.AsReadOnly());
    }

    /// <summary>
    /// Returns null when the id is not in the set, such as a tool switched off in the profile. If
    /// an id appears more than once, the first match wins.
    /// </summary>
    public string? ProviderName(string toolId) => Tools
        .FirstOrDefault(tool => string.Equals(tool.ToolId, toolId, StringComparison.Ordinal))
        ?.ProviderName;
}
