/*
 * Tracks one loaded generation of a plugin: which invocations it admits, how many are still
 * running, and how it retires and releases what it owns. Callers enter through TryEnter,
 * TryEnterCoreCall or TryEnterOwnedOperation, which nest each Invocation under the current one in
 * an AsyncLocal chain and raise a shared counter. Disposing the Invocation lowers that counter and
 * completes the drain task when it reaches zero. Fence stops ordinary admission, detaches owned
 * subscriptions and cancels the Lifetime token. DrainAsync then waits for running invocations to
 * finish, and ReleaseResourcesAsync disposes owned resources last. PluginGenerationNotifier routes
 * notifications as owned operations so that they count against the drain.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Serilog;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginGenerationLifetime : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable admission field below, including the counters that Invocation.Dispose
    /// updates; TryEnableCoreEvents takes several of these locks at once.
    /// </summary>
    private readonly object gate = new();
    internal ImmutableArray<string> CoreRoleIds { get; init; } = ImmutableArray<string>.Empty;
    private readonly ILogger logger;
    /// <summary>
    /// Cancelled by the preparation task that Fence starts, and disposed only after
    /// ReleaseResourcesAsync has released every owned resource.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private string? selfDisableReason;
    private Func<string, ValueTask>? selfDisableHandler;
    private readonly SemaphoreSlim disposalGate = new(1, 1);
    private readonly List<IAsyncDisposable> subscriptions = [];
    private readonly List<IAsyncDisposable> resources = [];
    /// <summary>
    /// entered counts all live invocations; ownedEntered counts the subset opened by
    /// TryEnterOwnedOperation, so EnableEvents can ignore those.
    /// </summary>
    private int entered;
    private int ownedEntered;
    /// <summary>
    /// Starts completed so a drain with nothing entered returns at once; EnterUnderLock replaces it
    /// on each transition from zero to one entered.
    /// </summary>
    private TaskCompletionSource drained = Completed();
    private bool eventsEnabled;
    private bool ownedOperationsOpen;
    private bool fenced;
    private bool disposed;
    private bool disposalRequested;
    private PluginRetirement? retirement;
    private bool contextComposed;
    /// <summary>
    /// Sent once when event delivery first opens, either by EnableEvents or by
    /// NotifyCoreEventsEnabled for core generations.
    /// </summary>
    private readonly ChangeSignal callbacksEnabled;
    private bool releasedForRetirement;
    /// <summary>
    /// Completed by Fence so WaitForRetirementPreparationAsync knows retirementPreparation has been
    /// assigned.
    /// </summary>
    private readonly TaskCompletionSource fencedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task retirementPreparation = Task.CompletedTask;

    public PluginGenerationLifetime(string pluginId, string version, string sourceLocation, Guid generationId,
        ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLocation);
        // An empty Guid is rejected because the Guid identifies the generation in ownership checks
        // and in every log entry.
        if (generationId == Guid.Empty) throw new ArgumentException("A generation ID cannot be empty.", nameof(generationId));
        PluginId = pluginId;
        Version = version;
        SourceLocation = sourceLocation;
        GenerationId = generationId;
        Lifetime = lifetime.Token;
        // Every entry from Record carries the plugin and generation, and Record may switch only
        // the SourceContext.
        this.logger = logger.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.Events").ForContext("PluginId", pluginId)
            .ForContext("GenerationId", generationId);
        this.callbacksEnabled = new ChangeSignal(nameof(PluginGenerationLifetime), this.logger);
    }

    public string PluginId { get; }
    public string Version { get; }
    public string SourceLocation { get; }
    public Guid GenerationId { get; }
    public CancellationToken Lifetime { get; }
    internal ILogger Logger => logger;
    internal bool IsFenced => Volatile.Read(ref fenced);
    /// <summary>
    /// Fencing revokes callbacks even though eventsEnabled itself is never cleared.
    /// </summary>
    internal bool CanReceiveCallbacks => Volatile.Read(ref eventsEnabled) && !IsFenced;
    internal ValueTask<IAsyncDisposable> SubscribeCallbacksEnabledAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => callbacksEnabled.SubscribeAsync(callback, cancellationToken);
    internal bool ReleasedForRetirement => Volatile.Read(ref releasedForRetirement);
    internal void MarkReleasedForRetirement() => Volatile.Write(ref releasedForRetirement, true);
    /// <summary>
    /// Holds the innermost invocation on the current async flow; each Invocation links to the one
    /// that was current when it was entered.
    /// </summary>
    private static readonly AsyncLocal<Invocation?> CurrentInvocation = new();
    /// <summary>
    /// Walks from the innermost invocation outward and yields each one still active for its own
    /// generation, across all generations.
    /// </summary>
    internal static IEnumerable<Invocation> ActiveInvocations()
    {
        for (var current = CurrentInvocation.Value; current is not null; current = current.Parent)
            if (current.IsActiveFor(current.Owner)) yield return current;
    }
    internal bool TryEnterCoreCall(Invocation source, out Invocation invocation)
    {
        lock (gate)
        {
            // A nested core call keeps the source's kind and is allowed only for startup, handoff,
            // readiness and cleanup; once fenced, only cleanup may nest.
            var allow = source.IsActiveFor(this) && !disposed && (!fenced || source.Kind == PluginInvocationKind.Cleanup) &&
                source.Kind is PluginInvocationKind.Startup or PluginInvocationKind.Handoff or PluginInvocationKind.Readiness or PluginInvocationKind.Cleanup;
            if (!allow) { invocation = default!; return false; }
            invocation = EnterUnderLock(source.Kind);
            return true;
        }
    }
    internal Task DrainInitializationAsync(CancellationToken cancellationToken)
    {
        ThrowIfCurrentInvocationActive();
        lock (gate)
        {
            // The initialization drain counts only startup-phase work, so it is refused after
            // ordinary callbacks may have started.
            if (eventsEnabled) throw new InvalidOperationException("Initialization drain requires closed ordinary admission.");
            return drained.Task.WaitAsync(cancellationToken);
        }
    }
    /// <summary>
    /// The loop walks outward without stopping, so the last match is the outermost active
    /// invocation of this generation.
    /// </summary>
    internal Invocation? OutermostActiveInvocation()
    {
        Invocation? outermost = null;
        for (var current = CurrentInvocation.Value; current is not null; current = current.Parent)
            if (current.IsActiveFor(this)) outermost = current;
        return outermost;
    }

    internal PluginInvocationKind? CurrentInvocationKind
    {
        get
        {
            for (var current = CurrentInvocation.Value; current is not null; current = current.Parent)
                if (current.IsActiveFor(this)) return current.Kind;
            return null;
        }
    }

    /// <summary>
    /// True for work still running after the fence that is not the cleanup pass itself.
    /// </summary>
    internal bool IsRetiringInvocation => IsFenced && CurrentInvocationKind is not (null or PluginInvocationKind.Cleanup);
    internal void ClaimContextComposition()
    {
        lock (gate)
        {
            ThrowIfFenced();
            if (contextComposed) throw new InvalidOperationException("This generation already has its context.");
            contextComposed = true;
        }
    }
    internal Task<bool>? RetirementDeadline { get { lock (gate) return retirement?.Deadline; } }
    internal string? RetirementPhase { get { lock (gate) return retirement?.Phase; } }
    internal PluginRetirement BeginRetirement(TimeSpan timeout, PluginPublicationState publication, bool applicationShutdown,
        Func<CancellationToken, ValueTask> onShutdown, Func<CancellationToken, ValueTask> stop)
    {
        ArgumentNullException.ThrowIfNull(publication);
        IManagedProcessSession[] helpers;
        lock (gate)
        {
            // Retirement is idempotent: a second caller gets the same object and its arguments are
            // ignored.
            if (retirement is not null) return retirement;
            ObjectDisposedException.ThrowIf(disposalRequested || disposed, this);
            retirement = new PluginRetirement(this, timeout);
            // Process helpers are snapshotted under the lock; helpers adopted later are armed in
            // TryOwnProcessAsync instead.
            helpers = resources.OfType<IManagedProcessSession>().ToArray();
            Fence();
        }
        // Deadline arming runs without being awaited; ArmDeadlineAsync logs expected failures at
        // debug level.
        foreach (var helper in helpers) _ = ArmDeadlineAsync(helper, retirement.Remaining);
        publication.Withdraw(PluginId, GenerationId);
        // onShutdown is passed only during application shutdown; otherwise retirement runs just
        // the stop callback.
        retirement.Start(applicationShutdown ? onShutdown : null, stop);
        return retirement;
    }
    internal string? SelfDisableReason { get { lock (gate) return selfDisableReason; } }
    internal void SetSelfDisableHandler(Func<string, ValueTask> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (gate) selfDisableHandler = handler;
    }
    internal ValueTask DisableSelfAsync(string reason, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Func<string, ValueTask>? handler;
        lock (gate)
        {
            if (fenced || disposed) return ValueTask.CompletedTask;
            // The first reason wins; it is kept even before events open, and that makes a later
            // EnableEvents return false.
            selfDisableReason ??= reason;
            // Before events open, nothing is invoked, because EnableEvents will refuse delivery on
            // its own.
            if (!eventsEnabled) return ValueTask.CompletedTask;
            handler = selfDisableHandler;
        }
        Record(LogEventLevel.Information, "Lifetime", "Plugin", "SelfDisable", "Requested");
        return handler?.Invoke(selfDisableReason ?? reason) ?? ValueTask.CompletedTask;
    }
    internal async Task WaitForRetirementPreparationAsync()
    {
        // Waiting on the fence first ensures retirementPreparation holds Fence's task rather than
        // the initial completed task.
        await fencedSignal.Task.ConfigureAwait(false);
        Task preparation;
        lock (gate) preparation = retirementPreparation;
        await preparation.ConfigureAwait(false);
    }
    internal void OpenOwnedOperations()
    {
        lock (gate)
        {
            ThrowIfFenced();
            ownedOperationsOpen = true;
        }
    }
    public bool EnableEvents()
    {
        bool published;
        lock (gate)
        {
            ThrowIfFenced();
            if (selfDisableReason is not null) return false;
            // Events open for the first time only after non-owned load invocations have left;
            // owned operations in flight do not block this.
            if (!eventsEnabled && entered - ownedEntered != 0) throw new InvalidOperationException("Load callbacks must finish before event delivery is enabled.");
            published = !eventsEnabled;
            eventsEnabled = true;
        }
        if (published) callbacksEnabled.Send();
        return true;
    }
    internal static bool TryEnableCoreEvents(PluginGenerationLifetime[] generations)
    {
        // Locks are taken in GenerationId order so two callers with overlapping sets cannot
        // deadlock; the finally block releases exactly the locks taken, in reverse order.
        var ordered = generations.OrderBy(generation => generation.GenerationId).ToArray();
        var locked = 0;
        try
        {
            foreach (var generation in ordered) { Monitor.Enter(generation.gate); locked++; }
            // All-or-nothing: one ineligible generation leaves every generation closed. Unlike
            // EnableEvents, owned invocations also count here.
            if (ordered.Any(generation => generation.fenced || generation.disposed || generation.disposalRequested
                || generation.eventsEnabled || generation.selfDisableReason is not null || generation.entered != 0))
                return false;
            // No signal is sent while the locks are held; callers follow with
            // NotifyCoreEventsEnabled on each generation.
            foreach (var generation in ordered) generation.eventsEnabled = true;
            return true;
        }
        finally { while (locked > 0) Monitor.Exit(ordered[--locked].gate); }
    }
    internal void NotifyCoreEventsEnabled() => callbacksEnabled.Send();
    internal void OwnSubscription(IAsyncDisposable subscription)
    {
        lock (gate)
        {
            ThrowIfFenced();
            subscriptions.Add(subscription);
        }
    }
    internal void OwnSubscription(IDisposable subscription)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        // Wraps the IDisposable so Fence can detach it like the asynchronous subscriptions.
        OwnSubscription(new SynchronousDetachment(subscription));
    }
    internal void ReleaseSubscription(IAsyncDisposable subscription)
    {
        lock (gate) subscriptions.Remove(subscription);
    }
    internal bool TryOwnResource(IAsyncDisposable resource)
    {
        if (resource is IManagedProcessSession) throw new ArgumentException("A process is adopted through TryOwnProcessAsync.", nameof(resource));
        lock (gate)
        {
            if (fenced || disposed) return false;
            resources.Add(resource);
            return true;
        }
    }
    internal async Task<bool> TryOwnProcessAsync(IManagedProcessSession helper)
    {
        ArgumentNullException.ThrowIfNull(helper);
        // The snapshot's owner must match this plugin and generation exactly, or adoption throws
        // before any state changes.
        var owner = (await helper.GetSnapshotAsync().ConfigureAwait(false)).Owner;
        if (owner.PluginId != PluginId || owner.GenerationId != GenerationId)
            throw new ArgumentException("A generation cannot adopt another owner's process.", nameof(helper));
        PluginRetirement? current;
        bool owned;
        lock (gate)
        {
            current = retirement;
            owned = !fenced && !disposed;
            // Adoption only happens before the fence; a refused helper is not added to the owned
            // list.
            if (owned) resources.Add(helper);
        }
        // If retirement has begun, the helper is armed with the remaining time even when adoption
        // was refused.
        if (current is not null) await helper.ArmShutdownDeadlineAsync(current.Remaining, CancellationToken.None)
            .ConfigureAwait(false);
        return owned;
    }
    private async Task ArmDeadlineAsync(IManagedProcessSession helper, TimeSpan remaining)
    {
        // Disposed or already-stopping helpers are expected during retirement, so those two
        // exception types are only logged.
        try { await helper.ArmShutdownDeadlineAsync(remaining, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException)
        { Log.Debug("Retirement could not arm a helper deadline for {PluginId} {Cause}", PluginId, ExceptionLogText.Cause(exception)); }
    }
    internal void ThrowIfFenced() { lock (gate) if (fenced) throw new InvalidOperationException("The plugin generation is retiring."); }
    internal async ValueTask ReleaseOwnedResourceAsync(IAsyncDisposable resource)
    {
        // The resource is removed only after disposal succeeds, so a failing resource stays owned
        // for a later attempt.
        await resource.DisposeAsync().ConfigureAwait(false);
        lock (gate) resources.Remove(resource);
    }

    internal bool TryEnter(PluginInvocationKind kind, [NotNullWhen(true)] out Invocation? invocation)
    {
        lock (gate)
        {
            // Cleanup runs once per quiet period: after the fence, after subscriptions are
            // detached and cancellation finishes, and when nothing else is entered.
            var allow = !disposed && kind switch
            {
                PluginInvocationKind.Startup => !fenced && !eventsEnabled,
                PluginInvocationKind.Callback => !fenced && eventsEnabled,
                // A core provider's handoff is imported while it activates, before its events open
                // together with the others' on promotion.
                PluginInvocationKind.Readiness or PluginInvocationKind.Handoff => !fenced,
                PluginInvocationKind.Cleanup => fenced && retirementPreparation.IsCompletedSuccessfully && entered == 0,
                _ => false,
            };
            if (!allow) { invocation = null; return false; }
            invocation = EnterUnderLock(kind);
            return true;
        }
    }

    internal bool TryEnterOwnedOperation([NotNullWhen(true)] out Invocation? invocation, out bool cleanup)
    {
        lock (gate)
        {
            cleanup = false;
            if (disposed) { invocation = null; return false; }
            // The innermost active invocation of this generation decides the kind; the operation
            // nests under it with that kind.
            for (var current = CurrentInvocation.Value; current is not null; current = current.Parent)
            {
                if (!current.IsActiveFor(this)) continue;
                cleanup = current.Kind == PluginInvocationKind.Cleanup;
                // After the fence, only work nested in cleanup may start owned operations.
                if (fenced && !cleanup) { invocation = null; return false; }
                invocation = EnterUnderLock(current.Kind, owned: true);
                return true;
            }
            // With no enclosing invocation, the operation counts as an owned callback and needs
            // events or owned operations opened, and no fence.
            if (fenced || !eventsEnabled && !ownedOperationsOpen) { invocation = null; return false; }
            invocation = EnterUnderLock(PluginInvocationKind.Callback, owned: true);
            return true;
        }
    }

    /// <summary>
    /// One admitted unit of work; disposing it leaves the generation and restores the AsyncLocal
    /// chain to its parent.
    /// </summary>
    internal sealed class Invocation : IDisposable
    {
        private readonly PluginGenerationLifetime owner;
        private readonly bool owned;
        /// <summary>
        /// 1 while running; cleared exactly once by Dispose.
        /// </summary>
        private int active = 1;
        private Action? ended;
        public Invocation(PluginGenerationLifetime owner, Invocation? parent, PluginInvocationKind kind, bool owned = false)
        { this.owner = owner; this.owned = owned; Id = Guid.NewGuid(); Parent = parent; Kind = kind; }
        internal Guid Id { get; }
        internal PluginGenerationLifetime Owner => owner;
        internal Invocation? Parent { get; }
        internal PluginInvocationKind Kind { get; }
        internal bool IsActiveFor(PluginGenerationLifetime candidate)
            => ReferenceEquals(owner, candidate) && Volatile.Read(ref active) != 0;
        internal void WhenEnded(Action callback)
        {
            ArgumentNullException.ThrowIfNull(callback);
            // The check and the append happen under the same lock Dispose uses, so a callback is
            // either queued or run at once, never lost.
            lock (owner.gate)
                if (Volatile.Read(ref active) != 0)
                {
                    ended += callback;
                    return;
                }
            callback();
        }
        public void Dispose()
        {
            // A second Dispose returns here, so the counters drop only once per invocation.
            if (Interlocked.Exchange(ref active, 0) == 0) return;
            // The chain is restored only when this invocation is current on the calling flow;
            // otherwise the flow's value is left as it is.
            if (ReferenceEquals(CurrentInvocation.Value, this))
                CurrentInvocation.Value = Parent;
            Action? retirement;
            // Example: with two entered, the first Dispose leaves one; the second reaches zero and
            // completes drained.
            lock (owner.gate)
            {
                if (owned) owner.ownedEntered--;
                if (--owner.entered == 0) owner.drained.TrySetResult();
                retirement = ended;
                ended = null;
            }
            // Ended callbacks run outside the lock, so they may take the gate or enter again.
            retirement?.Invoke();
        }
    }

    private Invocation EnterUnderLock(PluginInvocationKind kind, bool owned = false)
    {
        // A fresh drain task is created only on the transition from zero to one, so waiters from
        // the previous quiet period are not reused.
        if (entered++ == 0) drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (owned) ownedEntered++;
        var invocation = new Invocation(this, CurrentInvocation.Value, kind, owned);
        CurrentInvocation.Value = invocation;
        return invocation;
    }

    public void Fence()
    {
        IAsyncDisposable[] owned;
        lock (gate)
        {
            // A repeated Fence does nothing, so there is only one preparation task and one
            // cancellation.
            if (fenced) return;
            fenced = true;
            fencedSignal.TrySetResult();
            // Subscriptions are taken and cleared under the lock; OwnSubscription refuses new ones
            // once fenced.
            owned = subscriptions.ToArray();
            subscriptions.Clear();
            // Detaching and cancelling run on the thread pool, so Fence never waits on subscriber
            // code while it holds the gate.
            retirementPreparation = Task.Run(async () =>
            {
                // Cancellation starts before detaching, and it is awaited after, so a failure in
                // either is logged separately and the task still completes successfully.
                var cancellation = lifetime.CancelAsync();
                foreach (var subscription in owned)
                    try { await subscription.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception exception) { Record(LogEventLevel.Error, "Lifetime", "PluginManager", "Detach", "Failed", error: exception); }
                try { await cancellation.ConfigureAwait(false); }
                catch (Exception exception) { Record(LogEventLevel.Error, "Lifetime", "PluginManager", "Cancel", "Failed", error: exception); }
            });
        }
    }

    /// <summary>
    /// Waits until every admitted plugin callback has returned.
    /// </summary>
    /// <remarks>
    /// Call <see cref="Fence"/> before waiting for retirement here.
    /// </remarks>
    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        // An invocation waiting for its own generation would wait on itself forever, so such a
        // call throws instead.
        ThrowIfCurrentInvocationActive();
        lock (gate)
        {
            if (!fenced) throw new InvalidOperationException("Fence the generation before waiting for retirement.");
            // Waits for both detaching and the invocation count to reach zero; the drain task is
            // the one current at the time of the call.
            return Task.WhenAll(retirementPreparation, drained.Task).WaitAsync(cancellationToken);
        }
    }

    internal bool IsCurrentInvocationActive => CurrentInvocationKind is not null;

    private void ThrowIfCurrentInvocationActive()
    {
        if (IsCurrentInvocationActive)
        {
            Record(LogEventLevel.Warning, "Lifetime", "PluginManager", "Drain", "Reentrant");
            throw new InvalidOperationException("A plugin callback cannot wait for its own generation to drain. Request retirement and return first.");
        }
    }

    /// <summary>
    /// Requests retirement and, when permitted, waits for callbacks to drain.
    /// </summary>
    /// <remarks>
    /// A callback should call <see cref="Fence"/> and return. It cannot own the
    /// returned task, which waits for that callback to finish.
    /// </remarks>
    public ValueTask DisposeAsync()
    {
        ThrowIfCurrentInvocationActive();
        // Once retirement exists, disposal defers to it; otherwise disposalRequested stops
        // BeginRetirement from starting later.
        lock (gate) if (retirement is not null) return new(retirement.Completion);
        else disposalRequested = true;
        return ReleaseResourcesAsync();
    }

    internal async ValueTask ReleaseResourcesAsync()
    {
        ThrowIfCurrentInvocationActive();
        // Serializes concurrent release attempts so resources are not disposed twice.
        await disposalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Fence is idempotent, so this is safe after an earlier fence; the drain then requires
            // it.
            Fence();
            await DrainAsync().ConfigureAwait(false);
            IAsyncDisposable[] owned;
            lock (gate)
            {
                // A second caller after a successful release returns without doing anything.
                if (disposed) return;
                // Cleanup may have entered after the drain, since its admission needs the fence
                // and zero entered; release then refuses to continue.
                if (entered != 0) throw new InvalidOperationException("Cleanup is still executing.");
                owned = resources.ToArray();
            }
            var failures = 0;
            // Each resource is released on its own, so one failure does not stop the others.
            foreach (var resource in owned)
                try { await LiveDiagnostics.RunAsync(logger, $"Plugin.DisposeResource {resource.GetType().FullName ?? "unknown"}", () => ReleaseOwnedResourceAsync(resource).AsTask(), null, LogEventLevel.Information).ConfigureAwait(false); }
                catch (Exception exception) { failures++; Record(LogEventLevel.Error, "Lifetime", "PluginManager", "DisposeResource", "Failed", error: exception); }
            // Failed resources stay in the list and disposed stays false, so a later call can
            // retry them.
            if (failures > 0) throw new InvalidOperationException($"{failures} owned resources could not be released; ownership is retained.");
            // Disposing the token source is the last step, after every resource has been released.
            lock (gate) { disposed = true; lifetime.Dispose(); }
        }
        finally { disposalGate.Release(); }
    }

    internal void Record(LogEventLevel level, string eventName, string publisher, string operation, string outcome,
        Guid? invocationId = null, double elapsedMs = 0, Exception? error = null, Guid? projectId = null,
        string? errorType = null, string? errorDetails = null)
    {
        try
        {
            // Errors and the PluginManager Enter and Exit events go to the diagnostics source
            // context; && binds before ||, so Error and above go there whatever the publisher.
            var destination = level >= LogEventLevel.Error ||
                publisher == "PluginManager" && operation is "Enter" or "Exit"
                    ? logger.ForContext("SourceContext", "Taldenix.Agent.Host.Diagnostics")
                    : logger;
            if (!destination.IsEnabled(level)) return;
            destination.Write(level, "Plugin event {EventName} from {Publisher}: {Operation} {Outcome}; plugin {PluginId} {PluginVersion} at {PluginSource}, generation {GenerationId}, invocation {InvocationId}, project {ProjectId}, elapsed {ElapsedMs}, error type {ErrorType}: {ErrorDetails}",
                eventName, publisher, operation, outcome, PluginId, Version, SourceLocation, GenerationId,
                invocationId, projectId, elapsedMs, error?.GetType().FullName ?? errorType,
                error is null ? errorDetails : ExceptionLogText.Shape(error));
        }
        catch (Exception)
        {
            // Logging failures never reach the caller; the fallback write is itself guarded.
            try { Serilog.Debugging.SelfLog.WriteLine("Taldenix plugin event diagnostics could not be emitted."); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Builds an already completed source for the initial drain state.
    /// </summary>
    private static TaskCompletionSource Completed() { var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); source.SetResult(); return source; }
}
/// <summary>
/// Adapts a synchronous detachment to the IAsyncDisposable shape that Fence disposes.
/// </summary>
internal sealed class SynchronousDetachment(IDisposable detachment) : IAsyncDisposable
{ public ValueTask DisposeAsync() { detachment.Dispose(); return ValueTask.CompletedTask; } }

/// <summary>
/// Sends notifications for the plugin as owned operations of its generation, so retirement waits
/// for them and cancels them.
/// </summary>
internal sealed class PluginGenerationNotifier(NotificationRouter transport, PluginGenerationLifetime generation) : INotifier
{
    public async Task<NotificationResult> NotifyAsync(
        Notification notification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentNullException.ThrowIfNull(notification.Title);
        ArgumentNullException.ThrowIfNull(notification.Body);
        // Outside cleanup, fails with the retiring message before trying admission, which would
        // give the generic one; cleanup is admitted after fencing.
        if (generation.CurrentInvocationKind != PluginInvocationKind.Cleanup) generation.ThrowIfFenced();
        // Admission nests under the caller's invocation when there is one, and otherwise counts as
        // an owned callback.
        if (!generation.TryEnterOwnedOperation(out var invocation, out var cleanup))
            throw new InvalidOperationException("The plugin generation is not accepting notifications.");
        // The linked token also cancels when the generation's Lifetime is cancelled, and disposing
        // the invocation releases its count when the method leaves.
        using (invocation)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime))
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                var result = await transport.NotifyAsync(
                    notification, generation.PluginId, linked.Token).ConfigureAwait(false);
                generation.Record(LogEventLevel.Debug, "Notification", nameof(INotifier), "Submit",
                    result.Status.ToString(), invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                return result;
            }
            catch (Exception exception)
            {
                // Cancellation is logged at debug level as Cancelled, other failures at error
                // level; both carry the invocation Id and the elapsed milliseconds, and the
                // exception is rethrown.
                generation.Record(
                    exception is OperationCanceledException ? LogEventLevel.Debug : LogEventLevel.Error,
                    "Notification", nameof(INotifier), "Submit",
                    exception is OperationCanceledException ? "Cancelled" : "Failed",
                    invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception);
                throw;
            }
        }
    }
}
