/*
 * Keeps the plugin candidates chosen for startup and admits more candidates one at a time,
 * refusing any that would sit in a dependency cycle. Consider builds a trial map: the current
 * candidates, then the healthy running generations, then the new candidate. It builds a dependency
 * graph from that map and keeps the candidate only if the graph reports no cycle for its id. One
 * lock serializes every call.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Grows the plan for each automatic fallback.</summary>
internal sealed class PluginStartupDependencyPlan(
    IEnumerable<PluginDiscoveredCandidate> selected,
    IReadOnlyDictionary<string, string> roleProviders)
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by plugin id with ordinal comparison, so duplicate ids in the selection make
    /// ToDictionary throw.
    /// </summary>
    private readonly Dictionary<string, PluginDiscoveredCandidate> candidates = selected
        .ToDictionary(item => item.Key.PluginId, StringComparer.Ordinal);

    internal void Consider(
        PluginDiscoveredCandidate candidate, IEnumerable<PluginHostedGeneration> healthy)
    {
        lock (gate)
        {
            // Work on a copy so a rejected candidate leaves the committed set unchanged.
            var trial = new Dictionary<string, PluginDiscoveredCandidate>(
                candidates, StringComparer.Ordinal);
            foreach (var generation in healthy)
                // Loaded code does not change source or dependency declarations.
                trial[generation.Candidate.PluginId] = new(
                    generation.Candidate, generation.Manifest, []);
            // Set last so the new candidate replaces any healthy generation with the same id.
            trial[candidate.Key.PluginId] = candidate;
            var graph = PluginDependencyGraph.Create(trial.Values, roleProviders);
            if (graph.Cycles.TryGetValue(candidate.Key.PluginId, out var cycle))
                throw new PluginDependencyBlockedException([new(candidate.Key.SourceLocation,
                    "dependency-cycle",
                    $"Dependency cycle: {string.Join(", ", cycle)}.")]);
            // Reached only when no cycle is reported for this id.
            candidates[candidate.Key.PluginId] = candidate;
        }
    }
}
