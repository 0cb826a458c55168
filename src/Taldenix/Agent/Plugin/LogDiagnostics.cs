using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugin;

/// <summary>The diagnostic log query.</summary>
/// <param name="ApplicationRunId">An application-run filter; absent means unrestricted.</param>
/// <param name="PluginId">A plugin filter; absent means unrestricted.</param>
/// <param name="GenerationId">A plugin-generation filter; absent means unrestricted.</param>
/// <param name="Workspace">A workspace filter; absent means unrestricted.</param>
/// <param name="MinimumLevel">The minimum event level to return.</param>
/// <param name="From">The lower event-time bound.</param>
/// <param name="To">The upper event-time bound.</param>
/// <param name="Text">A text filter applied to the message.</param>
/// <param name="MaxBytes">The response-size limit.</param>
/// <param name="Cursor">The continuation cursor.</param>
public sealed record LogDiagnosticQuery(
    Guid? ApplicationRunId,
    string? PluginId,
    Guid? GenerationId,
    string? Workspace,
    LogLevel MinimumLevel,
    DateTimeOffset? From,
    DateTimeOffset? To,
    string? Text,
    int MaxBytes,
    string? Cursor);

/// <summary>A retained diagnostic event.</summary>
/// <param name="Id">The event identifier.</param>
/// <param name="Time">The event timestamp.</param>
/// <param name="Level">The event level.</param>
/// <param name="Source">The emitting logger category.</param>
/// <param name="PluginId">The owning plugin, if any.</param>
/// <param name="GenerationId">The emitting generation, if any.</param>
/// <param name="Owner">The conversation owner, if any.</param>
/// <param name="Workspace">The workspace name, if any.</param>
/// <param name="Message">The rendered message.</param>
/// <param name="Exception">The rendered exception details when present.</param>
public sealed record LogEvent(
    string Id,
    DateTimeOffset Time,
    LogLevel Level,
    string? Source,
    string? PluginId,
    Guid? GenerationId,
    ConversationOwner? Owner,
    string? Workspace,
    string? Message,
    string? Exception);

/// <summary>Describes the filter coverage of the answering host.</summary>
/// <param name="LevelFloor">The minimum retained level.</param>
/// <param name="AttributedOnly">Whether only attributed events are covered.</param>
public sealed record LogFilterCoverage(LogLevel LevelFloor, bool AttributedOnly);

/// <summary>A page of diagnostic log events with availability information.</summary>
/// <param name="Events">The matching events.</param>
/// <param name="OldestAvailable">The oldest event time still available.</param>
/// <param name="NewestAvailable">The newest event time available.</param>
/// <param name="Gap">Whether events are missing from the available range.</param>
/// <param name="FilterCoverage">The filter coverage of the answering host.</param>
/// <param name="Skipped">Disclosed divergences communicated to the consumer.</param>
/// <param name="Cursor">The continuation position, if any.</param>
public sealed record LogDiagnosticPage(
    IReadOnlyList<LogEvent> Events,
    DateTimeOffset? OldestAvailable,
    DateTimeOffset? NewestAvailable,
    bool Gap,
    LogFilterCoverage FilterCoverage,
    IReadOnlyList<string> Skipped,
    string? Cursor);
