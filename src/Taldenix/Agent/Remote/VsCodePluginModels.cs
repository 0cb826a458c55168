/*
 * Immutable positional records holding plugin account, sign-in and MCP read and page data,
 * compared by value.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemotePluginAccount(
    string Key,
    string DisplayName,
    string Provider,
    string Scope,
    string Group,
    DateTimeOffset? UserSignedInAt,
    DateTimeOffset? ProjectSignedInAt,
    string UserOperation,
    string ProjectOperation);

public sealed record RemoteAccountSignIn(string PluginId, string Key, Guid? ProjectId);

public sealed record RemoteMcpRead(Guid? ProjectId);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record RemoteMcpPage(
    IReadOnlyList<RemoteMcpRow> Rows,
    IReadOnlyList<RemoteMcpOriginProblem> Problems,
    bool HasPluginLog);
