using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A structurally discovered package candidate.
/// </summary>
public sealed record PluginDiscoveredCandidate(
    CandidateKey Key,
    PluginManifest? Manifest,
    ImmutableArray<PluginDiscoveryProblem> Problems)
{
}

/// <summary>
/// Structural discovery results for one configured plugin root.
/// </summary>
public sealed record PluginRootDiscovery(
    string Root,
    ImmutableArray<PluginDiscoveredCandidate> Candidates,
    ImmutableArray<PluginDiscoveryProblem> Problems)
{
}

/// <summary>The discovered candidates that share one plugin id.</summary>
public sealed record PluginDiscoveredFamily(
    string PluginId,
    ImmutableArray<PluginDiscoveredCandidate> Candidates)
{
}

/// <summary>
/// Everything one discovery pass found: the candidates grouped into families by plugin id, plus the
/// problems that do not belong to a single candidate.
/// </summary>
public sealed record PluginDiscoverySnapshot(
    ImmutableArray<PluginDiscoveredFamily> Families,
    ImmutableArray<PluginDiscoveryProblem> Problems)
{
}
