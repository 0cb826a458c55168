/*
 * Computes which plugins a transition touches: starting from root plugin ids, Create repeatedly
 * adds every selected or generation-owning plugin that depends on an affected plugin or on a role
 * an affected plugin provides, until nothing changes. It then widens that set upstream into
 * Reserved by adding everything those plugins depend on, plus generation parents. ForCoreRoles
 * derives the roots from the selected candidates and from generations whose owner provides a
 * transitioning role. The results are sorted so two scopes can be compared by content.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Affected and Reserved hold plugin ids sorted ordinally, and every Affected id is also in
/// Reserved.
/// </summary>
internal sealed record PluginTransitionScope(
    ImmutableArray<string> Affected,
    ImmutableArray<string> Reserved)
{
    /// <summary>
    /// Role ids provided by the reserved manifests, distinct and sorted; empty unless Create fills
    /// it in.
    /// </summary>
    internal ImmutableArray<string> Roles { get; init; } =
        ImmutableArray<string>.Empty;

    internal static PluginTransitionScope ForCoreRoles(
        IEnumerable<string> roles,
        IEnumerable<PluginDiscoveredCandidate> installed,
        IReadOnlyCollection<PluginDiscoveredCandidate> selected,
        IReadOnlyCollection<PluginGenerationState> generations)
    {
        // The role set uses ordinal comparison, so role ids must match exactly, including case.
        var transitioning = new HashSet<string>(roles, StringComparer.Ordinal);
        var owners = new List<string>();
        // Every selected candidate is a root, whether or not it provides a transitioning role.
        owners.AddRange(selected.Select(candidate => candidate.Key.PluginId));
        owners.AddRange(generations
            .Where(state => RoleIds(state.Owner.Manifest).Any(transitioning.Contains))
            .Select(state => state.Owner.Candidate.PluginId));
        return Create(owners.ToArray(), installed, selected, generations);
    }

    internal static PluginTransitionScope Create(
        IEnumerable<string> roots,
        IEnumerable<PluginDiscoveredCandidate> installed,
        IEnumerable<PluginDiscoveredCandidate> selected,
        IEnumerable<PluginGenerationState> generations)
    {
        var generationArray = generations.ToArray();
        var installedArray = installed.ToArray();
        var installedIds = selected.Select(candidate => candidate.Manifest)
            .Concat(generationArray.Select(state => state.Owner.Manifest))
            .ToArray();
        // ids adds installed manifests to the ones above; these can be reserved and can provide
        // roles, but never become affected by themselves.
        var ids = installedArray.Select(candidate => candidate.Manifest)
            .Concat(installedIds)
            .ToArray();
        // Maps each role to the plugin ids that provide it; Distinct drops repeated pairs when a
        // manifest appears both installed and selected. An unknown role looks up as an empty
        // sequence, so it neither spreads nor reserves anything.
        var providers = ids.SelectMany(manifest => RoleIds(manifest).Select(role => (role, manifest.Id)))
            .Distinct()
            .ToLookup(pair => pair.role, pair => pair.Id, StringComparer.Ordinal);
        var affected = new HashSet<string>(roots, StringComparer.Ordinal);
        bool changed;
        // Repeats until a full pass adds nothing, so chains of any depth close. Example: roots
        // {A}, B depends on A, C depends on role r provided by B; B joins, and C joins in the same
        // pass or the next.
        do
        {
            changed = false;
            foreach (var manifest in installedIds)
            {
                // A dependency with no Id names a role, and it counts when any provider of that
                // role is affected.
                var parent = manifest.Dependencies.Any(dependency =>
                    dependency.Id == null
                        ? providers[dependency.DeclaredId!].Any(affected.Contains)
                        : affected.Contains(dependency.Id));
                if (parent)
                    changed |= affected.Add(manifest.Id);
            }
            foreach (var state in generationArray)
            {
                if (!state.Parents.Any(parent => affected.Contains(parent.Candidate.PluginId)))
                    continue;
                changed |= affected.Add(state.Owner.Candidate.PluginId);
            }
        } while (changed);

        // Second closure runs upstream: anything a reserved plugin needs must stay put, so if A is
        // affected and depends on D, D is reserved but not affected.
        var reserved = new HashSet<string>(affected, StringComparer.Ordinal);
        do
        {
            changed = false;
            foreach (var manifest in ids)
            {
                if (!reserved.Contains(manifest.Id))
                    continue;
                // A role dependency reserves every provider of that role, not just one.
                foreach (var dependency in manifest.Dependencies
                    .SelectMany(dependency => dependency.Id == null
                        ? providers[dependency.DeclaredId!]
                        : new[] { dependency.Id }))
                {
                    changed |= reserved.Add(dependency);
                }
            }
            foreach (var state in generationArray)
            {
                if (!reserved.Contains(state.Owner.Candidate.PluginId))
                    continue;
                foreach (var parent in state.Parents)
                    changed |= reserved.Add(parent.Candidate.PluginId);
            }
        } while (changed);
        // AsImmutableArray wraps the freshly built arrays without copying; nothing else holds
        // them.
        return new PluginTransitionScope(
            ImmutableCollectionsMarshal.AsImmutableArray(
                affected.Order(StringComparer.Ordinal).ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(reserved
                .Order(StringComparer.Ordinal).ToArray()))
        {
            Roles = ImmutableCollectionsMarshal.AsImmutableArray(
                ids.Where(manifest => reserved.Contains(manifest.Id))
                    .SelectMany(RoleIds).Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal).ToArray())
        };
    }

    private static IEnumerable<string> RoleIds(PluginManifest manifest) =>
        manifest.Roles.Select(role => role.Id).Concat(manifest.PluginRole is null
            ? []
            : [manifest.PluginRole]);

    /// <summary>
    /// Record equality on ImmutableArray compares array references, so content is compared here;
    /// because all three arrays are sorted, this amounts to set equality.
    /// </summary>
    internal bool EquivalentTo(PluginTransitionScope other) =>
        Affected.SequenceEqual(other.Affected) &&
        Reserved.SequenceEqual(other.Reserved) &&
        Roles.SequenceEqual(other.Roles);
}
