using System.Text.Json;

namespace Taldenix.Agent.Remote;

/// <summary>Asks for the build actions of a session's workspace ("builds.actions"); a null workspace picks the default.</summary>
public sealed record RemoteBuildActionsRead(Guid SessionId, string? Workspace);

/// <summary>The build actions offered in a workspace, each as the build tool's own JSON, and the workspaces to choose from.</summary>
public sealed record RemoteBuildActions(
    string? Workspace,
    IReadOnlyList<JsonElement> Actions,
    IReadOnlyList<string> Profiles,
    string? Problem,
    IReadOnlyList<RemoteBuildWorkspace> Workspaces);

public sealed record RemoteBuildWorkspace(string Path, string Name);

/// <summary>Asks for one owner's build runs ("builds.list"), from the given start.</summary>
public sealed record RemoteBuildsList(Guid OwnerId, int? Start = null);
