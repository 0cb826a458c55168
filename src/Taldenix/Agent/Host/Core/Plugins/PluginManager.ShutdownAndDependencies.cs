/*
 * Shuts the plugin manager down, and starts the role providers a candidate depends on before that
 * candidate activates. Shutdown sets disposed under the activation gate, then waits for in-flight
 * work to settle. It then disposes the watcher, settings, scans and observers, and completes the
 * shutdown task with a result or a wrapped error. Dependency activation reads the current
 * activation plan and temporarily lists the candidate in plan.Considering. It rejects cycles
 * through the candidate, then activates each role provider through a request, the startup callback
 * or the saved-enabled path. It records completed providers and their results in the plan.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager :
    IAsyncDisposable,
    IPluginManager,
    IPluginManagement,
    IPluginManagementLifecycle
{
    /// <summary>
    /// When shutdownRuntime is true the whole operations collection is disposed; otherwise
    /// lifecycle callbacks are detached first and only the owned operations are awaited one by one.
    /// </summary>
    private async Task ShutdownAsync(bool shutdownRuntime)
    {
        // Pushes a nested operation as current for the duration of shutdown; the outer finally
        // restores its parent even when shutdown fails.
        using var operation = new ManagerOperation(this, CurrentOperation, null, false);
        CurrentOperation = operation;
        try
        {
            try
            {
                if (!shutdownRuntime) await DetachLifecycleCallbacksAsync().ConfigureAwait(false);
                IChangeSubscription? currentRootSettings;
                FileChangeWatcher? watcher; Task[] owned;
                lock (activationGate)
                {
                    // Setting disposed and snapshotting the watcher, root settings and owned
                    // operations in one lock keeps them consistent with any code that takes the
                    // same gate.
                    Volatile.Write(ref disposed, true); watcher = installWatcher; currentRootSettings = rootSettings; owned = ownedOperations.ToArray();
                }
                RefreshCatalog();
                var settled = shutdownRuntime ? operations.DisposeAsync().AsTask() : Task.WhenAll(owned.Select(SettleOwnedAsync));
                // Settling the operations, disposing the watcher and disposing root settings run
                // concurrently; a failure in any of them reaches the catch below, and the
                // remaining steps are not run.
                await Task.WhenAll(settled, Task.WhenAll(watcher?.DisposeAsync().AsTask() ?? Task.CompletedTask,
                    currentRootSettings?.DisposeAsync().AsTask() ?? Task.CompletedTask)).ConfigureAwait(false);
                // Runs on both paths, so when shutdownRuntime is false callbacks are detached a
                // second time, after in-flight work has settled.
                await DetachLifecycleCallbacksAsync().ConfigureAwait(false);
                // Profiles, profile applications and scans are disposed only while the preparation
                // semaphore is held; releasing in finally keeps the semaphore balanced if a
                // Dispose throws.
                await preparation.WaitAsync().ConfigureAwait(false);
                try { profiles.Dispose(); profileApplications.Dispose(); scans.Dispose(); }
                finally { preparation.Release(); }
                catalog.Changed -= CatalogSourceChanged;
                coreRoles.Changed -= CatalogSourceChanged;
                await publicationObservation.DisposeAsync().ConfigureAwait(false);
                await upgradeObservation.DisposeAsync().ConfigureAwait(false);
                RefreshCatalog();
                await clearReports.DisposeAsync().ConfigureAwait(false);
                catalogPublisher.Dispose();
                // TrySetResult and TrySetException do not throw if the shutdown task is already
                // completed.
                shutdown.TrySetResult();
            }
            catch (Exception exception)
            {
                // The full exception is logged, while the shutdown task receives an
                // InvalidOperationException carrying only the cause text.
                Log.Error("Plugin manager shutdown failed: {ErrorDetails}",
                    LiveDiagnostics.ExceptionText(exception));
                shutdown.TrySetException(new InvalidOperationException(
                    "Plugin manager shutdown failed " + ExceptionLogText.Cause(exception)));
            }
        }
        finally
        {
            CurrentOperation = operation.Parent;
        }
    }
    private async Task ActivateDependencyAsync(PluginDiscoveredCandidate candidate,
        CancellationToken cancellationToken)
    {
        // Without a current activation plan, no dependency is activated.
        var plan = CurrentActivationPlan;
        if (plan is null) return;
        var candidateId = candidate.Key.PluginId;
        // The candidate replaces any earlier entry for its id only during this call; the finally
        // block restores that entry or removes the key.
        var shadowed = plan.Considering.TryGetValue(candidateId, out var prior);
        plan.Considering[candidateId] = candidate;
        try
        {
            // With startup dependencies, no cycle check runs here; the candidate is passed along
            // with live generations that provide any role it depends on.
            if (plan.StartupDependencies is not null)
                plan.StartupDependencies.Consider(candidate,
                    generations.Capture().Where(live => candidate.Manifest.Dependencies.Any(dependency =>
                        live.Manifest.Roles.Any(role => role.Id == dependency.Role))));
            else
            {
                // Builds the graph input in layers, where each later layer replaces entries with
                // the same id: first the selected declarations, then healthy live generations,
                // then the entries in plan.Considering.
                var observed = SelectedDeclarations().ToDictionary(item => item.Key.PluginId, StringComparer.Ordinal);
                foreach (var live in generations.Capture().Where(item => item.IsHealthy))
                    observed[live.Candidate.PluginId] = new PluginDiscoveredCandidate(
                        live.Candidate, live.Manifest, []);
                foreach (var (id, declaration) in plan.Considering) observed[id] = declaration;
                // Only a cycle that contains the candidate's own id blocks it.
                if (PluginDependencyGraph.Create(observed.Values, RoleProviders()).Cycles.TryGetValue(candidateId, out var cycle))
                    throw new PluginDependencyBlockedException([new PluginDiscoveryProblem(
                        candidate.Key.SourceLocation, "dependency-cycle",
                        "Dependency cycle: " + string.Join(", ", cycle) + ".")]);
            }
            ValidateTransitionGraph(candidate);
            var roles = RoleProviders();
            // Parents are visited in ordinal order so activation order is deterministic; a dependency named by plugin id
            // has no role provider to start.
            foreach (var parentId in candidate.Manifest.Dependencies.Where(item => item.Role is not null).Select(item => roles.GetValueOrDefault(item.Role!))
                         .OfType<string>().Order(StringComparer.Ordinal))
            {
                // A requested provider has its own activation delegate in plan.Requests.
                var requested = plan.Requests?.ContainsKey(parentId) == true;
                // A provider is skipped if this plan already completed it, or if it is not
                // requested and a healthy live generation exists; requested providers run even
                // when live.
                if (plan.Completed.Contains(parentId)
                    || !requested && generations.Capture().Any(live => live.IsHealthy
                        && live.Candidate.PluginId == parentId))
                    continue;
                var parent = SelectedDeclarations().SingleOrDefault(
                    item => item.Key.PluginId == parentId);
                if (parent is null) continue;
                // Also skipped when startup restricts candidates and excludes this provider, or
                // when it is absent from the catalog's families and not requested.
                if (plan.StartupCandidates is not null && !plan.StartupCandidates.Contains(parent.Key)
                    || !catalog.Current.Families.Any(family => family.PluginId == parentId)
                        && !requested)
                    continue;
                ImmutableArray<PluginActivationResult> prerequisites;
                // The nearest active, scoped operation gets the provider added as a root and a
                // recomputed scope; a differing scope throws PluginTransitionReplanException,
                // while no such operation skips the check.
                for (var operation = CurrentOperation; operation is not null; operation = operation.Parent)
                {
                    if (!operation.IsActiveFor(this) || operation.Scope is null) continue;
                    plan.AdditionalRoots.Add(parentId);
                    var replanned = CaptureTransitionScope(operation.Scope.Affected.Concat(plan.AdditionalRoots));
                    if (operation.Scope.EquivalentTo(replanned)) break;
                    throw new PluginTransitionReplanException();
                }
                // Activation order of preference: the explicit request, then the plan's startup
                // callback, then the saved enabled state.
                if (requested)
                    prerequisites = await plan.Requests![parentId](cancellationToken).ConfigureAwait(false);
                else if (plan.Startup is not null)
                    prerequisites = await plan.Startup(parent.Key, cancellationToken).ConfigureAwait(false);
                else
                    prerequisites = await ActivateSavedEnabledAsync(parentId, cancellationToken, false)
                        .ConfigureAwait(false);
                // Added only after activation returns, so a provider whose activation throws stays
                // out of Completed.
                plan.Completed.Add(parentId);
                plan.PrerequisiteResults.AddRange(prerequisites);
                foreach (var prerequisite in prerequisites) RecordAttempt(prerequisite);
            }
        }
        finally
        {
            if (shadowed) plan.Considering[candidateId] = prior!;
            else plan.Considering.Remove(candidateId);
        }
    }
}
