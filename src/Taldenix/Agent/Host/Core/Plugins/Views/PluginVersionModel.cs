/*
 * Immutable data for one version row of a plugin. The init-only extras default to empty, false or
 * null when not set.
 */
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>State-specific version row data.</summary>
public sealed record PluginVersionModel(
    CandidateKey Candidate,
    string Name,
    PluginVersionOrigin Origin,
    bool Fallback,
    bool FallbackLocked,
    bool Active,
    bool ActiveLocked,
    bool Running,
    PluginVersionRemoval Removal,
    ShownList<string> Details)
{
    /// <summary>
    /// Defaults to the shared empty list, so Roles is never null unless set that way.
    /// </summary>
    public ShownList<string> Roles { get; init; } = ShownList<string>.Empty;
    public bool CanRetry { get; init; }
    public bool CanRelease { get; init; }
    public bool IsBundledDefault { get; init; }
    /// <summary>
    /// When null, PluginDetails shows "none in this run".
    /// </summary>
    public string? LastAttempt { get; init; }
}
