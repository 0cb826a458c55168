namespace Taldenix.Search.Contracts;

/// <summary>
/// A search log entry with a level and a message.
/// </summary>
public sealed record SearchLogEntry(SearchLogLevel Level, string Message)
{
    /// <summary>
    /// Event name under which log entries are emitted; changing it renames the event.
    /// </summary>
    public const string EventName = "search.log";
}
