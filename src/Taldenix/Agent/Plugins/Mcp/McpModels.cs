/*
 * Immutable records describing one configured MCP server's identity, state, accounts, secrets,
 * filters and log, plus the outcome of an edit; any change needs a new instance, such as a
 * with-expression.
 */
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed record McpServerDetails(
    string ControlKey,
    string Name,
    McpLevel Level,
    McpStore Store,
    string OriginLabel)
{
    internal string FilePath { get; init; }
    internal JsonElement? Entry { get; init; }
    internal McpServerRowState State { get; init; }
    /// <summary>
    /// Computed from State on each read, so it cannot disagree with it.
    /// </summary>
    internal McpServerStatus Status => State.Status;
    internal string? LastFailure { get; init; }
    internal DateTimeOffset? LastFailureAt { get; init; }
    internal string? ConfigurationError { get; init; }
    internal string? ReconciliationFailure { get; init; }
    internal McpOverride? OverriddenBy { get; init; }
    internal bool Removable { get; init; }
    /// <summary>
    /// Defaults to true unless the creator sets it.
    /// </summary>
    internal bool Enabled { get; init; } = true;
    internal bool HasAccounts { get; init; }
    internal bool AccountsUnreadable { get; init; }
    internal IReadOnlyList<McpAccountDetails> Accounts { get; init; } = [];
    internal string? AssignedAccountId { get; init; }
    internal IReadOnlyList<McpSecretDetails> Secrets { get; init; } = [];
    internal bool FiltersUnreadable { get; init; }
    /// <summary>
    /// Starts as All, unlike EveryProjectFilter, which takes its type's default.
    /// </summary>
    internal McpToolFilterRule ProjectFilter { get; init; } = McpToolFilterRule.All;
    internal McpToolFilterRule EveryProjectFilter { get; init; }
    internal IReadOnlyList<string> Sessions { get; init; } = [];
    internal int Workers { get; init; }
    internal McpCatalogDetails? Catalog { get; init; }
    /// <summary>
    /// Defaults to a page built from an empty list and 0, so Log is non-null.
    /// </summary>
    internal McpServerLogPage Log { get; init; } = new([], 0);
}

internal sealed record McpEditResult(bool Succeeded, string Message, string? ControlKey = null);
