/*
 * Holds the build tool's fixed guidance clauses, each a format string whose {0} and {1}
 * placeholders pair by position with the tool names listed beside it; clauses with an empty name
 * list are plain text.
 */
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
///     The Build Tool plugin's guidance clauses, rendered with the plugin's
///     own tool names.
/// </summary>
internal static class BuildGuidance
{
    /// <summary>
    /// Built once at type initialization and shared read-only, in the declared order.
    /// </summary>
    public static IReadOnlyList<ToolClause> Clauses { get; } =
    [
        new("Use {0} for the explicitly requested selection.", ["test_run"]),
        new("If a run is still running, wait with {0} or stop it with {1}.", ["build_result", "build_cancel"]),
        new("Read failures and diagnostics; retrieve detail with {0}.", ["build_result"]),
        new("After an edit, rerun the same selection.", []),
        new("Zero tests or incomplete reports are not a pass.", []),
        new("Do not expand scope to a full suite, publish or deploy.", []),
        new("Run builds, tests and project actions with {0} and {1}, not dotnet in a shell command.",
            ["build_run", "test_run"]),
        new("Remove old build runs by id with {0}.", ["build_run_cleanup"])
    ];
}
