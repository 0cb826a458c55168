/*
 * Records here carry plugin startup settings, per-plugin choices and progress events.
 * PluginStartupCounter turns raw loading reports into overall progress. Its plan is fixed at
 * construction, and each Report call then updates shared outcome state under one lock before
 * notifying the observer.
 */
using Taldenix.Agent.Plugin;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginStartupOptions
{
    public bool CoreOnly { get; init; }
    public ImmutableArray<PluginBundledDefault> BundledDefaults { get; init; } = [];
    public TimeSpan ExtensionFirstRestartDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ExtensionSecondRestartDelay { get; init; } = TimeSpan.FromSeconds(10);
}

public sealed record PluginStartupLoading(
    int Number,
    int Count,
    string Name,
    CandidateKey Candidate,
    bool IsRecovery,
    PluginActivationOutcome? Outcome = null,
    int FailedCount = 0);

public sealed record PluginStartupChoice(
    string PluginId,
    CandidateKey SelectedCandidate,
    bool RequestedEnabled,
    PluginStartupEligibility Eligibility,
    ImmutableArray<PluginDiscoveryProblem> Problems);

public sealed record PluginStartupSnapshot(
    PluginDiscoverySnapshot Discovery,
    ImmutableArray<PluginStartupChoice> Choices,
    PluginStartupRecoveryLevel RecoveryLevel);

internal sealed class PluginStartupCounter
{
    private readonly object gate = new();
    private readonly Dictionary<string, PluginActivationOutcome> completed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CandidateKey> planned;

    internal PluginStartupCounter(
        IEnumerable<CandidateKey> core,
        PluginStartupSnapshot ordinary)
    {
        // The plan holds core candidates first, then ordinary choices marked ReadyToLoad.
        // DistinctBy keeps the first candidate per plugin id, so a core candidate wins over an
        // ordinary choice with the same id.
        planned = core
            .Concat(ordinary.Choices
                .Where(choice => choice.Eligibility == PluginStartupEligibility.ReadyToLoad)
                .Select(choice => choice.SelectedCandidate))
            .DistinctBy(candidate => candidate.PluginId, StringComparer.Ordinal)
            .ToDictionary(candidate => candidate.PluginId, StringComparer.Ordinal);
    }

    internal int Count => planned.Count;

    internal void Report(PluginStartupLoading loading, Action<PluginStartupLoading> observer)
    {
        lock (gate)
        {
            var total = planned.TryGetValue(loading.Candidate.PluginId, out var selected);
            // A report counts as recovery when the caller says so, or when its candidate differs
            // from the one planned for that plugin id.
            var recovery = loading.IsRecovery || selected != loading.Candidate;

            // Only planned plugin ids with an outcome are recorded. A later outcome for the same
            // id overwrites the earlier one, so Number counts distinct plugins.
            if (total && loading.Outcome is { } outcome)
                completed[loading.Candidate.PluginId] = outcome;

            // With an empty plan the observer is never called. It runs inside the lock, so reports
            // reach it one at a time. Example: with plan A, B, C, where A loaded and B failed, B's
            // report gives Number 2, Count 3, FailedCount 1.
            if (Count > 0)
            {
                observer(loading with
                {
                    Number = completed.Count,
                    Count = Count,
                    IsRecovery = recovery,
                    FailedCount = completed.Values.Count(outcome => outcome != PluginActivationOutcome.Loaded),
                });
            }
        }
    }
}

public sealed record PluginStartupLayoutBlueprint(
    string PluginId,
    string Version,
    ImmutableArray<PluginStartupSurfaceLayout> Surfaces);
