using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Scans profile-selected roots under one shared parse, limit, byte/file-count, and path-containment policy.
/// </summary>
/// <param name="runtime">The package reader/validator.</param>
/// <param name="options">Host-supplied app version and optional override roots.</param>
public sealed class PluginDiscovery(IPluginPackageRuntime runtime, PluginHostOptions options)
{
    /// <summary>Discovers all profile roots and returns every valid candidate grouped by family.</summary>
    /// <param name="cancellationToken">Cancels filesystem scanning or package walking.</param>
    /// <returns>A sorted immutable metadata snapshot.</returns>
    public async Task<PluginDiscoverySnapshot> ScanAsync(CancellationToken cancellationToken = default)
    {
        var roots = await options.ReadUserRootsAsync(cancellationToken).ConfigureAwait(false);
        var candidates = new List<PluginDiscoveredCandidate>();
        var problems = new List<PluginDiscoveryProblem>();
        foreach (var (root, kind) in new[]
        {
            (roots.Plugins, FeatureKind.Plugin),
            (options.BundledRoot, FeatureKind.Plugin),
            (roots.Extensions, FeatureKind.Extension),
            (options.ExtensionBundledRoot, FeatureKind.Extension)
        })
        {
            var result = await runtime.DiscoverAsync(root, cancellationToken).ConfigureAwait(false);
            problems.AddRange(result.Problems);
            foreach (var candidate in result.Candidates)
            {
                // A package whose manifest could not be read reports only its problems.
                if (candidate.Manifest is null)
                {
                    problems.AddRange(candidate.Problems);
                    continue;
                }

                // A package whose manifest kind does not match the root it was found in is
                // reported and never becomes a candidate.
                if (candidate.Manifest.Kind == kind)
                {
                    candidates.Add(candidate);
                }
                else
                {
                    problems.Add(new PluginDiscoveryProblem(
                        candidate.Key.SourceLocation,
                        "kind-mismatch",
                        $"A {candidate.Manifest.Kind.ToString().ToLowerInvariant()} was found in the {kind.ToString().ToLowerInvariant()} root."));
                }
            }
        }

        // Kind is part of identity to Plugin Host and intentionally absent from package CandidateKey.
        // A plugin family always wins an accidental cross-kind ID collision; the extension candidate is a typed problem.
        var pluginIds = candidates
            .Where(candidate => candidate.Manifest.Kind == FeatureKind.Plugin)
            .Select(candidate => candidate.Key.PluginId)
            .ToHashSet();
        // ToArray snapshots the matches so removing from candidates inside the loop does not
        // invalidate the enumeration.
        foreach (var candidate in candidates
            .Where(candidate => candidate.Manifest.Kind == FeatureKind.Extension &&
                                 pluginIds.Contains(candidate.Key.PluginId))
            .ToArray())
        {
            candidates.Remove(candidate);
            problems.Add(new PluginDiscoveryProblem(
                candidate.Key.SourceLocation,
                "mixed-kinds",
                "A plugin already uses this ID."));
        }

        // Runs after kind filtering and the mixed-kinds removal, so refused extensions never take
        // a settings source away from a later family.
        RefuseSharedSettingsSources(candidates, problems);

        // DistinctBy drops a candidate whose key is equal to another's, keeping the first in root
        // order (user roots before bundled ones); within a family the highest version comes first
        // and equal versions are ordered by source location.
        var families = candidates
            .DistinctBy(candidate => candidate.Key)
            .GroupBy(candidate => candidate.Key.PluginId, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new PluginDiscoveredFamily(
                group.Key,
                group
                    .OrderByDescending(candidate => PluginVersion.Parse(candidate.Key.Version), PluginVersion.Precedence)
                    .ThenBy(candidate => candidate.Key.SourceLocation, StringComparer.Ordinal)
                    .ToArray().ToImmutableArray()))
            .ToArray().ToImmutableArray();
        var all = new List<PluginDiscoveryProblem>();
        // Problems from discovery are deduplicated, but root-reading problems are appended
        // afterwards without deduplication.
        all.AddRange(problems.Distinct());
        foreach (var problem in roots.Problems)
        {
            all.Add(problem);
        }

        return new PluginDiscoverySnapshot(families, all.ToArray().ToImmutableArray());
    }

    /// <summary>
    /// Refuses packages that declare the same shared-file path and JSON Pointer as an already held package.
    /// </summary>
    private static void RefuseSharedSettingsSources(
        List<PluginDiscoveredCandidate> candidates,
        List<PluginDiscoveryProblem> problems)
    {
        // Maps a source key to the plugin ID that first declared it, used to name the owner in the
        // conflict message.
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var family in candidates
                     .GroupBy(candidate => candidate.Key.PluginId, StringComparer.Ordinal)
                     .OrderBy(group => group.Key, StringComparer.Ordinal)
                     .ToArray())
        {
            var accepted = new List<string>();
            foreach (var candidate in family)
            {
                var sources = candidate.Manifest.Settings.Settings
                    .SelectMany(setting => setting.Sources)
                    .Select(source => (Key: SourceKey(source), source.Path, source.Pointer))
                    .ToList();
                // A candidate is refused if any one of its sources is already held; held entries
                // come only from earlier families, so versions of the same family may share
                // sources with each other.
                var conflict = sources.FirstOrDefault(source => held.ContainsKey(source.Key));
                if (conflict.Key is not null)
                {
                    // Removing while iterating is possible because the family groups were
                    // materialized by ToArray before this loop.
                    candidates.Remove(candidate);
                    var code = "settings-source-conflict";
                    var message =
                        $"The settings source {conflict.Path} at {conflict.Pointer} is already declared by plugin {held[conflict.Key]}.";
                    // Refused before activation, so owner-only diagnostic storage does not exist yet.
                    var problem = new PluginDiscoveryProblem(candidate.Key.SourceLocation, code, message);
                    problems.Add(problem);
                    Log.ForContext(
                        "SourceContext",
                        "Taldenix.Agent.Host.Plugins.Discovery")
                        .Warning(
                            "Plugin package {PluginSource} was refused during discovery ({ProblemCode}): {ProblemMessage}",
                            problem.SourceLocation,
                            problem.Code,
                            problem.Message);
                }
                else
                {
                    accepted.AddRange(sources.Select(source => source.Key));
                }
            }

            // Sources are held only after the whole family is walked, so sibling versions never
            // refuse each other; TryAdd keeps the first family in ordinal ID order as owner.
            foreach (var source in accepted)
            {
                held.TryAdd(source, family.Key);
            }
        }

        /// <summary>The case-insensitive path identity used by the settings-source conflict policy.</summary>
        /// <param name="source">The setting source to normalize.</param>
        /// <returns>A stable path-plus-pointer key.</returns>
        static string SourceKey(SettingSourceDeclaration source) =>
            source.Path.ToLowerInvariant() + '#' + source.Pointer;
    }
}
