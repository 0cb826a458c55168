namespace Taldenix.Agent.Remote;

using System.Text.Json;

/// <summary>One attached server plus the latest observed process facts.</summary>
/// <param name="State">Immutable startup state.</param>
/// <param name="Entry">Active entry, if any.</param>
/// <param name="LastFailure">Newest failure recorded for this server.</param>
/// <param name="Workers">Current worker count.</param>
/// <param name="Catalog">Observed catalog summary.</param>
/// <param name="Log">Startup log information.</param>
public sealed record RemoteMcpServer(
    RemoteMcpRow State,
    string FilePath,
    JsonElement? Entry,
    string? LastFailure,
    DateTimeOffset? LastFailureAt,
    string? ReconciliationFailure,
    bool Removable,
    bool Enabled,
    bool HasAccounts,
    bool AccountsUnreadable,
    IReadOnlyList<RemoteMcpAccount> Accounts,
    string? AssignedAccountId,
    IReadOnlyList<RemoteMcpSecret> Secrets,
    bool FiltersUnreadable,
    RemoteMcpToolFilter ProjectFilter,
    RemoteMcpToolFilter EveryProjectFilter,
    IReadOnlyList<string> Sessions,
    int Workers,
    RemoteMcpCatalog Catalog,
    RemoteMcpLog Log);

/// <summary>Per-user account summary.</summary>
public sealed record RemoteMcpAccount(
    string Id,
    string? Label,
    bool? SignedIn,
    bool? SecretsSaved);

/// <summary>Presence of one declared secret name, never its value.</summary>
public sealed record RemoteMcpSecret(string Name, bool Saved);

/// <summary>Project-specific or every-project MCP tool filter.</summary>
public sealed record RemoteMcpToolFilter(
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude);
