using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A date-/time-stamped, source-tagged log entry.
/// </summary>
public sealed record PluginLogEntry(
    DateTimeOffset Timestamp,
    LogEventLevel Level,
    string? Source,
    string? Message,
    string? Exception);
