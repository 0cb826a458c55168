namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One MCP server as the panel lists it: its control key, config name, level, store and origin,
/// plus what the list shows beside it.
/// </summary>
internal sealed record McpServerRow(string ControlKey, string Name, McpLevel Level, McpStore Store,
    string OriginLabel, string? ConfigurationError, McpOverride OverriddenBy,
    string? Transport, int? ToolCount);

/// <summary>A row together with its running status and the sign-in and consent state it renders.</summary>
internal sealed record McpServerRowState(McpServerRow Row, McpServerStatus Status, string? Reason)
{
    /// <summary>
    /// The three sign-in flags are independent inits; nothing here keeps SignedIn and SigningIn
    /// from both being true.
    /// </summary>
    internal bool SignsIn { get; init; }

    internal bool SignedIn { get; init; }

    internal bool SigningIn { get; init; }

    internal string? AccountLabel { get; init; }

    internal bool ProjectAccount { get; init; }

    /// <summary>
    /// Null means no consent decision has been recorded for this server.
    /// </summary>
    internal McpConsentDecision? Consent { get; init; }
}
