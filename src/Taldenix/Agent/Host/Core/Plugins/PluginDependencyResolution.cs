using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The outcome of a dependency resolution: the parent candidates it resolved and the problems it reported.
/// </summary>
/// <param name="Parents">The candidate keys resolved as parents.</param>
/// <param name="Problems">The problems the resolution reported.</param>
public sealed record PluginDependencyResolution(
    ImmutableArray<CandidateKey> Parents,
    ImmutableArray<PluginDiscoveryProblem> Problems)
{
    /// <summary>
    /// Whether activation may proceed: true exactly when no problem was reported.
    /// </summary>
    public bool CanActivate => Problems.IsEmpty;
}
