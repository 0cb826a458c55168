/*
 * Holds the current authority value for each host scope target and hands out physical file scopes,
 * created on first use, whose callbacks read that value back under one lock. Only one Writer is
 * attached at a time. It publishes updates and closures through Commit, which swaps values under
 * the lock and returns a deferred action that requests process reconciliation and disposes retired
 * physical scopes outside the lock. Operation grants attach a per-run execution policy to a scope
 * for as long as the grant is alive. Every target that is updated, closed or granted joins
 * processScopes, which ReconcileProcessesAsync copies and passes to process enforcement together
 * with a policy derived for each scope.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Serilog;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Session;

public sealed class HostScopeAuthority : IAsyncDisposable
{
    /// <summary>
    /// The single lock for all mutable state below; the nested Writer and OperationGrant also take
    /// it through their owner.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<HostScopeTarget, Entry> scopes = new();
    /// <summary>
    /// Physical scopes whose entries are closed but which have not yet been disposed successfully.
    /// DisposeRetired removes a scope only after its Dispose succeeds, so a scope that failed is
    /// disposed again by DisposeAsync.
    /// </summary>
    private readonly HashSet<IManagedFileScope> retiring = [];
    /// <summary>
    /// Nothing in this class removes a target from this set, so closed targets stay visible to
    /// process reconciliation.
    /// </summary>
    private readonly HashSet<HostScopeTarget> processScopes = [];
    private Writer? writer;
    /// <summary>
    /// Set by the first Attach, so every later Writer reports IsReplacement as true.
    /// </summary>
    private bool attachedBefore;
    private bool closed;
    private HostScopeProcessMonitor? monitor;
    private IManagedFileScope? application;
    /// <summary>
    /// Keyed by target and run id; while it is non-empty, Attach refuses to hand out a new writer.
    /// </summary>
    private readonly Dictionary<(HostScopeTarget Scope, Guid RunId), OperationGrant> operations = [];

    public HostScopeAuthority(IFileScopeFactory factory) => PhysicalScopes = factory;

    internal IFileScopeFactory PhysicalScopes { get; }

    /// <summary>
    /// Returns target-to-value pairs read together under the lock and throws once the authority is
    /// disposed.
    /// </summary>
    internal HostScopeAuthoritySnapshot Capture()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            return new HostScopeAuthoritySnapshot(
                scopes.ToImmutableDictionary(pair => pair.Key, pair => pair.Value.Value));
        }
    }

    internal Writer Attach()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (writer is not null)
                throw new InvalidOperationException("Scope authority already has a writer.");
            // A replacement writer may not start while grants made through the previous writer are
            // still alive.
            if (operations.Count != 0)
                throw new InvalidOperationException("Core workspace operations must drain before writer replacement.");
            writer = new Writer(this, attachedBefore);
            attachedBefore = true;
            return writer;
        }
    }

    /// <summary>
    /// Returns null for a target with no entry. The physical scope is built once per entry and
    /// cached in Entry.Scope; its snapshot callback yields null once the entry or the authority is
    /// closed.
    /// </summary>
    internal IFileScope GetScope(HostScopeTarget target)
    {
        ValidateTarget(target);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (!scopes.TryGetValue(target, out var entry))
                return null;
            // Only Session and Project kinds receive a data-store callback; other kinds pass null.
            var physical = entry.Scope ?? PhysicalScopes.Create(
                () => Read(entry)?.Files,
                token => ReadFilePolicyAsync(entry, token),
                target.Kind is HostScopeKind.Session or HostScopeKind.Project
                    ? ReadDataStoreAsync
                    : null);
            return entry.Scope = physical;
        }
    }

    /// <summary>
    /// A fixed read-only review scope with no files, created at most once. After disposal its
    /// snapshot callback returns null and its policy callback throws ObjectDisposedException.
    /// </summary>
    internal IFileScope ApplicationScope()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            return application ??= PhysicalScopes.Create(
                () =>
                {
                    lock (gate)
                        return closed ? null : new FileScopeSnapshot(null, PermissionMode.ReadOnlyReview, []);
                },
                token =>
                {
                    token.ThrowIfCancellationRequested();
                    lock (gate)
                        ObjectDisposedException.ThrowIf(closed, this);
                    return Task.FromResult(new ExecutionPolicy(
                        PermissionMode.ReadOnlyReview,
                        CommandSandboxLevel.ReadOnly,
                        false,
                        []));
                });
        }
    }

    /// <summary>
    /// Takes the lock itself, so callbacks running on other threads always see either the latest
    /// value or null.
    /// </summary>
    private HostScopeAuthorityValue Read(Entry entry)
    {
        lock (gate)
            return closed || entry.Closed ? null : entry.Value;
    }

    /// <summary>
    /// Rejects null, an undefined kind and an empty id, so every key in scopes and processScopes
    /// has a real owner.
    /// </summary>
    private static void ValidateTarget(HostScopeTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (!Enum.IsDefined(target.Kind) || target.Id == Guid.Empty)
            throw new ArgumentException("Scope authority requires a valid owner identity.", nameof(target));
    }

    private Action Commit(
        Writer source,
        IReadOnlyDictionary<HostScopeTarget, HostScopeAuthorityValue> updates,
        IReadOnlyCollection<HostScopeTarget> closures)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(closures);
        // Values pass through Copy() and closures are deduplicated, and all targets are validated
        // before the lock is taken, so bad input throws without changing any state.
        var copies = updates.ToDictionary(pair => pair.Key, pair => pair.Value.Copy());
        var removals = closures.Distinct().ToArray();
        foreach (var target in copies.Keys.Concat(removals))
            ValidateTarget(target);
        // A target that appears in both updates and closures is rejected.
        if (removals.Any(copies.ContainsKey))
            throw new ArgumentException("A scope cannot be updated and closed together.");

        bool authorityChanged;
        IManagedFileScope[] detached;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // A writer that was disposed or replaced can no longer commit.
            if (!ReferenceEquals(writer, source))
                throw new InvalidOperationException("Scope writer has been released.");
            // Reconciliation is needed if a closure hits a live scope or an untracked target, or
            // if an update is new or fails SameAuthority. For example, republishing an equal value
            // for an existing scope and closing a target already tracked and removed gives false.
            authorityChanged = removals.Any(target => scopes.ContainsKey(target)
                || !processScopes.Contains(target))
                || copies.Any(pair =>
                    !scopes.TryGetValue(pair.Key, out var current) || !current.Value.SameAuthority(pair.Value));
            processScopes.UnionWith(copies.Keys);
            processScopes.UnionWith(removals);
            foreach (var pair in copies)
            {
                if (scopes.TryGetValue(pair.Key, out var entry))
                {
                    // The existing Entry, with its cached physical scope, is kept, so the scope's
                    // callbacks pick up the new value through Read.
                    if (!entry.Value.SameAuthority(pair.Value))
                        entry.Value = pair.Value;
                }
                else
                    scopes.Add(pair.Key, new Entry(pair.Key, pair.Value));
            }

            var retired = new List<IManagedFileScope>();
            foreach (var target in removals)
            {
                // Closing a target that has no entry is skipped, although the target is still
                // tracked in processScopes.
                if (!scopes.Remove(target, out var entry))
                    continue;
                CloseUnderLock(entry);
                if (entry.Scope is not null)
                    retired.Add(entry.Scope);
            }

            detached = retired.ToArray();
        }

        // Runs outside the lock. Publish invokes it at once; a caller of Commit must invoke it, or
        // the retired scopes wait in retiring until DisposeAsync.
        return () =>
        {
            if (authorityChanged)
                monitor?.RequestReconciliation();
            DisposeRetired(detached);
        };
    }

    private void CloseUnderLock(Entry entry)
    {
        entry.Closed = true;
        if (entry.Scope is not null)
            retiring.Add(entry.Scope);
    }

    /// <summary>
    /// Attempts every scope even after one fails, then throws a single AggregateException carrying
    /// all the failures.
    /// </summary>
    private void DisposeRetired(IManagedFileScope[] scopes)
    {
        var failures = new List<Exception>();
        foreach (var scope in scopes)
        {
            try
            {
                scope.Dispose();
                lock (gate)
                    retiring.Remove(scope);
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        if (failures.Count != 0)
            throw new AggregateException(
                "Physical scope cleanup failed; ownership is retained for retry.",
                failures);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Setting closed first makes every method and callback that checks it treat the authority
        // as disposed. retiring also holds scopes from earlier failed cleanups, so those are
        // retried here.
        IManagedFileScope[] detached;
        lock (gate)
        {
            closed = true;
            writer = null;
            foreach (var entry in scopes.Values)
                CloseUnderLock(entry);
            scopes.Clear();
            operations.Clear();
            if (application is not null)
                retiring.Add(application);
            application = null;
            detached = retiring.ToArray();
        }

        // A cleanup failure is held until the monitor has closed, then rethrown with its original
        // stack trace.
        Exception cleanup = null;
        try
        {
            DisposeRetired(detached);
        }
        catch (Exception ex)
        {
            cleanup = ex;
        }

        var process = monitor;
        if (process is not null)
            await process.CloseAsync().ConfigureAwait(false);
        if (cleanup is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanup).Throw();
    }

    /// <summary>
    /// Allows one grant per target and run id. The grant keeps the policy from the copied value,
    /// the target becomes tracked, and reconciliation is requested after the lock is released.
    /// </summary>
    private OperationGrant GrantOperation(
        Writer source, HostScopeTarget target, Guid runId, HostScopeAuthorityValue value)
    {
        ValidateTarget(target);
        if (runId == Guid.Empty)
            throw new ArgumentException("Core workspace authority requires an operation identity.");
        var snapshot = value.Copy();
        OperationGrant grant;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (!ReferenceEquals(writer, source))
                throw new InvalidOperationException("Scope writer has been released.");
            if (operations.ContainsKey((target, runId)))
                throw new InvalidOperationException("This operation already has authority.");
            grant = new OperationGrant(this, target, runId, snapshot.Policy);
            operations.Add((target, runId), grant);
            processScopes.Add(target);
        }
        monitor?.RequestReconciliation();
        return grant;
    }

    /// <summary>
    /// Yields a policy only for an owner with no plugin or generation, a run id, and a conversation
    /// id equal to the target id; otherwise, or if no grant exists, the result is null. The gate
    /// must already be held.
    /// </summary>
    private ExecutionPolicy OperationPolicyUnderLock(HostScopeTarget target, ResourceOwner owner) =>
        owner is { PluginId: null, GenerationId: null, RunId: { } runId, Conversation.Id: var conversationId }
            && conversationId == target.Id
            ? operations.GetValueOrDefault((target, runId))?.Policy
            : null;

    /// <summary>
    /// One monitor serves the whole lifetime of the authority. A repeated call returns the existing
    /// monitor's StartAsync if Uses accepts the provider and settings, and throws otherwise; reads
    /// is not compared.
    /// </summary>
    internal Task StartProcessMonitoringAsync(
        ICommandSandboxProvider provider,
        AgentReadScope reads,
        CoreSettings settings)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            var current = monitor;
            if (current is not null)
            {
                if (!current.Uses(provider, settings))
                    throw new InvalidOperationException(
                        "Host scope monitor dependencies cannot change during attachment.");
                return current.StartAsync();
            }
            monitor = new HostScopeProcessMonitor(this, provider, reads, settings);
            return monitor.StartAsync();
        }
    }

    /// <summary>
    /// Completes immediately when no monitor is configured.
    /// </summary>
    internal Task WaitForProcessReconciliationAsync(CancellationToken cancellationToken = default) =>
        monitor?.WaitForReconciliationAsync(cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Stays 0 until a monitor exists.
    /// </summary>
    internal long EnforcementRevision => monitor?.Revision ?? 0;

    internal string HostInstallDrivers
    {
        get
        {
            lock (gate)
                return monitor?.HostInstallDrivers;
        }
    }

    internal bool Tracks(HostScopeTarget target)
    {
        lock (gate)
            return processScopes.Contains(target);
    }

    internal void ThrowIfProcessDrainReentrant() => monitor?.ThrowIfDrainReentrant();

    /// <summary>
    /// Unlike the other monitor accessors, this one throws when no monitor is configured.
    /// </summary>
    internal ValueTask<IChangeSubscription> SubscribeProcessChangesAsync(
        Func<long, CancellationToken, ValueTask> callback) =>
        (monitor ?? throw new InvalidOperationException("Host scope monitoring is not configured."))
        .SubscribeAsync(callback);

    internal Task WaitForClosedProcessDrainAsync(CancellationToken cancellationToken = default) =>
        monitor?.WaitForClosedDrainAsync(cancellationToken) ?? Task.CompletedTask;

    internal Task ReconcileProcessesAsync(
        ICommandSandboxProvider provider,
        IReadOnlyList<string> readableExtras,
        IReadOnlyList<string> writableExtras,
        IReadOnlyList<string> writableInAnyMode,
        string hostInstallDrivers,
        CancellationToken cancellationToken = default)
    {
        // The path lists are turned into immutable arrays once and shared by every per-scope
        // callback.
        var extras = readableExtras.ToImmutableArray();
        var writableExtraPaths = writableExtras.ToImmutableArray();
        var writable = writableInAnyMode.ToImmutableArray();
        HashSet<HostScopeTarget> targets;
        lock (gate)
        {
            // The targets are copied under the lock so that enforcement runs without holding it.
            targets = [.. processScopes];
        }
        return HostScopeProcessEnforcement.ReconcileAsync(
            provider,
            targets,
            async (item, token) =>
            {
                // Each item reads its file snapshot and then the current value again. If the entry
                // was removed or closed in between, the callback throws ObjectDisposedException.
                var paths = await GetScope(item.Scope).GetSnapshotAsync(token).ConfigureAwait(false);
                HostScopeAuthorityValue current;
                lock (gate)
                    current = scopes.TryGetValue(item.Scope, out var entry) ? Read(entry) : null;
                if (current is null)
                    throw new ObjectDisposedException(nameof(IFileScope));
                return ExecutionPolicyDerivation.ForScope(
                    item.Scope.Kind,
                    current.Policy,
                    paths,
                    extras,
                    writableExtraPaths,
                    writable,
                    current.AttachedReads);
            },
            cancellationToken, hostInstallDrivers);
    }

    /// <summary>
    /// Without a monitor the stored policy is returned unchanged. With one, the three extra path
    /// lists are read and merged with the scope's files through ExecutionPolicyDerivation.
    /// </summary>
    private async Task<ExecutionPolicy> ReadFilePolicyAsync(
        Entry entry, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var current = Read(entry) ?? throw new ObjectDisposedException(nameof(IFileScope));
        var monitoring = monitor;
        if (monitoring is null)
            return current.Policy;

        var extras = await monitoring.ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        var writableExtras = await monitoring.ReadWritableExtrasAsync(cancellationToken).ConfigureAwait(false);
        var writable = await monitoring.ReadWritableInAnyModeAsync(cancellationToken).ConfigureAwait(false);
        // Read again after the awaits, so a close during them throws and a value published during
        // them is the one used.
        current = Read(entry) ?? throw new ObjectDisposedException(nameof(IFileScope));
        return ExecutionPolicyDerivation.ForScope(
            entry.Target.Kind,
            current.Policy,
            current.Files,
            extras,
            writableExtras,
            writable,
            current.AttachedReads);
    }

    /// <summary>
    /// Falls back to AgentWriteGuard.WriteProtectedHome when no monitor is configured.
    /// </summary>
    private async Task<string> ReadDataStoreAsync(CancellationToken cancellationToken)
        => monitor is { } monitoring
            ? await monitoring.ReadDataStoreAsync(cancellationToken).ConfigureAwait(false)
            : AgentWriteGuard.WriteProtectedHome;

    /// <summary>
    /// Closed is set only when the entry leaves scopes or the authority is disposed; Scope is the
    /// cached physical scope built by GetScope.
    /// </summary>
    private sealed class Entry
    {
        public Entry(HostScopeTarget target, HostScopeAuthorityValue value)
        {
            Target = target;
            Value = value;
        }

        internal HostScopeTarget Target { get; }
        internal HostScopeAuthorityValue Value { get; set; }
        internal IManagedFileScope Scope { get; set; }
        internal bool Closed { get; set; }
    }

    /// <summary>
    /// Dispose clears owner.writer only while this instance is still the attached writer, so
    /// disposing a stale writer never detaches a newer one.
    /// </summary>
    internal sealed class Writer : IDisposable
    {
        private HostScopeAuthority owner;

        public Writer(HostScopeAuthority owner, bool isReplacement)
        {
            this.owner = owner;
            IsReplacement = isReplacement;
        }

        internal bool IsReplacement { get; }

        internal OperationGrant GrantOperation(
            HostScopeTarget target, Guid runId, HostScopeAuthorityValue value)
            => owner.GrantOperation(this, target, runId, value);

        /// <summary>
        /// Commits and runs the deferred reconciliation and disposal action at once, so exceptions
        /// from DisposeRetired reach the caller.
        /// </summary>
        internal void Publish(
            IReadOnlyDictionary<HostScopeTarget, HostScopeAuthorityValue> updates,
            IReadOnlyCollection<HostScopeTarget> closures)
            => Commit(updates, closures)();

        internal Action Commit(
            IReadOnlyDictionary<HostScopeTarget, HostScopeAuthorityValue> updates,
            IReadOnlyCollection<HostScopeTarget> closures)
            => owner.Commit(this, updates, closures);

        public void Dispose()
        {
            lock (owner.gate)
            {
                if (ReferenceEquals(owner.writer, this))
                    owner.writer = null;
            }
        }
    }

    /// <summary>
    /// Dispose removes the grant only while the map still holds this exact instance. A second
    /// Dispose, or one after DisposeAsync has cleared the map, returns early without asking for
    /// reconciliation.
    /// </summary>
    internal sealed class OperationGrant : IDisposable
    {
        private HostScopeAuthority authority;
        private HostScopeTarget scope;
        private Guid runId;

        public OperationGrant(
            HostScopeAuthority authority, HostScopeTarget scope, Guid runId, ExecutionPolicy policy)
        {
            this.authority = authority;
            this.scope = scope;
            this.runId = runId;
            Policy = policy;
        }

        internal ExecutionPolicy Policy { get; }

        public void Dispose()
        {
            lock (authority.gate)
            {
                if (!ReferenceEquals(authority.operations.GetValueOrDefault((scope, runId)), this))
                    return;
                authority.operations.Remove((scope, runId));
            }
            authority.monitor?.RequestReconciliation();
        }
    }
}
