/*
 * Coordinates the plugin host's startup pass, attachment to an already running host, self-disable
 * of a failing generation, shutdown, and transitions of plugin families. Startup and attach each
 * run at most once per manager, under activationGate, and record the generation factory that later
 * self-disable calls use. Transitions follow a reserve-then-verify loop: capture the affected
 * scope, acquire reservations for it, capture it again, and retry whenever it changed while
 * waiting. Once a root family's action changes its generations, dependents inside the affected set
 * are reconciled in dependency-graph order. Loads are memoized on the current activation plan.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;


public sealed partial class
    PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    private readonly PluginManagerRunState.CatalogPublisher catalogPublisher;
    private readonly ChangeObservation publicationObservation;
    private readonly ICoreUpgradeStatus? upgrades;
    private readonly ChangeObservation upgradeObservation;
    private readonly PluginGenerationRegistry generations = new();
    private readonly PluginRuntimeOperations operations;
    private readonly PluginGenerationExecutor executor;
    private readonly PluginLifecycleCallbacks.Registration lifecycleCallbacks;
    private readonly PluginTransitionReservations reservations;
    private readonly PluginCatalog catalog;
    private readonly PluginStartupPreparation startupPreparation;
    private readonly PluginDataRemoval dataRemoval;
    private readonly PluginProfiles profiles;
    private readonly PluginDiscovery discovery;
    private readonly PluginStartupLayoutPlanner layouts;
    private readonly PluginPublicationState publication;
    private readonly PluginJournal journal;
    private readonly PluginStartupOptions options;
    private readonly PluginManagerRunState runState;
    private readonly IPluginPackageRuntime packages;
    private readonly PluginHostOptions hostOptions;
    private readonly PythonEnvironments python;
    private readonly CoreServiceContracts contracts;
    private readonly CoreCandidateEnablement coreEnablement;
    private readonly CoreRoleSelection coreRoles;
    private readonly CoreMemoryStoreVersions memoryVersions;
    private readonly ClearParticipantReports clearReports;
    /// <summary>
    /// Published with Volatile.Write in AttachAsync, so readers on other threads see the whole
    /// snapshot that includes the new discovery.
    /// </summary>
    private PluginStartupSnapshot startup;
    private PluginDiscoverySnapshot discovered;
    /// <summary>
    /// The one startup or attach task for this manager. A repeat ActivateStartupAsync call that
    /// passes the same factory gets this same task back.
    /// </summary>
    private Task<ImmutableArray<PluginActivationResult>>? activation;
    /// <summary>
    /// Assigned only in ActivateStartupAsync or AttachAsync. SelfDisableAsync dereferences it with
    /// the null-forgiving operator, so it relies on one of those having run first.
    /// </summary>
    private PluginGenerationFactory? generationFactory;
    private FileChangeWatcher? installWatcher;
    private IChangeSubscription? rootSettings;
    private Guid providerGeneration;
    /// <summary>
    /// Acts as a 0/1 flag switched with Interlocked.CompareExchange, so concurrent DisposeAsync
    /// calls start shutdown exactly once.
    /// </summary>
    private int disposalStarted;
    private bool disposed;

    private static ManagerOperation? CurrentOperation
    {
        get
        {
            // Walks from the innermost invocation frame out through its parents and returns the
            // nearest one owned by a ManagerOperation. Frames owned by anything else are skipped,
            // and a chain with no such owner yields null.
            for (var invocation = PluginPolicyInvocation.Operation.Value;
                 invocation is not null;
                 invocation = invocation.Parent)
            {
                if (invocation.Owner is ManagerOperation operation)
                {
                    return operation;
                }
            }

            return null;
        }
        // Only the operation's frame is stored. Reading the property back goes through the same
        // parent walk, so a null value clears the current frame.
        set => PluginPolicyInvocation.Operation.Value = value?.Frame;
    }

    public Task<ImmutableArray<PluginActivationResult>> ActivateStartupAsync(
        PluginGenerationFactory factory,
        Action<PluginStartupLoading>? loading = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (activationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A second call with the identical factory joins the pass already running. A different
            // factory is rejected, because the pass is already bound to the first one.
            if (activation is not null)
            {
                if (!ReferenceEquals(generationFactory, factory))
                {
                    throw new InvalidOperationException(
                        "The startup pass already belongs to another renderer scope.");
                }

                return activation;
            }

            // A host that finished activation under an earlier manager must be joined through
            // AttachAsync, not by running startup again.
            if (runState.Activated is not null)
            {
                throw new InvalidOperationException(
                    "Attach the replacement manager to the running host instead of repeating startup.");
            }

            generationFactory = factory;
            activation = RunOwnedAsync(async _ =>
            {
                try
                {
                    // CompleteActivation and lifecycleCallbacks.Enable run only when the core pass
                    // returns normally. FinishStartup sits in the finally block, so startup
                    // bookkeeping ends even when activation throws.
                    var result = await ActivateStartupCoreAsync(factory, loading)
                        .ConfigureAwait(false);
                    runState.CompleteActivation(Startup);
                    lifecycleCallbacks.Enable();
                    return result;
                }
                finally
                {
                    runState.FinishStartup();
                }
            }, CancellationToken.None);
            return activation;
        }
    }

    private async Task<IDisposable> ReserveStartupScopeAsync(
        IEnumerable<string> families,
        ManagerOperation operation,
        CancellationToken cancellationToken)
    {
        var roots = families.ToArray();
        while (true)
        {
            // Waiting for the lease can take a while, and the discovered or selected declarations
            // may change in the meantime. The scope is therefore captured again after acquisition,
            // and the lease is kept only if both captures match. Otherwise it is released and the
            // loop retries with the fresh scope.
            var scope = CaptureTransitionScope(roots);
            var lease = await reservations.AcquireCoreAsync(
                scope.Reserved,
                scope.Roles,
                cancellationToken).ConfigureAwait(false);
            if (scope.EquivalentTo(CaptureTransitionScope(roots)))
            {
                operation.StartupReservation = scope;
                return lease;
            }

            lease.Dispose();
        }
    }

    /// <summary>
    /// Searches every discovered family for a candidate with this key. If none is found, or its
    /// manifest has no name, the plugin id is returned instead.
    /// </summary>
    private static string DisplayName(PluginDiscoverySnapshot discovery, CandidateKey candidate)
        => discovery.Families.SelectMany(family => family.Candidates)
            .FirstOrDefault(found => found.Key == candidate)?.Manifest.Name ?? candidate.PluginId;

    private async Task<PluginActivationResult> LoadSelectedAsync(
        PluginGenerationFactory factory,
        CandidateKey candidate,
        CancellationToken cancellationToken,
        PluginPreparedCandidate? prepared = null,
        bool retry = false)
    {
        var plan = CurrentActivationPlan;
        // Within one activation plan, each candidate is loaded at most once. A later request
        // reuses the stored result, and RecordAttempt is not called again for it.
        if (plan?.Loads.TryGetValue(candidate, out var existing) == true)
        {
            return existing;
        }

        var result = await LoadSelectedCoreAsync(
            factory,
            candidate,
            prepared,
            retry,
            cancellationToken).ConfigureAwait(false);
        // With no current plan there is nothing to memoize into, so every call performs a fresh
        // load.
        if (plan is not null)
        {
            plan.Loads[candidate] = result;
        }

        RecordAttempt(result);
        return result;
    }

    private async ValueTask<Task?> SelfDisableAsync(
        PluginHostedGeneration runtime,
        string reason)
    {
        var pluginId = runtime.Candidate.PluginId;
        // Preserve the root's cascade footprint after its generation handle leaves the registry.
        var affected = CaptureTransitionScope([pluginId]).Affected;
        // The ordering matters here: record the self-disable, persist the family as disabled in
        // the sessions, then begin retirement. The persisted disable keeps the family from being
        // re-enabled during the cascade.
        runState.SelfDisable(pluginId, reason);
        await generationFactory!.Sessions.SetPluginFamilyEnabledAsync(
            pluginId,
            false).ConfigureAwait(false);
        await generations.BeginRetirementAsync(runtime).ConfigureAwait(false);
        // The wait for retirement preparation happens only when no captured generation lists this
        // runtime as a parent. A runtime with live children skips it, and the detached cascade
        // waits for the full retirement instead.
        if (!generations.Capture().Any(child => child.Parents.Contains(runtime)))
        {
            await runtime.Lifetime.WaitForRetirementPreparationAsync()
                .ConfigureAwait(false);
        }

        RefreshCatalog();
        // Returned without awaiting. The caller receives the cascade task that later reconciles
        // the captured affected families.
        return CompleteRetirementCascadeAsync(runtime, affected);
    }

    /// <summary>
    /// Detaches callbacks acquired while another manager's graph is still the runtime authority,
    /// waiting for any callback from those superseded generations.
    /// </summary>
    internal ValueTask DetachLifecycleCallbacksAsync() => lifecycleCallbacks.DisposeAsync();

    public ValueTask DisposeAsync()
    {
        // The reentrancy check runs before the disposal flag is examined, so even a repeat call
        // made from inside a hook or observer throws instead of waiting on its own shutdown.
        ThrowIfShutdownReentrant();
        if (Interlocked.CompareExchange(ref disposalStarted, 1, 0) == 0)
        {
            _ = ShutdownAsync(shutdownRuntime: true);
        }

        // Every caller, first or later, receives the same shutdown completion task.
        return new(shutdown.Task);
    }

    public void ThrowIfShutdownReentrant()
    {
        ThrowIfPolicyRetirementReentrant();
        operations.ThrowIfShutdownReentrant();
    }

    private static InvalidOperationException ShutdownReentrant() => new(
        "A lifecycle observer or plugin hook cannot wait for its own manager to shut down. Request shutdown after that operation returns.");

    internal Task AttachAsync(PluginGenerationFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (activationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Attaching requires a manager that has neither started nor attached. It also requires
            // the running host to have a completed activation checkpoint to copy.
            if (activation is not null || Startup is not null)
            {
                throw new InvalidOperationException(
                    "Only a fresh manager can attach to the running host.");
            }

            var checkpoint = runState.Activated
                ?? throw new InvalidOperationException(
                    "The host has not completed its initial plugin activation.");
            generationFactory = factory;
            activation = RunOwnedAsync(async token =>
            {
                await publicationObservation.EnsureAsync().ConfigureAwait(false);
                await upgradeObservation.EnsureAsync().ConfigureAwait(false);

                await catalog.InitializeAsync(token).ConfigureAwait(false);
                var discovery = await ScanInstalledAsync(token).ConfigureAwait(false);
                // The checkpoint is reused as-is except for Discovery, which is replaced with this
                // manager's own scan of the installed plugins.
                Volatile.Write(ref startup, checkpoint with { Discovery = discovery });
                await WatchInstalledAsync(token).ConfigureAwait(false);
                RefreshCatalog();

                lifecycleCallbacks.Enable();
                // Attaching loads no plugins, because the running host's generations stay in
                // place, so no activation results are reported.
                return ImmutableArray<PluginActivationResult>.Empty;
            }, CancellationToken.None);
            return activation;
        }
    }

    private PluginTransitionScope CaptureTransitionScope(IEnumerable<string> roots)
    {
        // Before discovery has produced a snapshot, the scope is built from no declarations,
        // leaving only the selected declarations and live generations.
        var declarations = Discovered?.Families.SelectMany(family => family.Candidates)
            ?? Enumerable.Empty<PluginDiscoveredCandidate>();
        return PluginTransitionScope.Create(
            roots,
            declarations,
            SelectedDeclarations(),
            generations.CaptureRevision().Generations);
    }

    internal PluginTransitionRevision CaptureTransitionRevision(string pluginId)
    {
        lock (planningGate)
        {
            // Discovered and catalog.Current are each read once and reused, so the declarations,
            // the selection and the saved catalog in the revision all come from the same snapshot.
            var snapshot = Discovered;
            var saved = catalog.Current;
            var declarations = snapshot?.Families.SelectMany(family => family.Candidates)
                ?? Enumerable.Empty<PluginDiscoveredCandidate>();
            return PluginTransitionRevision.Capture(
                [pluginId],
                declarations.ToArray(),
                SelectedDeclarations(snapshot, saved).ToArray(),
                saved,
                generations.CaptureRevision());
        }
    }

    private async Task CompleteRetirementCascadeAsync(
        PluginHostedGeneration runtime,
        ImmutableArray<string> affected)
    {
        try
        {
            await OwnDetachedOperationAsync(_ => TransitionAsync(
                    runtime.Candidate.PluginId,
                    async token =>
                    {
                        // If the departing generation finishes retirement, the action reports
                        // nothing and the transition goes on to reconcile the affected families.
                        // Otherwise it returns a Failed result, which makes
                        // ExecuteFamilyTransitionAsync return before reconciling any dependents.
                        if (await generations.WaitForRetirementAsync(runtime, token)
                            .ConfigureAwait(false))
                        {
                            return ImmutableArray<PluginActivationResult>.Empty;
                        }

                        return
                        [
                            new(
                                runtime.Candidate,
                                PluginActivationOutcome.Failed,
                                "The departing generation has not completed retirement; its dependents were not restarted.",
                                default,
                                default)
                        ];
                    },
                    _,
                    lifecycle: true,
                    reconcile: affected),
                operations.Stopping)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operations.Stopping.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            // This task runs detached, so nothing awaits its exceptions. Cancellation during
            // shutdown and disposal are ignored; any other failure is logged to the departing
            // generation's lifetime at Error level.
            runtime.Lifetime.Record(
                LogEventLevel.Error,
                "Retirement",
                nameof(PluginManager),
                "Reconcile",
                "Failed",
                error: exception);
        }
    }

    private async Task<ImmutableArray<PluginActivationResult>> ExecuteFamilyTransitionAsync(
        ImmutableArray<string> roots,
        bool callback,
        ImmutableArray<string> callingFamilies,
        bool lifecycle,
        ImmutableArray<string> reconcile,
        bool reconcileAutomatically,
        ManagerOperation operation,
        Func<CancellationToken, Task<ImmutableArray<PluginActivationResult>>> action,
        CancellationToken cancellationToken)
    {
        // For example, roots [a] with reconcile [b] give affected {a, b}, while reconciled starts
        // as {a}. The roots are handled by the action itself, so later reconciliation does not
        // activate them again.
        var affected = reconcile.IsDefault
            ? roots.ToHashSet(StringComparer.Ordinal)
            : roots.Concat(reconcile).ToHashSet(StringComparer.Ordinal);
        var reconciled = roots.ToHashSet(StringComparer.Ordinal);
        var results = new List<PluginActivationResult>();
        var applied = false;
        var changed = false;

        var plan = operation.Plan;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var scope = CaptureTransitionScope(affected);
            // If a calling family falls inside the scope, waiting for the reservation would mean
            // waiting on a reservation that family already holds. The call fails straight away as
            // reentrant.
            if (callingFamilies.Any(scope.Affected.Contains))
            {
                throw CascadeReentrant();
            }

            // Callback paths must not block, so they only try to acquire the reservation. A
            // contended reservation is reported as reentrant instead of waited on.
            using var lease = callback
                ? reservations.TryAcquireCore(scope.Reserved, scope.Roles)
                    ?? throw CascadeReentrant()
                : await reservations.AcquireCoreAsync(scope.Reserved, scope.Roles, cancellationToken)
                    .ConfigureAwait(false);
            // The lease is declared with using var inside the loop body, so continue disposes it
            // before the scope is captured again.
            if (!scope.EquivalentTo(CaptureTransitionScope(affected)))
            {
                continue;
            }

            affected.UnionWith(scope.Affected);
            operation.Scope = scope;
            SetRequestProgress(scope.Affected, true);
            try
            {
                // The applied flag keeps the action from running twice when a replan restarts the
                // loop. A later pass only recomputes the scope and reconciles.
                if (!applied)
                {
                    var before = generations.Capture()
                        .Where(owner => affected.Contains(owner.Candidate.PluginId))
                        .ToArray();
                    var healthy = before.Where(owner => owner.IsHealthy)
                        .ToHashSet();
                    var primary = await action(cancellationToken).ConfigureAwait(false);
                    results.AddRange(primary);
                    applied = true;
                    var after = generations.Capture()
                        .Where(owner => affected.Contains(owner.Candidate.PluginId))
                        .ToArray();
                    // Reconciliation is needed when any of these holds: the plan was mutated, an
                    // explicit reconcile set was given, the set of affected generations changed,
                    // or the healthy subset changed. If the action left the same healthy
                    // generations in place, dependents are not touched.
                    changed = plan.Mutated
                        || !reconcile.IsDefault
                        || !before.ToHashSet().SetEquals(after)
                        || !healthy.SetEquals(after.Where(owner => owner.IsHealthy));
                    // A failed primary result ends the transition before reconciliation, so
                    // dependents are not restarted against a failed root.
                    if (primary.Any(result => result.Outcome == PluginActivationOutcome.Failed))
                    {
                        return [.. results];
                    }
                }

                if (lifecycle && changed && reconcileAutomatically)
                {
                    await ReconcileDependentsAsync(affected, reconciled, results, cancellationToken)
                        .ConfigureAwait(false);
                }

                // Prerequisite results gathered on the plan are merged in, and Distinct drops
                // duplicates from the merged list.
                return [.. results.Concat(plan.PrerequisiteResults).Distinct()];
            }
            catch (PluginTransitionReplanException)
            {
                // A replan restarts the loop with a newly captured scope. The finally block below
                // still clears request progress and the operation scope first.
                continue;
            }
            finally
            {
                SetRequestProgress(scope.Affected, false);
                operation.Scope = null;
            }
        }
    }

    private async Task ReconcileDependentsAsync(
        HashSet<string> affected,
        HashSet<string> reconciled,
        List<PluginActivationResult> results,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, Func<CancellationToken, Task<ImmutableArray<PluginActivationResult>>>>? requests = null)
    {
        var expanded = CaptureTransitionScope(affected);
        // The affected set is widened with every family the expanded scope reaches, so the loop
        // below can reconcile dependents found only through this expansion.
        RequireTransitionCoverage(expanded);
        affected.UnionWith(expanded.Affected);
        var plan = CurrentActivationPlan;
        if (plan is not null)
        {
            plan.Requests = requests;
            // Families that the plan already completed count as reconciled, which keeps them from
            // being activated again within the same plan.
            reconciled.UnionWith(plan.Completed);
        }

        var selected = SelectedDeclarations().ToArray();
        var graph = PluginDependencyGraph.Create(
            selected.Select(candidate =>
            {
                // A family that has been reconciled and has a healthy generation enters the graph
                // using that generation's candidate and manifest, not its saved declaration.
                // SingleOrDefault throws if more than one healthy generation shares the plugin id.
                var owner = generations.Capture().SingleOrDefault(owner =>
                    owner.Candidate.PluginId == candidate.Key.PluginId && owner.IsHealthy);
                return !reconciled.Contains(candidate.Key.PluginId) || owner is null
                    ? candidate
                    : new PluginDiscoveredCandidate(
                        owner.Candidate,
                        owner.Manifest,
                        ImmutableArray<PluginDiscoveryProblem>.Empty);
            }),
            RoleProviders());
        var ids = new List<string>();
        // The order of work is fixed. Requested families that are not selected come first, then
        // selected ones in activation order, then families caught in cycles sorted by ordinal id.
        // An id listed more than once is skipped on its later appearances because it is already
        // reconciled.
        ids.AddRange((requests?.Keys ?? [])
            .Where(id => !selected.Any(candidate => candidate.Key.PluginId == id)));
        ids.AddRange(graph.ActivationOrder.Select(candidate => candidate.PluginId));
        ids.AddRange(selected.Where(candidate => graph.Cycles.ContainsKey(candidate.Key.PluginId))
            .OrderBy(candidate => candidate.Key.PluginId, StringComparer.Ordinal)
            .Select(candidate => candidate.Key.PluginId));

        foreach (var id in ids)
        {
            if (!affected.Contains(id) || reconciled.Contains(id) || plan?.Completed.Contains(id) == true)
            {
                continue;
            }

            if (requests?.TryGetValue(id, out var request) == true)
            {
                results.AddRange(await request(cancellationToken).ConfigureAwait(false));
                reconciled.Add(id);
                plan?.Completed.Add(id);
                // The check covers every result collected so far, not only this request's own. Any
                // failure stops reconciliation of the remaining families.
                if (results.Any(result => result.Outcome == PluginActivationOutcome.Failed))
                {
                    return;
                }

                continue;
            }
            var candidate = selected.Single(item => item.Key.PluginId == id).Key;
            // Self-disabled families are marked reconciled without being activated, so this pass
            // does not bring back a family that disabled itself.
            if (runState.Read().SelfDisabled.ContainsKey(id))
            {
                reconciled.Add(id);
            }
            else if (HasCurrentBindings(candidate, graph))
            {
                reconciled.Add(id);
            }
            else
            {
                results.AddRange(await ActivateSavedEnabledAsync(id, cancellationToken, retry: false).ConfigureAwait(false));
                reconciled.Add(id);
            }
        }
    }
}
