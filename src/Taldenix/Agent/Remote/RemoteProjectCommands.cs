// Cross-process project mutations requested through the remote protocol.

using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Fields sent when creating or editing a project.
/// </summary>
public sealed record RemoteProjectEdit(
    Guid? ProjectId,
    string Name,
    string? AgentName,
    string? Icon,
    string? Color,
    string? Instructions,
    string? WorkingDirectory,
    IReadOnlyList<string>? GrantedDirectories,
    RemoteModelRoute? DefaultModel,
    string? FilePermission,
    IReadOnlyList<string>? WorkspaceRepositories)
{
    /// <summary>
    /// Additional read exposures beside the workspace repositories.
    /// </summary>
    public IReadOnlyList<string>? ReadDirectories { get; init; }
}

/// <summary>
/// An unsaved-draft check: the working directory, the writable grants and
/// the workspace repositories to resolve.
/// </summary>
public sealed record RemoteProjectCheck(
    string? WorkingDirectory,
    IReadOnlyList<string>? GrantedDirectories,
    IReadOnlyList<string>? WorkspaceRepositories)
{
    /// <summary>
    /// Additional read exposures beside the repositories.
    /// </summary>
    public IReadOnlyList<string>? ReadDirectories { get; init; }
}

/// <summary>What the checker resolved, echoed back.</summary>
public sealed record RemoteProjectChecked(
    IReadOnlyList<RemoteWorkspaceRepository> WorkspaceRepositories);

/// <summary>Fields sent when removing a project.</summary>
public sealed record RemoteProjectRemove(Guid ProjectId, bool DeleteTranscripts);
