/*
 * PluginActivationPlan gathers the mutable state of one activation pass: load results and recovery
 * progress keyed by candidate, optional startup dependency data and callbacks, and sets of plugin
 * ids being considered, completed or added as roots. PluginRecoveryProgress follows one recovery:
 * the candidates tried, starting with the requested one, their results, and whether it is
 * complete.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginActivationPlan
{
    internal bool Mutated { get; set; }
    internal Dictionary<CandidateKey, PluginActivationResult> Loads { get; } = [];
    internal Dictionary<CandidateKey, PluginRecoveryProgress> Recoveries { get; } = [];
    internal PluginStartupDependencyPlan? StartupDependencies { get; set; }
    internal HashSet<CandidateKey>? StartupCandidates { get; set; }
    internal Func<CandidateKey, CancellationToken, Task<ImmutableArray<PluginActivationResult>>>? Startup { get; set; }
    internal IReadOnlyDictionary<string, Func<CancellationToken, Task<ImmutableArray<PluginActivationResult>>>>? Requests { get; set; }
    /// <summary>
    /// String keys compare ordinally, so ids differing only in case count as separate entries.
    /// </summary>
    internal Dictionary<string, PluginDiscoveredCandidate> Considering { get; } =
        new(StringComparer.Ordinal);
    internal HashSet<string> Completed { get; } = new(StringComparer.Ordinal);
    internal HashSet<string> AdditionalRoots { get; } = new(StringComparer.Ordinal);
    internal List<PluginActivationResult> PrerequisiteResults { get; } = [];
}

internal sealed class PluginRecoveryProgress(CandidateKey requested)
{
    internal HashSet<CandidateKey> Attempted { get; } = [requested];
    internal List<PluginActivationResult> Results { get; } = [];
    internal bool Complete { get; set; }
}
