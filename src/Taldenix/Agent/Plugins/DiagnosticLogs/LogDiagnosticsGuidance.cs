/*
 * The guidance clauses the plugin registers: one template whose {0} slot is paired with the name
 * diagnostic_logs.
 */
using System.Collections.Generic;
using Taldenix.Agent.Host.AgenticTools.Common;
namespace Taldenix.Agent.Plugins.DiagnosticLogs;
internal static class LogDiagnosticsGuidance
{
    public static IReadOnlyList<ToolClause> Clauses { get; } =
    [
        new ToolClause("Use {0} for evidence.", ["diagnostic_logs"]),
    ];
}
