namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The search request as the seam recognises it: read once from the invocation so both read tools
/// honour it alike.
/// </summary>
internal sealed record SearchOptions(
    string Query,
    bool Regex,
    IReadOnlyList<string> Globs,
    bool IgnoreCase,
    int ContextLines,
    SearchResultMode Mode);
