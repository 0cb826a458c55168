/*
 * Before a candidate plugin's new generation is accepted, this checks each plugin that the change
 * would force to reload and throws if one cannot be prepared. It builds a proposed set of
 * declarations from the selected declarations, the candidate itself, and the healthy generations
 * outside the affected scope. It then follows dependencies, bound through role providers, until
 * each one is either a live generation or already in the needed set. Finally, it inspects the
 * remaining needed plugins in activation order, and each export closure feeds the inspections that
 * follow.
 */
using System.Collections.Immutable;
using System.Reflection;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager
{
    private async Task PreflightDependentClosureAsync(PluginPreparedCandidate root, CancellationToken cancellationToken)
    {
        var scope = CaptureTransitionScope([root.Candidate.PluginId]);
        RequireTransitionCoverage(scope);
        // A scope with a single plugin has no dependents to check.
        if (scope.Affected.Length == 1) return;

        var proposed = SelectedDeclarations().ToDictionary(candidate => candidate.Key.PluginId, StringComparer.Ordinal);
        proposed[root.Candidate.PluginId] = new PluginDiscoveredCandidate(root.Candidate, root.Inspection.Manifest, ImmutableArray<PluginDiscoveryProblem>.Empty);
        var healthy = generations.Capture().Where(owner => owner.IsHealthy).ToArray();
        var live = new Dictionary<string, ImmutableArray<Assembly>>(StringComparer.Ordinal);
        var plan = CurrentActivationPlan;
        foreach (var generation in healthy.Where(owner => !scope.Affected.Contains(owner.Candidate.PluginId)))
        {
            var pluginId = generation.Candidate.PluginId;
            // A generation that the current plan requests but has not completed goes into neither
            // proposed nor live, so it counts as not live.
            if (plan is not null && plan.Requests?.ContainsKey(pluginId) == true && !plan.Completed.Contains(pluginId)) continue;
            proposed[pluginId] = new PluginDiscoveredCandidate(generation.Candidate, generation.Manifest, ImmutableArray<PluginDiscoveryProblem>.Empty);
            live[pluginId] = generation.Exports;
        }

        var roleProviders = RoleProviders();
        var graph = PluginDependencyGraph.Create(proposed.Values, roleProviders);
        var needed = new HashSet<string>(scope.Affected, StringComparer.Ordinal);
        var pending = new Queue<string>(needed);
        // Breadth-first walk: a dependency bound to a live generation ends that branch, and
        // HashSet.Add queues each id at most once, even when dependencies form a cycle.
        while (pending.TryDequeue(out var pendingId))
        {
            if (!proposed.TryGetValue(pendingId, out var declaration)) continue;
            foreach (var dependency in declaration.Manifest.Dependencies)
            {
                var boundId = dependency.BoundId(roleProviders);
                if (boundId is not null && !live.ContainsKey(boundId) && needed.Add(boundId)) pending.Enqueue(boundId);
            }
        }
        RequireTransitionReservation(needed);

        foreach (var owner in healthy.Where(owner => needed.Contains(owner.Candidate.PluginId) && !proposed.ContainsKey(owner.Candidate.PluginId)))
        {
            var removed = false;
            // The innermost active operation that has planned declarations decides, and a null
            // entry there means the plugin is planned for removal.
            for (var operation = CurrentOperation; operation is not null; operation = operation.Parent)
            {
                if (!operation.IsActiveFor(this)) continue;
                var planned = operation.PlannedDeclarations;
                if (planned is null) continue;
                removed = planned.TryGetValue(owner.Candidate.PluginId, out var plannedDeclaration) && plannedDeclaration is null;
                break;
            }
            if (removed) continue;
            // SingleOrDefault throws if more than one family or enabled candidate matches; when no
            // enabled candidate exists, the dependent is passed over without error.
            var requested = catalog.Current.Families.SingleOrDefault(family => family.PluginId == owner.Candidate.PluginId)?.Candidates.SingleOrDefault(candidate => candidate.Enabled);
            if (requested is not null)
                throw new PluginPreflightException([new PluginDiscoveryProblem(requested.Candidate.SourceLocation, "dependent-unavailable", $"The requested package for dependent {owner.Candidate.PluginId} is unavailable. Its working generation was retained.")]);
        }

        // Starts with the live plugins mapped to their current keys, and each inspected plugin is
        // added later so those after it in activation order resolve against it.
        var resolved = live.Keys.ToDictionary(id => id, id => proposed[id].Key, StringComparer.Ordinal);
        var closures = new Dictionary<string, ImmutableArray<PluginAssemblyMetadataSource>>(StringComparer.Ordinal);
        foreach (var key in graph.ActivationOrder.Where(key => needed.Contains(key.PluginId)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (live.ContainsKey(key.PluginId)) continue;
            var resolution = graph.Resolve(key, resolved);
            // A plugin that cannot activate is skipped and never added to resolved, so its
            // dependents may also fail to resolve.
            if (!resolution.CanActivate) continue;
            // The root reuses its existing inspection, and other plugins see live exports by id,
            // with an empty array when a plugin is not live.
            var inspection = key == root.Candidate
                ? root.Inspection
                : (await PluginGenerationFactory.InspectProspectiveAsync(key, packages, proposed[key.PluginId], contracts, resolution.Parents,
                    id => live.GetValueOrDefault(id, ImmutableArray<Assembly>.Empty), closures, roleProviders, cancellationToken).ConfigureAwait(false)).Item1;
            // A default closure becomes empty, so later inspections reading closures never get a
            // default ImmutableArray.
            closures[key.PluginId] = inspection.ExportClosure.IsDefault ? ImmutableArray<PluginAssemblyMetadataSource>.Empty : inspection.ExportClosure;
            resolved[key.PluginId] = key;
        }
    }
}

/// <summary>
/// Carries the id of the plugin the failure concerns along with the message.
/// </summary>
public sealed class CoreRoleFamilyException(string pluginId, string message) : InvalidOperationException(message) { public string PluginId => pluginId; }
