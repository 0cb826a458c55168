/*
 * Keeps, per connection and rate-limit type, the raw JSON text of the last rate-limit event in a
 * concurrent dictionary. It writes an Information log only for new text, recording field names and
 * length rather than values.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Inference.Connect.LLM;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

// Logs each distinct rate-limit notification a Claude CLI session emits: a line is written only
// when the notification for a connection and window type differs from the last one seen.
internal sealed partial class ClaudeRateLimitLog
{
    private readonly ILogger<ClaudeRateLimitLog> _logger;
    /// <summary>
    /// Keys are the binding's ConnectionId (empty without a binding) and rateLimitType; values are
    /// raw JSON text. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<(string Connection, string Type), string> _last = new();

    public ClaudeRateLimitLog(ILogger<ClaudeRateLimitLog> logger) => _logger = logger;

    internal void Record(LlmConnection connection, JsonElement info)
    {
        if (info.ValueKind != JsonValueKind.Object)
        {
            // Non-object payloads return before any state changes.
            return;
        }

        var detail = info.GetRawText();
        var type = info.TryGetProperty("rateLimitType", out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()!
                : string.Empty;
        var account = connection.AccountUsageObservationBinding?.ConnectionId ?? string.Empty;
        // Comparison is on exact raw text, so reordered properties or changed whitespace count as
        // a new event.
        if (_last.TryGetValue((account, type), out var previous) && previous == detail)
        {
            return;
        }

        // Stored before the log-level check, so duplicate suppression stays current while
        // Information logging is off.
        _last[(account, type)] = detail;
        if (!_logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        var names = FieldNames(info);
        // For {"rateLimitType":"x","status":"y"}, the log shows type x, fields "rateLimitType,
        // status", and 34 characters.
        LogRateLimitEvent(_logger, account, type, names, detail.Length);
    }

    private static string FieldNames(JsonElement info)
    {
        var names = info.EnumerateObject()
            .Select(static field => field.Name)
            .ToList();
        // An empty object logs "none" instead of a blank field list.
        return names.Count == 0 ? "none" : string.Join(", ", names);
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Claude rate_limit_event on {ConnectionId} ({RateLimitType}): fields {FieldNames}, {Characters} characters")]
    private static partial void LogRateLimitEvent(
        ILogger logger,
        string connectionId,
        string rateLimitType,
        string fieldNames,
        int characters);
}
