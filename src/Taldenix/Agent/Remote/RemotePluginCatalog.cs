using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Describes one plugin candidate.
/// </summary>
/// <param name="PluginId">Plugin identifier.</param>
/// <param name="Version">Candidate version label.</param>
/// <param name="SourceLocation">Label for where the candidate comes from.</param>
public sealed record RemoteCandidate(
    string PluginId,
    string Version,
    string SourceLocation);

/// <summary>
/// Describes the revision selection of a plugin family.
/// </summary>
/// <param name="Mode">Selection mode token.</param>
/// <param name="Version">Selected candidate version label.</param>
/// <param name="SourceLocation">Selected candidate source token.</param>
public sealed record RemoteCandidateSelection(
    string Mode,
    string Version,
    string SourceLocation);

/// <summary>
/// Describes the plugin catalog of the remote agent.
/// </summary>
/// <param name="Revision">The plugin catalog revision.</param>
/// <param name="Families">Plugin families of the remote agent.</param>
/// <param name="Roles">Core roles.</param>
/// <param name="RecoveryProblem">Recovery problem, or null.</param>
public sealed record RemotePluginCatalog(
    long Revision,
    IReadOnlyList<RemotePluginFamily> Families,
    IReadOnlyList<RemoteCoreRole> Roles,
    string? RecoveryProblem);

/// <summary>
/// Describes one plugin family of the remote agent.
/// </summary>
/// <param name="PluginId">Plugin identifier.</param>
/// <param name="Name">Human-readable family name.</param>
/// <param name="Kind">Plugin kind label.</param>
/// <param name="RequestedEnabled">Whether the operator wants this plugin enabled.</param>
/// <param name="Running">Whether the plugin is running.</param>
/// <param name="DisabledReason">Reason the plugin is disabled, or null.</param>
/// <param name="DisabledDetail">Optional additional detail for the disabled state.</param>
/// <param name="Selection">Current selection.</param>
/// <param name="SelectedCandidate">The selected candidate.</param>
/// <param name="RunningCandidate">The running candidate, or null.</param>
/// <param name="BundledDefault">The bundled default candidate.</param>
/// <param name="RequestInProgress">True while a request is in progress.</param>
/// <param name="Candidates">Candidates available for selection.</param>
public sealed record RemotePluginFamily(
    string PluginId,
    string Name,
    string Kind,
    bool RequestedEnabled,
    bool Running,
    string? DisabledReason,
    string? DisabledDetail,
    RemoteCandidateSelection Selection,
    RemoteCandidate? SelectedCandidate,
    RemoteCandidate? RunningCandidate,
    RemoteCandidate? BundledDefault,
    bool RequestInProgress,
    IReadOnlyList<RemotePluginCandidate> Candidates);
