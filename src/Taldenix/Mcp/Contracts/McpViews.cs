using System.Text.Json;

namespace Taldenix.Mcp.Contracts;

// The display records IMcpServersAdministration hands out: enums are already turned into text.

/// <summary>The MCP servers of one scope, and the configured origins that could not be read.</summary>
public sealed record McpServersPage(
    IReadOnlyList<McpServerRowView> Rows,
    IReadOnlyList<McpOriginProblemView> Problems,
    bool HasPluginLog);

public sealed record McpOriginProblemView(string DisplayName, string FilePath, string Problem);

/// <summary>One server row: where it is configured, how it connects and its current state.</summary>
public sealed record McpServerRowView(
    string ControlKey,
    string Name,
    string Level,
    string Store,
    string OriginLabel,
    string? ConfigurationError,
    string? OverriddenBy,
    string Transport,
    int? ToolCount,
    string Status,
    string? Reason,
    bool SignsIn,
    bool SignedIn,
    bool SigningIn,
    string? AccountLabel,
    bool ProjectAccount,
    string? Consent);

/// <summary>One server in detail.</summary>
public sealed record McpServerView(
    McpServerRowView State,
    string FilePath,
    JsonElement? Entry,
    string? LastFailure,
    DateTimeOffset? LastFailureAt,
    string? ReconciliationFailure,
    bool Removable,
    bool Enabled,
    bool HasAccounts,
    bool AccountsUnreadable,
    IReadOnlyList<McpAccountView> Accounts,
    string? AssignedAccountId,
    IReadOnlyList<McpSecretView> Secrets,
    bool FiltersUnreadable,
    McpToolFilter ProjectFilter,
    McpToolFilter? EveryProjectFilter,
    IReadOnlyList<string> Sessions,
    int Workers,
    McpCatalogView? Catalog,
    McpLogView Log);

public sealed record McpAccountView(string Id, string? Label, bool? SignedIn, bool? SecretsSaved);

public sealed record McpSecretView(string Name, bool Saved);

/// <summary>Tool names a server offers, as include and exclude patterns; empty lists offer every tool.</summary>
public sealed record McpToolFilter(IReadOnlyList<string> Include, IReadOnlyList<string> Exclude)
{
    public static McpToolFilter All { get; } = new([], []);
}

public sealed record McpCatalogView(
    int ToolsOffered,
    int ToolsTotal,
    int Resources,
    int ResourceTemplates,
    int Prompts,
    McpCapabilitiesView Capabilities);

public sealed record McpCapabilitiesView(
    bool Tools,
    bool ToolsListChanged,
    bool Resources,
    bool ResourcesSubscribe,
    bool ResourcesListChanged,
    bool Prompts,
    bool PromptsListChanged,
    bool Completions);

/// <summary>The lines of a server's log still held, and how many were dropped before them.</summary>
public sealed record McpLogView(IReadOnlyList<McpLogLineView> Lines, long Dropped);

public sealed record McpLogLineView(
    long Sequence,
    DateTimeOffset Timestamp,
    string Level,
    string Channel,
    Guid? OwnerId,
    Guid? ProjectId,
    string Text,
    bool Truncated);

/// <summary>The outcome of adding or updating a server; ControlKey names the server written.</summary>
public sealed record McpEdit(bool Succeeded, string? Message, string? ControlKey);
