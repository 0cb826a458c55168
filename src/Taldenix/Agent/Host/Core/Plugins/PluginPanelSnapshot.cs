using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A ready, unavailable, or failed plugin-owned panel reachable through the shell.</summary>
/// <param name="Id">The presentation identity.</param>
/// <param name="Target">The manifest-declared contribution key.</param>
/// <param name="Scope">The context under which this panel is discovered and revalidated.</param>
/// <param name="Title">The manifest-declared tab title.</param>
/// <param name="IsActive">True only while its owning capability family is active.</param>
/// <param name="UnavailableReason">Why an inactive family cannot be reactivated from the UI.</param>
/// <param name="Failure">Why the owning plugin control was guarded and a neutral fallback is displayed.</param>
public sealed record PluginPanelSnapshot(
    Guid Id,
    ContributionKey Target,
    SurfaceScopeContext Scope,
    string Title,
    bool IsActive,
    string? UnavailableReason = null,
    PluginPanelFailure? Failure = null)
{
    /// <summary>True for tabless windows.</summary>
    public bool Tabless { get; init; }
}

/// <summary>A display of a panel-control failure.</summary>
/// <param name="Candidate">The plugin package that reached the guarded host.</param>
/// <param name="GenerationId">The live generation whose failure is displayed.</param>
public sealed record PluginPanelFailure(CandidateKey Candidate, Guid GenerationId);

/// <summary>Metadata for standard or tabless plugin windows.</summary>
/// <param name="Candidate">The installed plugin package ID, version, and SHA-256.</param>
/// <param name="Target">The surface, region, slot, kind, and plugin contribution ID.</param>
/// <param name="DisplayName">The manifest panel title or tabless display name.</param>
/// <param name="Icon">The panel icon.</param>
/// <param name="Scope">Whether the extension provider expects host context or root/settings context.</param>
/// <param name="Navigation">Whether selected host context or a fixed panel backs its navigation menu.</param>
/// <param name="Tabless">True for window-only plugin entries with no tab region.</param>
public sealed record PluginPanelCatalogEntry(
    CandidateKey Candidate,
    ContributionKey Target,
    string DisplayName,
    string Icon,
    string Scope,
    PluginPanelNavigation Navigation = PluginPanelNavigation.FollowSelectedContext)
{
    /// <summary>True for tabless-exported panels.</summary>
    public bool Tabless { get; init; }
}
