/*
 * Takes immutable snapshots of hosted plugin generations so a caller can tell whether anything
 * relevant changed between two moments. Capture copies each generation's health, retirement and
 * fence flags and its parents into sorted arrays. RestrictTo narrows a snapshot to chosen plugin
 * ids, and EquivalentTo compares two snapshots position by position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record AbandonedPluginGeneration(string PluginId, string Version, Guid GenerationId, string Phase);

internal sealed record PluginRetirementBatch(
    PluginHostedGeneration[] Roots,
    PluginHostedGeneration[] All);

internal sealed record PluginGenerationRevision(
    ImmutableArray<string> Families,
    ImmutableArray<PluginGenerationState> Generations)
{
    internal static PluginGenerationRevision Capture(IEnumerable<PluginHostedGeneration> generations)
    {
        // Sorting by generation id makes the result independent of input order, so two captures of
        // the same set line up position by position in EquivalentTo; parents are sorted the same
        // way for the same reason.
        ImmutableArray<PluginGenerationState> states = generations
            .OrderBy(owner => owner.Lifetime.GenerationId)
            .Select(owner =>
            {
                ImmutableArray<PluginHostedGeneration> parents = owner.Parents
                    .OrderBy(parent => parent.Lifetime.GenerationId)
                    .ToImmutableArray();
                return new PluginGenerationState(
                    owner,
                    owner.IsHealthy,
                    owner.RetirementRequested,
                    owner.Lifetime.IsFenced,
                    parents);
            })
            .ToImmutableArray();
        ImmutableArray<string> ids = states.Select(state => state.Owner.Candidate.PluginId)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
        return new PluginGenerationRevision(ids, states);
    }
    internal PluginGenerationRevision RestrictTo(IEnumerable<string> families)
    {
        // Dropping duplicates and sorting ordinally makes family lists given in different orders
        // compare equal; requested ids with no matching generation still stay in Families.
        ImmutableArray<string> ids = families.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
        return new PluginGenerationRevision(ids, Generations.Where(state => ids.Contains(state.Owner.Candidate.PluginId)).ToImmutableArray());
    }
    internal bool EquivalentTo(PluginGenerationRevision other)
        => Families.SequenceEqual(other.Families) && Generations.Length == other.Generations.Length &&
            Generations.Zip(other.Generations).All(pair => ReferenceEquals(pair.First.Owner, pair.Second.Owner) &&
                pair.First.Healthy == pair.Second.Healthy &&
                pair.First.RetirementRequested == pair.Second.RetirementRequested &&
                pair.First.Fenced == pair.Second.Fenced &&
                pair.First.Parents.SequenceEqual(pair.Second.Parents));
}

internal sealed record PluginGenerationState(
    PluginHostedGeneration Owner,
    bool Healthy,
    bool RetirementRequested,
    bool Fenced,
    ImmutableArray<PluginHostedGeneration> Parents);
