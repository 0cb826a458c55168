/*
 * Declares the agent tool for reading diagnostic log events and crash reports as one static
 * definition: a name, a description for the agent, an input schema of optional filters wrapped by
 * ToolSchemas.Paged, and a read effect.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.DiagnosticLogs;

/// <summary>
/// The definition of the diagnostic logs tool.
/// </summary>
internal static class LogsToolDefinitions
{
    /// <summary>
    /// Tool name, passed as the first argument of LogsDefinition.
    /// </summary>
    public const string Logs = "diagnostic_logs";

    /// <summary>
    /// Built once at type initialization behind a get-only property, so every read returns the same
    /// instance. The minimumLevel enum draws its allowed values from LogLevels.LevelNames, so the
    /// schema follows that list.
    /// </summary>
    public static AgentToolDefinition LogsDefinition { get; } = new(
        Logs,
        "Read application log events oldest first, from this application run by default. Filter"
        + " by level, plugin, generation, workspace, time or text. The first page includes this"
        + " run and the previous run; pass that run's applicationRunId to read its events. It also"
        + " lists crash reports of the app's programs, from the previous run and the last 7 days,"
        + " with each program's path. Pass crashReport, a listed report's path and no log filter,"
        + " to read its summary and full text instead. Events of another conversation are"
        + " excluded. A long result continues with the returned cursor.",
        ToolSchemas.Input(ToolSchemas.Paged(new JsonObject
        {
            ["crashReport"] = ToolSchemas.Text(),
            ["applicationRunId"] = ToolSchemas.Uuid(),
            ["pluginId"] = ToolSchemas.Text(),
            ["generationId"] = ToolSchemas.Uuid(),
            ["workspaceFilter"] = ToolSchemas.Text(),
            ["minimumLevel"] = ToolSchemas.Enum(LogLevels.LevelNames),
            ["since"] = ToolSchemas.Time(),
            ["until"] = ToolSchemas.Time(),
            ["searchText"] = ToolSchemas.Text(),
        })), null, ToolEffect.Read, false);
}
