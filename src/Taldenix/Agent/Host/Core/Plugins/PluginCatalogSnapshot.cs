using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Immutable view of the plugin catalogue: its revision, initialisation and closing state, the
/// discovered plugin families and any discovery or recovery problems.
/// </summary>
public sealed record PluginCatalogSnapshot(
    long Revision,
    bool IsInitialized,
    bool IsClosing,
    ImmutableArray<PluginFamilySnapshot> Families,
    ImmutableArray<PluginDiscoveryProblem> Problems,
    PluginLoadLogProblem? RecoveryProblem = null)
{
    /// <summary>
    /// Core role entries of the catalogue. Empty unless set.
    /// </summary>
    public ImmutableArray<CoreRoleSnapshot> CoreRoles { get; init; } = ImmutableArray<CoreRoleSnapshot>.Empty;

    /// <summary>
    /// Records set aside from <see cref="Families"/>. Empty unless set.
    /// </summary>
    public ImmutableArray<PluginSetAsideValue> SetAside { get; init; } =
        ImmutableArray<PluginSetAsideValue>.Empty;

    /// <summary>
    /// Text describing persisted choices that could not be read; <c>null</c> when not set.
    /// </summary>
    public string? UnreadableChoices { get; init; }

    /// <summary>
    /// <see cref="CandidateKey"/>s that are blocked. Empty unless set.
    /// </summary>
    public ImmutableArray<CandidateKey> BlockedCandidates { get; init; } = ImmutableArray<CandidateKey>.Empty;

    /// <summary>
    /// Warnings about tools. Empty unless set.
    /// </summary>
    public ImmutableArray<ToolWarning> ToolWarnings { get; init; } = ImmutableArray<ToolWarning>.Empty;
}

/// <summary>
/// Immutable snapshot of one plugin family: its requested and effective state, the disabled reason,
/// the candidate selection, the active generation, operation progress and the discovered candidates.
/// </summary>
public sealed record PluginFamilySnapshot(
    string PluginId,
    bool RequestedEnabled,
    PluginEffectiveState EffectiveState,
    PluginDisabledReason? DisabledReason,
    CandidateSelection Selection,
    CandidateKey SelectedCandidate,
    PluginActiveGeneration ActiveGeneration,
    PluginOperationProgress Progress,
    ImmutableArray<PluginCandidateSnapshot> Candidates)
{
    /// <summary>
    /// Free display text qualifying <see cref="DisabledReason"/>; <c>null</c> when not set.
    /// </summary>
    public string? DisabledDetail { get; init; }

    /// <summary>
    /// The candidate that is the family's bundled default; <c>default</c> when not set.
    /// </summary>
    public CandidateKey BundledDefault { get; init; }

    /// <summary>
    /// The family's <see cref="FeatureKind"/>; <c>default</c> when not set.
    /// </summary>
    public FeatureKind Kind { get; init; }

    /// <summary>
    /// The family's runtime kind; <c>null</c> when not set.
    /// </summary>
    public ExtensionRuntimeKind? Runtime { get; init; }
}
