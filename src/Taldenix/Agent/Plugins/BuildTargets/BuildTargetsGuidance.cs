using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTargets;

/// <summary>What this plugin adds of the shared workflow guidance.</summary>
internal static class BuildTargetsGuidance
{
    /// <summary>Its clauses.</summary>
    public static IReadOnlyList<ToolClause> Clauses { get; } =
    [
        new("List solutions, projects and actions with {0}.", ["build_targets"])
    ];
}
