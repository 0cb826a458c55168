/*
 * Immutable positional records describe the plugin catalog as a snapshot of plugin families, their
 * candidates and core roles, plus a request to remove one candidate.
 */
namespace Taldenix.Agent.Plugin;

public sealed record PluginCatalogView(
    long Revision,
    IReadOnlyList<PluginFamilyView> Families,
    IReadOnlyList<CoreRoleView> Roles,
    string? RecoveryProblem
);

/// <summary>
/// Selected, running and bundled-default candidates are separate nullable keys, so any of them may
/// be absent or differ from the others.
/// </summary>
public sealed record PluginFamilyView(
    string PluginId,
    string Name,
    string Kind,
    bool RequestedEnabled,
    bool Running,
    string? DisabledReason,
    string? DisabledDetail,
    CandidateSelection Selection,
    CandidateKey? SelectedCandidate,
    CandidateKey? RunningCandidate,
    CandidateKey? BundledDefault,
    bool RequestInProgress,
    IReadOnlyList<PluginCandidateView> Candidates
);

public sealed record PluginCandidateView(
    CandidateKey Candidate,
    string DisplayName,
    bool Installed,
    bool Enabled,
    bool Fallback,
    string? ContractWarning,
    string? LastAttempt,
    IReadOnlyList<string> Problems,
    string? DataRemovalPrompt,
    string? Description
);

/// <summary>
/// Replacement is a required string, while ReplacementCandidate may be null.
/// </summary>
public sealed record PluginRemoval(
    CandidateKey Candidate,
    string Replacement,
    CandidateKey? ReplacementCandidate,
    bool DeleteData
);
