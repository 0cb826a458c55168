/*
 * Captures a comparable snapshot of the plugin state that matters to one transition. It consists
 * of a scope, a generation ledger narrowed to the scope's reserved IDs, and a JSON element of
 * installed and selected candidates plus catalog intent for those IDs. Two captures are equivalent
 * only when all three parts match, so a caller can tell whether relevant state changed between
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginTransitionRevision
{
    private readonly JsonElement declarations;

    internal PluginTransitionScope Scope { get; }
    internal PluginGenerationRevision Ledger { get; }

    private PluginTransitionRevision(PluginTransitionScope scope,
        PluginGenerationRevision ledger, JsonElement declarations)
    {
        Scope = scope;
        Ledger = ledger;
        this.declarations = declarations;
    }

    internal static PluginTransitionRevision Capture(
        IEnumerable<string> roots,
        PluginDiscoveredCandidate[] installed,
        PluginDiscoveredCandidate[] selected,
        SavedPluginCatalog intent,
        PluginGenerationRevision ledger)
    {
        var scope = PluginTransitionScope.Create(roots, installed, selected,
            ledger.Generations);
        // Sorting by ID, version and source makes the JSON independent of input order.
        PluginDiscoveredCandidate[] Filter(
            IEnumerable<PluginDiscoveredCandidate> candidates) => candidates
            .Where(candidate => scope.Reserved.Contains(candidate.Key.PluginId))
            .OrderBy(candidate => candidate.Key.PluginId, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.Key.Version, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.Key.SourceLocation, StringComparer.Ordinal)
            .ToArray();
        // Only enabled catalog candidates are serialized, so changes limited to disabled
        // candidates leave revisions equivalent.
        var declarations = new
        {
            Installed = Filter(installed),
            Selected = Filter(selected),
            Catalog = intent.Families.Where(family => scope.Reserved.Contains(family.PluginId))
                .OrderBy(family => family.PluginId, StringComparer.Ordinal)
                .Select(family => new
                {
                    family.PluginId,
                    family.Selection,
                    family.LastResolvedBundled,
                    Candidates = family.Candidates.Where(candidate => candidate.Enabled)
                        .Select(candidate => candidate.Candidate).ToArray(),
                }).ToArray(),
        };
        return new PluginTransitionRevision(scope,
            ledger.RestrictTo(scope.Reserved),
            JsonSerializer.SerializeToElement(declarations));
    }

    /// <summary>
    /// DeepEquals compares the JSON structurally, and the anonymous type fixes the property layout.
    /// </summary>
    internal bool EquivalentTo(PluginTransitionRevision other)
        => Scope.EquivalentTo(other.Scope) && Ledger.EquivalentTo(other.Ledger)
            && JsonElement.DeepEquals(declarations, other.declarations);
}
