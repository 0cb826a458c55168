using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Reconciles started child processes against their scope's current execution policy.
/// Every running process whose scope is among the given scopes and whose admitted policy is no
/// longer covered by the current one is stopped through the command provider's process catalog.
/// Used by <see cref="HostScopeProcessMonitor"/> passes.</summary>
internal static class HostScopeProcessEnforcement {
    internal static async Task ReconcileAsync(
        ICommandSandboxProvider provider,
        IReadOnlySet<HostScopeTarget> scopes,
        Func<ProcessCatalogItem, CancellationToken, Task<ExecutionPolicy?>> readPolicy,
        CancellationToken cancellationToken = default, string? hostInstallDrivers = null) {
        // Takes one snapshot per pass; processes started after it are left to the pass their
        // catalog change requests.
        ProcessCatalogSnapshot snapshot = await provider.Processes.GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (ProcessCatalogItem item in snapshot.Processes) {
            // Already-exited processes, processes without a scope, and scopes outside the
            // requested set are left alone, so a pass only ever stops processes it was asked
            // about.
            if (item.Exit is not null ||
                item.Process.State == ProcessState.Exited ||
                ScopeForProcess(item) is not { } scope ||
                !scopes.Contains(scope))
                continue;
            try {
                ExecutionPolicy? current = await readPolicy(item, cancellationToken).ConfigureAwait(false);
                // A null current policy means the scope no longer admits anything, so the process
                // is stopped. Worker scopes keep running as long as any policy is still readable;
                // other scopes also need the current policy, with the owning plugin's access and
                // its own managed store as at launch, to cover the one admitted at start.
                if (current is not null &&
                    (scope.Kind == HostScopeKind.Worker ||
                     ExecutionPolicyDerivation.Covers(current, scope.Kind, item.Process.Owner.PluginId, item.Policy,
                         provider.BuildStepsRunAtFullAccess, hostInstallDrivers)))
                    continue;
                var result = await provider.Processes.StopAsync(item.Process.Id, cancellationToken)
                    .ConfigureAwait(false);
                // An unconfirmed stop is only logged; the process stays in the catalog and a later
                // pass sees it again.
                if (result.Status == BackgroundStopStatus.Unknown)
                    Log.Warning(
                        "Process {ProcessId} policy stop was not confirmed; the provider retains ownership",
                        item.Process.Id);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (Exception exception) {
                Log.Warning("Process {ProcessId} policy reconciliation failed ({ErrorDetails})",
                    item.Process.Id, LiveDiagnostics.ExceptionText(exception));
            }
        }
    }

    internal static HostScopeTarget? ScopeForProcess(ProcessCatalogItem item) => item.Scope;
}

/// <summary>Keeps process policies aligned with the settings that created them.
/// Requests coalesce into one running pass at a time; each pass re-reads the current extra roots,
/// writable paths and native-drivers location before reconciling, and <see cref="Revision"/>
/// advances with every request so callers can compare it around an operation.
/// Close first permanently ends the request path and only then disposes its source subscriptions.</summary>
internal sealed class HostScopeProcessMonitor(HostScopeAuthority authority,
                                               ICommandSandboxProvider provider,
                                               AgentReadScope reads,
                                               Settings.CoreSettings settings) {
    private readonly object gate = new();
    /// <summary>
    /// Flows with the reconciliation task, so waits issued from inside a pass or its callbacks can
    /// be detected and refused instead of waiting on themselves.
    /// </summary>
    private readonly AsyncLocal<bool> executing = new();
    private readonly ChangeFeed<long> changes = new(
        "HostScope.Enforcement", "host", Log.Logger);
    private readonly TaskCompletionSource closure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IChangeSubscription? catalog;
    private IChangeSubscription? preferences;
    // Set under gate. Closure drains this before source disposal.
    private Task? initialization;
    private Task? worker;
    private bool dirty;
    // Folded into the pass that starts after them, not the one already running.
    private bool notifyChanges;
    private bool closed;
    // Advanced by every request. Accessed under gate.
    private long revision;
    private string? hostInstallDrivers;

    internal long Revision { get { lock (gate) return revision; } }

    internal ValueTask<IChangeSubscription> SubscribeAsync(Func<long, CancellationToken, ValueTask> callback)
        => changes.SubscribeAsync(callback);

    internal bool Uses(ICommandSandboxProvider candidateProvider, Settings.CoreSettings candidateSettings) =>
        ReferenceEquals(provider, candidateProvider) && ReferenceEquals(settings, candidateSettings);

    internal Task<IReadOnlyList<string>> ReadExtrasAsync(CancellationToken cancellationToken) =>
        reads.ReadExtrasAsync(cancellationToken);

    internal Task<IReadOnlyList<string>> ReadWritableExtrasAsync(CancellationToken cancellationToken) =>
        reads.WritableExtrasAsync(cancellationToken);

    internal Task<IReadOnlyList<string>> ReadWritableInAnyModeAsync(CancellationToken cancellationToken) =>
        reads.WritableInAnyModeAsync(cancellationToken);

    internal Task<string> ReadDataStoreAsync(CancellationToken cancellationToken) =>
        reads.DataStoreAsync(cancellationToken);

    // The value the last read settled (null = the default path).
    internal string? HostInstallDrivers => Volatile.Read(ref hostInstallDrivers);

    // The one reader of the native-drivers setting. Settles and returns null when the
    // location cannot be read.
    internal async Task<string?> ReadHostInstallDriversAsync(CancellationToken cancellationToken) {
        string? location;
        try {
            location = await settings.ReadNativeDriversLocationAsync(cancellationToken).ConfigureAwait(false);
        } catch (InvalidOperationException) {
            // Native-drivers location could not be read right now — run with the default (null).
            location = null;
        }
        Volatile.Write(ref hostInstallDrivers, location);
        return location;
    }

    /// <summary>
    /// Idempotent: repeated calls share the one initialization task, so subscriptions are made
    /// once.
    /// </summary>
    internal Task StartAsync() {
        lock (gate)
            return initialization ??= InitializeAsync();
    }

    private async Task InitializeAsync() {
        // Only catalog changes for processes in a tracked scope request a pass; changes to
        // untracked or already-removed processes are ignored.
        catalog = await provider.Processes.SubscribeAsync((change, _) => {
            ProcessCatalogItem? item = change.Snapshot.Processes.FirstOrDefault(
                candidate => candidate.Process.Id == change.ProcessId);
            if (item is not null && HostScopeProcessEnforcement.ScopeForProcess(item) is { } scope &&
                authority.Tracks(scope)) RequestReconciliation(notifyChanges: true);
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);
        preferences = await settings.SubscribeAsync((change, _) => {
            if (change.Key is "sandbox.readable-paths" or "sandbox.writable-paths"
                              or "default-temp-location" or "native-drivers-location")
                RequestReconciliation(notifyChanges: true);
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);
        // Initial pass with no change notification, covering processes that existed before the
        // subscriptions.
        RequestReconciliation();
    }

    internal void RequestReconciliation(bool notifyChanges = false) {
        lock (gate) {
            if (closed) return;
            // OR-ed so a plain request never clears a pending notification from an earlier one.
            this.notifyChanges |= notifyChanges;
            StartPassUnderLock();
        }
    }

    private void StartPassUnderLock() {
        dirty = true;
        ++revision;
        // A running worker loops while dirty is set, so it picks this request up; only a finished
        // or absent worker gets replaced.
        if (worker is { IsCompleted: false }) return;
        // Started without the caller's execution context so session-specific ambient state and the
        // executing flag do not leak into the shared worker.
        worker = SessionExecutionContext.StartWithoutFlow(() => Task.Run(ReconcileAsync));
    }

    private async Task ReconcileAsync() {
        executing.Value = true;
        try {
            while (true) {
                bool notify;
                lock (gate) {
                    // The queue is checked and the slot freed under one acquisition, so a request
                    // racing retirement either joins the drain (dirty seen) or finds the slot
                    // free for its own next pass — never a lost start.
                    if (!dirty) {
                        worker = null;
                        return;
                    }
                    dirty = false;
                    notify = notifyChanges;
                    notifyChanges = false;
                }
                try {
                    // CancellationToken.None: once a pass starts it always runs to completion,
                    // including during close.
                    IReadOnlyList<string> extras = await reads.ReadExtrasAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                    IReadOnlyList<string> writableExtras = await reads.WritableExtrasAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                    IReadOnlyList<string> hostWide = await reads.WritableInAnyModeAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                    string? drivers = await ReadHostInstallDriversAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                    await authority.ReconcileProcessesAsync(
                        provider, extras, writableExtras, hostWide, drivers, CancellationToken.None)
                        .ConfigureAwait(false);
                    // Sends the revision as read now, which may already include requests arriving
                    // during this pass; those still get their own pass.
                    if (notify)
                        await changes.SendAsync(Revision).ConfigureAwait(false);
                } catch (Exception exception) {
                    Log.Warning("Host scope process reconciliation pass failed ({ErrorDetails})",
                        LiveDiagnostics.ExceptionText(exception));
                }
            }
        } finally {
            executing.Value = false;
        }
    }

    internal Task WaitForReconciliationAsync(CancellationToken cancellationToken = default) {
        // Refused from inside a pass, since the worker would wait on itself.
        ThrowIfDrainReentrant();
        lock (gate) return (worker ?? Task.CompletedTask).WaitAsync(cancellationToken);
    }

    internal async Task CloseAsync() {
        Task pending;
        lock (gate) {
            if (closed) return;
            // A final pass is queued before closing, so settings that changed just before close
            // are still applied.
            StartPassUnderLock();
            closed = true;
            pending = initialization ?? Task.CompletedTask;
        }
        // Initialization's own awaits may still be running; no new pass starts afterward.
        try {
            try {
                // Initialization is awaited before disposing subscriptions, because it may still
                // be assigning catalog or preferences; the finally disposes whatever got assigned
                // even if it failed.
                await pending.ConfigureAwait(false);
            } finally {
                await Task.WhenAll(
                    new[] { catalog, preferences }
                        .OfType<IChangeSubscription>()
                        .Select(source => source.DisposeAsync().AsTask())).ConfigureAwait(false);
            }
            await changes.CloseAsync().ConfigureAwait(false);
            closure.TrySetResult();
        } catch (Exception exception) {
            // The drain waiter sees the same failure instead of hanging.
            closure.TrySetException(exception);
            throw;
        }
    }

    internal async Task WaitForClosedDrainAsync(CancellationToken cancellationToken = default) {
        ThrowIfDrainReentrant();
        lock (gate) if (!closed)
            throw new InvalidOperationException(
                "Host scope monitoring must close before final drain.");
        // Order matters: the source subscriptions are drained first so they cannot request more
        // passes, then the worker, and the change feed last because the worker may still be
        // sending to it.
        await closure.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        var sources = new[] { catalog, preferences }.OfType<IChangeSubscription>()
            .Select(source => source.WaitForClosedDrainAsync(cancellationToken));
        await Task.WhenAll(sources).ConfigureAwait(false);
        await WaitForReconciliationAsync(cancellationToken).ConfigureAwait(false);
        await changes.WaitForClosedDrainAsync(cancellationToken).ConfigureAwait(false);
    }

    internal void ThrowIfDrainReentrant() {
        if (executing.Value)
            throw new InvalidOperationException(
                "Scope enforcement cannot wait for its own retirement.");
        catalog?.ThrowIfDrainReentrant();
        preferences?.ThrowIfDrainReentrant();
    }
}
