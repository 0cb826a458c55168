/*
 * Runs core startup in a fixed order. PrepareStartupAsync reads stored state once and fixes the
 * requested role candidates and the progress counter. ActivateStartupAsync then awaits that
 * preparation, boots the core roles with those candidates and hands activation to the management
 * role's service. Each step is started once under one lock, and later callers wait on the same
 * underlying task; activation is also bound to the first factory passed in. DisposeAsync marks the
 * lifecycle closing so that no step can start afterwards, then waits for runtime teardown and
 * ignores failures of any step already running.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Closes composition, prepares stored contracts, then activates and publishes.</summary>
public sealed partial class CorePluginManagementLifecycle
    : IPluginManagementLifecycle, IAsyncDisposable
{
    private readonly CoreBootstrapSupervisor bootstrap;
    private readonly CoreUpgradeLedger ledger;
    private readonly PluginJournal journal;
    private readonly PluginRuntimeOperations runtime;
    private readonly CoreServiceHandle<IPluginManagement> manager;
    private readonly CoreRolePreferences preferences;
    private readonly CoreCandidateEnablement enablement;
    private readonly CoreRoleReleaseReconciler release;
    private ImmutableArray<CoreRoleCandidate> requested;
    private readonly CoreStartupContext context;
    private readonly PluginStartupPreparation startupPreparation;
    private readonly CoreMemoryStoreVersions memoryVersions;
    private PluginStartupCounter progress;
    private readonly object gate = new();
    private bool closing;
    private Task? preparation;
    private Task<ImmutableArray<PluginActivationResult>>? activation;
    private PluginGenerationFactory? factory;

    /// <summary>Wires lifecycle composition without adding infrastructure facades.</summary>
    public CorePluginManagementLifecycle(
        CoreBootstrapSupervisor bootstrap,
        CoreUpgradeLedger ledger,
        PluginJournal journal,
        PluginRuntimeOperations runtime,
        CoreServiceRouter router,
        CoreRolePreferences preferences,
        CoreCandidateEnablement enablement,
        CoreRoleReleaseReconciler release,
        CoreStartupContext context,
        PluginStartupPreparation startupPreparation,
        CoreMemoryStoreVersions memoryVersions)
    {
        // The management role's policy must be Required; otherwise construction fails with
        // ArgumentException.
        if (!preferences.Policies.Get("core.plugin-management").Required)
            throw new ArgumentException("Application startup requires the management role.", nameof(preferences));
        this.bootstrap=bootstrap;
        this.ledger=ledger;
        this.journal=journal;
        this.runtime=runtime;
        this.manager=router.Get<IPluginManagement>("core.plugin-management");
        this.preferences=preferences;
        this.enablement=enablement;
        this.release=release;
        this.context=context;
        this.startupPreparation=startupPreparation;
        this.memoryVersions=memoryVersions;
    }

    /// <summary>Throws in the direction that would wait on lifecycle teardown.</summary>
    public void ThrowIfShutdownReentrant() => runtime.ThrowIfShutdownReentrant();

    /// <summary>
    /// True when a choice returned by reconciliation is no longer among the current preferences.
    /// Only those choices are logged as following the bundled provider again.
    /// </summary>
    private bool ShowsReleasedPreference(CoreRolePreference choice)
        => !preferences.Current.Preferences.Contains(choice);

    /// <summary>Prepares persisted provider contracts once core roles are composed.</summary>
    public Task PrepareStartupAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            runtime.Stopping.ThrowIfCancellationRequested();
            // Starts preparation on the first call only. It runs on runtime.Stopping rather than
            // the caller's token, so a caller that cancels only stops waiting and does not stop
            // the shared work.
            preparation ??= PrepareCoreAsync();
            return preparation.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Reads the ledger, the load journal and the role choices once, releases choices an earlier host
    /// release pinned, and fixes the requested core mapping (disabled candidates skipped) and the
    /// startup count.
    /// </summary>
    private async Task PrepareCoreAsync()
    {
        CancellationToken stopping = runtime.Stopping;
        await ledger.InitializeAsync(stopping).ConfigureAwait(false);
        PreparedPluginStartup startup = await startupPreparation.PrepareAsync(stopping).ConfigureAwait(false);
        foreach (CoreRolePreference choice in (await release.ReconcileAsync(stopping).ConfigureAwait(false)).Where(ShowsReleasedPreference))
            Serilog.Log.Information("Core role {RoleId} follows the bundled provider again after a host release", choice.RoleId);
        // Must be assigned before the counter, which is built from these candidates.
        // ActivateCoreAsync reads both fields only after preparation has finished.
        requested = await enablement.SkipDisabledAsync(preferences.Resolve(), ledger.Current.Roles, stopping).ConfigureAwait(false);
        progress = new PluginStartupCounter(requested.Select(binding => binding.Candidate), startup.Snapshot);
    }

    /// <summary>Composes retained candidates and publishes the ready boundary.</summary>
    public Task<ImmutableArray<PluginActivationResult>> ActivateStartupAsync(
        PluginGenerationFactory factory, Action<PluginStartupLoading>? loading = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            CancellationToken stopping = runtime.Stopping;
            stopping.ThrowIfCancellationRequested();
            if (activation is not null)
            {
                // Compared by reference: passing the same instance returns the running task, and
                // any new loading callback is ignored. Passing any other instance throws, even if
                // it would behave identically.
                if (!ReferenceEquals(this.factory, factory))
                    throw new InvalidOperationException("Core startup already belongs to another renderer runtime.");
                return activation;
            }
            this.factory = factory;
            activation = ActivateCoreAsync(factory, loading);
            return activation;
        }
    }

    private async Task<ImmutableArray<PluginActivationResult>> ActivateCoreAsync(
        PluginGenerationFactory factory, Action<PluginStartupLoading>? loading)
    {
        // Guarantees that requested and progress are set. Passing no token means the wait ends
        // only with preparation, and it throws ObjectDisposedException if closing was set in the
        // meantime.
        await PrepareStartupAsync().ConfigureAwait(false);
        // Stays null when there is no loading callback; otherwise every report goes through the
        // progress counter first.
        Action<PluginStartupLoading>? report = loading is null ? null : started => progress.Report(started, loading);
        // Optional roles are the requested roles whose policy is not Required. For example, with
        // the management role (Required) and one non-required role requested, only the second is
        // marked optional.
        CoreBootstrapResult core = await bootstrap.StartAsync(factory, requested,
            context with {OptionalRoles=[..requested
                .Where(binding => !preferences.Policies.Get(binding.RoleId).Required)
                .Select(binding=>binding.RoleId)]}, report).ConfigureAwait(false);
        // If the core is not ready, the management role is never invoked.
        if (!core.Ready) throw StartupFailure(core.Failures);
        // Forwards the same factory and report to the management role's service, bounded by
        // runtime.Stopping.
        return await manager.InvokeAsync(async (service,_) => await ((IPluginManagementLifecycle)service)
            .ActivateStartupAsync(factory, report).ConfigureAwait(false), runtime.Stopping).ConfigureAwait(false);
    }

    /// <summary>
    /// A "session-store-in-use" failure wins and yields SessionStoreInUseException with its
    /// message. Otherwise all failures are joined, so codes A and B with messages x and y give
    /// "...providers: A: x; B: y".
    /// </summary>
    internal static Exception StartupFailure(ImmutableArray<CoreUpgradeDiagnostic> failures)
        => failures.FirstOrDefault(failure=>failure.Code=="session-store-in-use") is {} storeLock
            ? new SessionStoreInUseException(storeLock.Message)
            : new InvalidOperationException(
                "Core startup could not recover its required providers: "+string.Join("; ",
                    failures.Select(failure=>failure.Code+": "+failure.Message)));

    /// <summary>Completes startup through the management role.</summary>
    public Task CompleteStartupAsync(CancellationToken cancellationToken = default)
        => manager.InvokeAsync(async (manager, token) => await ((IPluginManagementLifecycle)manager).CompleteStartupAsync(token)
            .ConfigureAwait(false), cancellationToken).AsTask();

    /// <summary>Makes an idle host's approved contract version effective before install.</summary>
    public Task PrepareHostInstallAsync(Guid hostUpgradeId, CancellationToken cancellationToken = default)
        => memoryVersions.PrepareHostInstallAsync(hostUpgradeId, cancellationToken);

    /// <summary>Closes lifecycle, then awaits runtime drain and pending startup.</summary>
    public async ValueTask DisposeAsync()
    {
        // Checked before anything is closed, so a reentrant call leaves the state untouched.
        ThrowIfShutdownReentrant();
        Task? preparation, activation;
        // Setting closing and taking the snapshot under the same lock means any step started
        // before this point is awaited, and any later call is refused.
        lock (gate) (closing, preparation, activation) = (true, this.preparation, this.activation);
        // All three run together. Only the runtime's own failure can surface here, because the
        // startup tasks are wrapped.
        await Task.WhenAll(runtime.DisposeAsync().AsTask(), Tolerate(preparation),
            Tolerate(activation)).ConfigureAwait(false);
    }

    // Forced disposal may cancel core startup. Runtime drain remains authoritative.
    internal static async Task Tolerate(Task? task)
    {
        if (task is null) return;
        // Swallows every exception, cancellation included.
        try { await task.ConfigureAwait(false); } catch { }
    }
}
