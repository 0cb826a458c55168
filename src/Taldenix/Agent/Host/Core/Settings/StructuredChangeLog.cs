/*
 * Writes one Serilog event for a structured setting change. The event's level depends on the error
 * and the result status. The change's details are attached as context properties and also fill the
 * message template.
 */
using Taldenix.Agent.Sdk;
using Serilog;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// Logs one structured change with its structured origin.
/// </summary>
public static class StructuredChangeLog
{
    public const string SourceContext = "Taldenix.Agent.Host.Settings";

    public static void Write(
        ILogger logger,
        string owner,
        StructuredChange change,
        string filePath,
        StructuredChangeResult result,
        Exception? error = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(result);

        // An error always gives Error, whatever the status. With no error, an Applied status gives
        // Information and any other status gives Warning.
        var level = error is not null
            ? LogEventLevel.Error
            : result.Status == StructuredChangeStatus.Applied
                ? LogEventLevel.Information
                : LogEventLevel.Warning;

        // Origin and SourceId are null when the change has no target. A null Value is logged as a
        // "remove", anything else as a "set".
        logger
            .ForContext("SourceContext", SourceContext)
            .ForContext("Owner", owner)
            .ForContext("SettingKey", change.Key)
            .ForContext("Origin", change.Target?.Kind.ToString())
            .ForContext("SourceId", change.Target?.SourceId)
            .ForContext("FilePath", filePath)
            .ForContext("ItemKey", change.ItemKey)
            .ForContext("Operation", change.Value is null ? "remove" : "set")
            .ForContext("Status", result.Status.ToString())
            .Write(
                level,
                error,
                "Structured setting change {Operation} of item {ItemKey} in {Owner}/{SettingKey} at {Origin}: {Status} {StatusMessage}",
                change.Value is null ? "remove" : "set",
                change.ItemKey,
                owner,
                change.Key,
                change.Target?.Kind.ToString(),
                result.Status.ToString(),
                result.Message ?? string.Empty);
    }
}
