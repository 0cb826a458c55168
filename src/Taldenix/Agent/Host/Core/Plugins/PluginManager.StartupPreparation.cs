/*
 * Prepares and maintains the plugin manager's view of what is installed and selected. The
 * constructor wires shared services, and it subscribes to catalog and role changes only after
 * every step that can fail has succeeded. PrepareStartupAsync runs at most once: it captures
 * discovery, runs best-effort housekeeping, then publishes the startup layout and caches the
 * snapshot. Later activations call InspectCandidateAsync and ValidateTransitionGraph, which build
 * dependency graphs from SelectedDeclarations overlaid with healthy running generations.
 * WatchInstalledAsync rebuilds the file watcher when the package roots change, and
 * RootSettingChangedAsync triggers it; each rescan is admitted as a managed operation.
 */
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Plugins;

using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Serilog;

public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    /// <summary>
    /// Guards installWatcher, watchedRoots and rootSettings, and the disposed checks made alongside
    /// them in WatchInstalledAsync.
    /// </summary>
    private readonly object activationGate = new();
    /// <summary>
    /// Continuations run asynchronously, so whoever completes this source does not run awaiting
    /// code inline on its own thread.
    /// </summary>
    private readonly TaskCompletionSource shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object viewGate = new();
    private readonly HashSet<string> runningRequests = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim upgradeReads = new(1, 1);
    private ImmutableDictionary<string, CoreRoleSwitch> lastSwitches = ImmutableDictionary<string, CoreRoleSwitch>.Empty;
    private PluginPublication published = PluginPublication.Empty;
    /// <summary>
    /// Admits one PrepareStartupAsync caller at a time past the fast path.
    /// </summary>
    private readonly SemaphoreSlim preparation = new(1, 1);
    private readonly SemaphoreSlim scans = new(1, 1);
    /// <summary>
    /// Held while the discovery snapshot is replaced during startup.
    /// </summary>
    private readonly object planningGate = new();
    private readonly HashSet<Task> ownedOperations = new();
    private readonly SemaphoreSlim profileApplications = new(1, 1);
    /// <summary>
    /// The roots the current watcher was built for, in the order WatchInstalledAsync builds them; a
    /// changed list means the watcher must be recreated.
    /// </summary>
    private ImmutableArray<string> watchedRoots = ImmutableArray<string>.Empty;

    public PluginManager(
        PluginCatalog catalog,
        PluginManagerRunState runState,
        PluginGenerationRegistry generations,
        PluginRuntimeOperations operations,
        PluginGenerationExecutor executor,
        PluginLifecycleCallbacks callbacks,
        PluginTransitionReservations reservations,
        PluginDiscovery discovery,
        PluginStartupLayoutPlanner layouts,
        PluginPublicationState publication,
        PluginJournal journal,
        PluginStartupOptions options,
        IPluginPackageRuntime packages,
        PluginHostOptions hostOptions,
        PythonEnvironments python,
        CoreServiceContracts contracts,
        CoreCandidateEnablement coreEnablement,
        CoreRoleSelection coreRoles,
        PluginStartupPreparation startupPreparation,
        ICoreUpgradeStatus upgrades,
        CoreMemoryStoreVersions memoryVersions,
        ICoreSessions sessions,
        PluginDataRemoval? dataRemoval = null)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        this.dataRemoval = dataRemoval;
        this.memoryVersions = memoryVersions;
        this.coreRoles = coreRoles;
        this.coreEnablement = coreEnablement;
        this.contracts = contracts;
        this.generations = generations;
        this.operations = operations;
        this.executor = executor;
        this.reservations = reservations;
        this.discovery = discovery;
        this.layouts = layouts;
        this.publication = publication;
        this.journal = journal;
        this.options = options;
        this.runState = runState;
        this.packages = packages;
        this.hostOptions = hostOptions;
        this.python = python;
        this.catalog = catalog;
        catalogPublisher = this.runState.AcquireCatalogPublisher();
        this.startupPreparation = startupPreparation;
        profiles = new PluginProfiles(this.catalog.Settings);
        publicationObservation = new ChangeObservation(PublicationChangedAsync, publication, generations);
        this.upgrades = upgrades;
        upgradeObservation = new ChangeObservation(UpgradesChangedAsync, upgrades);
        // If attaching the lifecycle callbacks throws, the catalog publisher and profiles already
        // created are disposed before rethrowing, so a failed constructor holds neither.
        try
        {
            lifecycleCallbacks = callbacks.Attach(SelfDisableAsync, ScheduleCrash);
        }
        catch
        {
            catalogPublisher.Dispose();
            profiles.Dispose();
            throw;
        }
        // Event handlers are attached only after the fallible step, so a constructor that throws
        // leaves no handler on the catalog or the role selection.
        this.catalog.Changed += CatalogSourceChanged;
        this.coreRoles.Changed += CatalogSourceChanged;
        clearReports = new ClearParticipantReports(sessions, runState);
    }

    /// <summary>
    /// Null until PrepareStartupAsync finishes; afterwards every caller gets the same cached
    /// snapshot.
    /// </summary>
    public PluginStartupSnapshot? Startup => Volatile.Read(ref startup);

    public async Task<PluginStartupSnapshot> PrepareStartupAsync(CancellationToken cancellationToken = default)
    {
        await publicationObservation.EnsureAsync().ConfigureAwait(false);
        await upgradeObservation.EnsureAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Fast path without the semaphore; the disposal and snapshot checks are repeated after
        // waiting, because another caller may finish startup or the manager may be disposed
        // meanwhile.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed), this);
        if (Startup is { } running) return running;
        await preparation.WaitAsync(cancellationToken).ConfigureAwait(false);
        PluginPublicationState.Mutation? mutation = null;
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Startup is { } current) return current;
            // A run state that is already activated means startup happened elsewhere, so repeating
            // it here is refused.
            if (runState.Activated is not null)
                throw new InvalidOperationException("Attach the replacement manager to the running host instead of repeating startup.");
            var prepared = await startupPreparation.PrepareAsync(operations.Stopping, cancellationToken).ConfigureAwait(false);
            var snapshot = prepared.Snapshot;
            var reservations = prepared.Reservations;
            lock (planningGate)
                Volatile.Write(ref discovered, snapshot.Discovery);
            // Each housekeeping step is best effort: any failure is logged and startup goes on,
            // except cancellation caused by this call's own token, which propagates.
            foreach (var (what, step) in new (string what, Func<Task> step)[]
            {
                ("forget the saved candidates whose folders are gone", () => ForgetMissingAsync(snapshot.Discovery, cancellationToken)),
                ("bring the shipped feature profiles up to date", () => SyncShippedProfilesAsync(snapshot.Discovery, true, cancellationToken)),
            })
                try
                {
                    await step().ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    Log.ForContext<PluginManager>().Error(error, "Startup could not {Step}; it continues without that step", what);
                }
            // The mutation stays open while layouts are withdrawn and published and is disposed in
            // the finally block.
            mutation = publication.BeginMutation();
            var removals = mutation.Current.StartupLayout.Candidates;
            // Layouts whose candidate is no longer reserved are withdrawn; for example, published
            // A and B with reservations B and C withdraws A, then publishes B and C.
            foreach (var removal in removals)
                if (!reservations.Any(next => next.Candidate == removal.Candidate))
                    publication.WithdrawStartupLayout(removal.Candidate);
            foreach (var candidate in reservations)
                publication.PublishStartupLayout(candidate.Candidate, candidate.Layout);
            // The snapshot becomes visible only after the layouts are published, so a fast-path
            // caller never sees startup as done before its layout exists.
            Volatile.Write(ref startup, snapshot);
            return snapshot;
        }
        finally
        {
            // Runs on every exit, including an early return of an existing snapshot and a thrown
            // exception, so the semaphore is released and the catalog refreshed each time.
            preparation.Release();
            mutation?.Dispose();
            RefreshCatalog();
        }
    }

    private ImmutableDictionary<string, string> RoleProviders() =>
        PluginDependencyGraph.RoleProviders(publication.Current, SelectedDeclarations().Select(found => found.Manifest));

    /// <summary>
    /// Uses only the saved enabled flag; unlike SelectedDeclarations it ignores self-disabled
    /// plugins and in-flight plans.
    /// </summary>
    private IEnumerable<PluginManifest> EnabledManifests(PluginDiscoverySnapshot installed)
    {
        var enabled = new HashSet<Taldenix.Agent.Plugin.CandidateKey>(
            catalog.Current.Families
                .SelectMany(family => family.Candidates)
                .Where(candidate => candidate.Enabled)
                .Select(candidate => candidate.Candidate));
        return installed.Families
            .SelectMany(family => family.Candidates)
            .Where(candidate => enabled.Contains(candidate.Key))
            .Select(candidate => candidate.Manifest);
    }

    /// <summary>
    /// Checks transition coverage, optionally activates prerequisites, resolves dependencies
    /// against healthy running generations, then has the factory inspect the candidate.
    /// </summary>
    private async Task<PluginPreparedCandidate> InspectCandidateAsync(PluginGenerationFactory factory, Taldenix.Agent.Plugin.CandidateKey candidate, CancellationToken cancellationToken, bool preparePrerequisites = true)
    {
        var declaration = RequireDeclaration(candidate);
        var roles = RoleProviders();
        var parentIds = ImmutableArray<string>.Empty;
        var pluginFamilies = new List<string>();
        // Dependencies are bound through the role providers; any that bind to no plugin come back
        // null and are dropped.
        pluginFamilies.AddRange(declaration.Manifest.Dependencies.Select(parent => parent.BoundId(roles)).OfType<string>());
        pluginFamilies.Add(candidate.PluginId);
        // The scope must cover the candidate, its bound dependencies and its roles, or
        // RequireTransitionCoverage rejects the inspection.
        RequireTransitionCoverage(new PluginTransitionScope(parentIds, [.. pluginFamilies])
        {
            Roles = [.. declaration.Manifest.Roles.Select(role => role.Id)],
        });
        // Activating dependencies first lets the healthy capture below include them as parents.
        if (preparePrerequisites)
            await ActivateDependencyAsync(declaration, cancellationToken).ConfigureAwait(false);
        var healthy = generations.Capture().Where(generation => generation.IsHealthy).ToArray();
        var declarations = SelectedDeclarations().ToDictionary(found => found.Key.PluginId, StringComparer.Ordinal);
        // Running healthy generations replace selected declarations with the manifest they
        // actually run, and the candidate's own declaration is written last so it wins.
        foreach (var generation in healthy)
            declarations[generation.Candidate.PluginId] = new PluginDiscoveredCandidate(
                generation.Candidate,
                generation.Manifest,
                ImmutableArray<PluginDiscoveryProblem>.Empty);
        declarations[candidate.PluginId] = declaration;
        var graph = PluginDependencyGraph.Create(declarations.Values, roles);
        // Both this dictionary and the Single below expect at most one healthy generation per
        // plugin id; a duplicate throws.
        var resolution = graph.Resolve(candidate, healthy.ToDictionary(parent => parent.Candidate.PluginId, parent => parent.Candidate, StringComparer.Ordinal));
        if (!resolution.CanActivate) throw new PluginDependencyBlockedException(resolution.Problems);
        var parents = ImmutableArray.CreateRange(resolution.Parents.Select(key => healthy.Single(parent => parent.Candidate == key)));
        var prepared = await factory.InspectCandidateAsync(candidate, parents, cancellationToken).ConfigureAwait(false);
        // Rejects an inspected manifest whose declarations differ from what discovery reported.
        PluginGenerationFactory.RequireSameDeclarations(declaration, prepared.Inspection.Manifest);
        return prepared;
    }

    /// <summary>
    /// Throws a preflight problem when there is no discovery snapshot or the key is absent;
    /// SingleOrDefault also throws if the key appears twice.
    /// </summary>
    private PluginDiscoveredCandidate RequireDeclaration(Taldenix.Agent.Plugin.CandidateKey candidate) =>
        Discovered?.Families.SelectMany(family => family.Candidates).SingleOrDefault(found => found.Key == candidate) ??
        throw new PluginPreflightException(
        [new PluginDiscoveryProblem(
            candidate.SourceLocation,
            "candidate-unavailable",
            "The candidate is no longer discoverable.")]);

    private Dictionary<string, PluginDiscoveredCandidate>.ValueCollection SelectedDeclarations()
    {
        return SelectedDeclarations(Discovered, catalog.Current);
    }

    private Dictionary<string, PluginDiscoveredCandidate>.ValueCollection SelectedDeclarations(
        PluginDiscoverySnapshot inventory,
        SavedPluginCatalog intent)
    {
        // Plugins the run state marks self-disabled are excluded even when the saved catalog
        // enables them.
        var disabled = new HashSet<string>(runState.Read().SelfDisabled.Keys, StringComparer.Ordinal);
        var selected = new HashSet<Taldenix.Agent.Plugin.CandidateKey>(
            intent.Families
                .SelectMany(family => family.Candidates)
                .Where(candidate => candidate.Enabled && !disabled.Contains(candidate.Candidate.PluginId))
                .Select(candidate => candidate.Candidate));
        // Keyed by plugin id, so two selected candidates of one plugin make ToDictionary throw.
        var candidates = (inventory?.Families ?? [])
            .SelectMany(family => family.Candidates)
            .Where(candidate => selected.Contains(candidate.Key))
            .ToDictionary(candidate => candidate.Key.PluginId, StringComparer.Ordinal);
        // Only the innermost active operation that carries planned declarations applies: a null
        // entry removes that plugin and any other entry replaces it.
        for (var active = CurrentOperation; active is not null; active = active.Parent)
        {
            if (!active.IsActiveFor(this)) continue;
            if (active.PlannedDeclarations is not { } declarations) continue;
            foreach (var (id, candidate) in declarations)
            {
                if (candidate is null) candidates.Remove(id);
                else candidates[id] = candidate;
            }
            break;
        }
        // The activation plan's candidates override everything; for example, a catalog selecting A
        // v1, a plan removing A and Considering adding B yields only B.
        if (CurrentActivationPlan is { } plan)
            foreach (var (id, candidate) in plan.Considering)
                candidates[id] = candidate;
        return candidates.Values;
    }

    /// <summary>
    /// Finds the innermost active operation scope and rejects any dependency cycle that would touch
    /// an affected plugin; with no scope there is nothing to check.
    /// </summary>
    private void ValidateTransitionGraph(PluginDiscoveredCandidate? replacement = null)
    {
        PluginTransitionScope? scope = null;
        for (var active = CurrentOperation; active is not null; active = active.Parent)
        {
            if (!active.IsActiveFor(this)) continue;
            if (active.Scope is { } found)
            {
                scope = found;
                break;
            }
        }
        if (scope is null) return;
        var proposed = SelectedDeclarations().ToDictionary(found => found.Key.PluginId, StringComparer.Ordinal);
        // Healthy generations outside the scope are pinned to their running manifests, while
        // affected plugins keep their planned declarations.
        foreach (var owner in generations.Capture().Where(owner => owner.IsHealthy && !scope.Affected.Contains(owner.Candidate.PluginId)))
            proposed[owner.Candidate.PluginId] = new PluginDiscoveredCandidate(
                owner.Candidate,
                owner.Manifest,
                ImmutableArray<PluginDiscoveryProblem>.Empty);
        if (replacement is not null) proposed[replacement.Key.PluginId] = replacement;
        var roles = RoleProviders();
        var graph = PluginDependencyGraph.Create(proposed.Values, roles);
        // Cycles among unaffected plugins are not reported here; each reported cycle lists its
        // member ids.
        var problems = ImmutableArray.CreateRange(
            graph.Cycles
                .Where(pair => scope.Affected.Contains(pair.Key))
                .Select(pair => new PluginDiscoveryProblem(
                    proposed[pair.Key].Key.SourceLocation,
                    "dependency-cycle",
                    "Dependency cycle: " + string.Join(", ", pair.Value) + ".")));
        if (!problems.IsEmpty)
            throw new PluginDependencyBlockedException(problems);
    }

    internal PluginDiscoverySnapshot? Discovered => Volatile.Read(ref discovered);

    /// <summary>
    /// Watches the user plugin and extension roots and both bundled roots, and subscribes once to
    /// root setting changes.
    /// </summary>
    private async Task WatchInstalledAsync(CancellationToken cancellationToken)
    {
        var roots = await hostOptions.ReadUserRootsAsync(cancellationToken).ConfigureAwait(false);
        var requested = ImmutableArray.Create(
            roots.Plugins,
            hostOptions.BundledRoot,
            roots.Extensions,
            hostOptions.ExtensionBundledRoot);
        FileChangeWatcher? replaced = null;
        bool subscribe;
        lock (activationGate)
        {
            if (disposed) return;
            // The watcher is rebuilt only when the ordinal root list changes; the old one is
            // disposed outside the lock because disposal is awaited.
            if (installWatcher is null || !watchedRoots.SequenceEqual(requested, StringComparer.Ordinal))
            {
                replaced = installWatcher;
                installWatcher = new FileChangeWatcher(requested, RescanAsync);
                watchedRoots = requested;
            }
            subscribe = rootSettings is null;
        }
        if (replaced is not null) await replaced.DisposeAsync().ConfigureAwait(false);
        if (!subscribe) return;
        // Subscribing happens outside the lock, so the result is checked again: if the manager was
        // disposed or another call stored a subscription meanwhile, this one is disposed instead.
        var subscription = await catalog.Settings.SubscribeAsync(RootSettingChangedAsync, cancellationToken).ConfigureAwait(false);
        bool published;
        lock (activationGate)
        {
            published = !disposed && rootSettings is null;
            if (published) rootSettings = subscription;
        }
        if (!published) await subscription.DisposeAsync().ConfigureAwait(false);
    }

    private ValueTask RootSettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only the global plugin and extension root settings matter; project-scoped changes and
        // other keys are ignored.
        if (change.Context.ProjectId is not null ||
            change.Key is not ("plugins.root" or "extensions.root"))
            return ValueTask.CompletedTask;
        try
        {
            // Runs detached without the caller's token so the setting callback returns at once; an
            // ObjectDisposedException while starting it is ignored.
            _ = OwnDetachedOperationAsync(async token =>
                {
                    try
                    {
                        await WatchInstalledAsync(token).ConfigureAwait(false);
                        await RescanAsync(token).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        Log.Warning(error, "The package roots were not watched and scanned again after {SettingKey} changed", change.Key);
                    }
                    return true;
                },
                CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Scans go through operation admission with an empty plugin list and report no activation
    /// results.
    /// </summary>
    internal Task RescanAsync(CancellationToken cancellationToken = default) => AdmitOperationAsync(
        ImmutableArray<string>.Empty,
        async token =>
        {
            await ScanInstalledAsync(token).ConfigureAwait(false);
            return ImmutableArray<PluginActivationResult>.Empty;
        },
        cancellationToken,
        resurrect: true);
}
