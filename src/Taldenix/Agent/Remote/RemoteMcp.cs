using System.Text.Json;

namespace Taldenix.Agent.Remote;

/// <summary>
/// One remote MCP row the app lists.
/// </summary>
public sealed record RemoteMcpRow(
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

/// <summary>
/// One origin problem — a config file the agent could not read.
/// </summary>
public sealed record RemoteMcpOriginProblem(string DisplayName, string FilePath, string Problem);

/// <summary>
/// Names one server by its control key; ProjectId is null when the server is not tied to a project,
/// so the same key can address different servers per project.
/// </summary>
public sealed record RemoteMcpServerRead(string ControlKey, Guid? ProjectId);
