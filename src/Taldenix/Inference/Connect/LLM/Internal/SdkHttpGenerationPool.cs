using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Owns one mode-specific HTTP pipeline store and its private background timers.
/// Call <see cref="DisposeAsync"/> to retire clients, wait for in-flight requests and
/// body consumers, wait for asynchronous timer/factory cleanup, and only then release
/// pipelines and native resources.
/// </summary>
/// <remarks>
/// <b>Thread-safety:</b> Instances are safe for concurrent client creation, use, and
/// retirement. The pool has exactly one ownership mode per instance, fixed at construction.
/// Background cleanup failures are captured and surfaced through deterministic teardown;
/// multiple retirement failures publish an <see cref="AggregateException"/>.
/// </remarks>
internal sealed class SdkHttpGenerationPool : IHttpClientFactory, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Sweep period for collected-but-undisposed clients while any expired generation still awaits
    /// cleanup.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(10);

    private readonly Lock _gate = new();
    private readonly LlmOperationLifetime _lifetime = new();
    /// <summary>
    /// Current generation per client name; an expired entry may linger here until its cleanup
    /// releases it or a new generation replaces it.
    /// </summary>
    private readonly Dictionary<string, SdkHttpPipelineEntry> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Every generation not yet released, including retired ones still held by clients or in-flight
    /// sends.
    /// </summary>
    private readonly HashSet<SdkHttpPipelineEntry> _entries = [];
    private readonly HashSet<SdkHttpClientRegistration> _clients = [];
    /// <summary>
    /// Disposed cleanup timers with their pending disposal task; teardown awaits these so a failing
    /// timer disposal is still reported.
    /// </summary>
    private readonly List<(ITimer Timer, Task Task)> _cleanupTimers = [];
    private readonly InferenceHttpCreationMode _mode;
    private ITimer? _cleanupTimer;
    /// <summary>
    /// Once set, the periodic sweep timer is never recreated.
    /// </summary>
    private bool _releaseStarted;
    private IServiceProvider? _services;
    private IOptionsMonitor<HttpClientFactoryOptions>? _options;
    private IHttpMessageHandlerBuilderFilter[]? _filters;
    private SdkHttpConfiguration? _configuration;
    private TimeProvider? _clock;

    /// <summary>
    /// Create a pool with one immutable ownership mode.
    /// </summary>
    /// <param name="services">
    /// Service provider; supplies handler options and filters for
    /// <see cref="InferenceHttpCreationMode.SdkGenerationOwned"/> and the host factory
    /// in borrow mode.
    /// </param>
    /// <param name="configuration">
    /// Configuration whose snapshot is captured at registration.
    /// </param>
    /// <param name="clock">Provides clock used to schedule generation expiry
    /// and private cleanup sweeps.</param>
    public SdkHttpGenerationPool(IServiceProvider services,
        SdkHttpConfiguration configuration, TimeProvider clock)
    {
        _services = services;
        // A snapshot, so later changes to the caller's configuration do not alter pipelines built
        // by this pool.
        _configuration = configuration.Snapshot();
        _mode = configuration.Mode;
        _clock = clock;
        if (_mode == InferenceHttpCreationMode.SdkGenerationOwned)
        {
            _options = services.GetRequiredService<IOptionsMonitor<HttpClientFactoryOptions>>();
            _filters = services.GetServices<IHttpMessageHandlerBuilderFilter>()
                .ToArray();
        }
    }

    /// <inheritdoc />
    public HttpClient CreateClient(string name)
    {
        using LlmOperationLifetime.Lease control = _lifetime.Enter();
        // Validation runs in both modes, before borrowing from the host factory.
        _configuration!.ValidateName(name);
        if (_mode == InferenceHttpCreationMode.BorrowHostFactory)
            return _services!.GetRequiredService<IHttpClientFactory>().CreateClient(name);

        SdkHttpPipelineEntry? created;
        SdkHttpPipelineEntry entry;
        lock (_gate)
        {
            // An expired entry is never reused; a fresh generation replaces it under the same name
            // while the old one drains.
            if (!_active.TryGetValue(name, out entry!) || entry.Expired)
            {
                entry = new SdkHttpPipelineEntry(this);
                created = entry;
                // Building runs outside the lock, once per entry; concurrent callers for the same
                // generation block on the same Lazy and share its result or exception.
                entry.Initialization = new Lazy<bool>(() =>
                {
                    BuildEntry(name, created);
                    return true;
                });
                _active[name] = entry;
                _entries.Add(entry);
            }
            // Counted under the lock before building so the entry cannot be retired while it is
            // being initialized.
            entry.Holders++;
        }

        SdkHttpClientLease? client = null;
        try
        {
            _ = entry.Initialization.Value;
            var registration = new SdkHttpClientRegistration(entry);
            client = new SdkHttpClientLease(this, registration);
            // Weak, so an outer client dropped without Dispose can be collected and its holder
            // reclaimed by ReconcileClients.
            registration.Client = new WeakReference<SdkHttpClientLease>(client);
            lock (_gate) _clients.Add(registration);
            foreach (var configure in _options!.Get(name).HttpClientActions)
                configure(client);
            // Checked after configuration so a client created while the pool is retiring is
            // disposed rather than returned.
            Fence(control.Token);
            // Expiry is armed only after the first successful client; StartTimer ignores later
            // calls.
            entry.StartTimer(_clock!);
            return client;
        }
        catch (Exception failure)
        {
            // No client means the holder taken above was never handed to a lease, so it is
            // released here and the broken generation is retired.
            if (client is null)
            {
                lock (_gate)
                {
                    if (_active.TryGetValue(name, out SdkHttpPipelineEntry? current)
                        && ReferenceEquals(current, entry))
                        _active.Remove(name);
                    entry.Expired = true;
                    entry.Holders--;
                    StartUnusedRetirement(entry);
                }
                throw;
            }

            // Once the lease exists, its Dispose releases the holder through ReleaseClient; both
            // failures are reported together if that disposal throws.
            try { ((HttpClient)client).Dispose(); }
            catch (Exception cleanupFailure) { throw new AggregateException(failure, cleanupFailure); }
            throw;
        }
    }

    /// <summary>
    /// Builds the logical handler pipeline and fully composes one side-effect-free
    /// <see cref="HttpMessageInvoker"/> before the entry is published.
    /// </summary>
    /// <param name="name">Named factory name used to build the per-generation
    /// pipeline.</param>
    /// <param name="entry">Pipeline entry being constructed.</param>
    private void BuildEntry(string name, SdkHttpPipelineEntry entry)
    {
        var options = _options!.Get(name);
        IServiceScope? scope = options.SuppressHandlerScope ? null : _services!.CreateScope();
        entry.Scope = scope;
        entry.Lifetime = options.HandlerLifetime;
        var builder = new SdkHttpMessageHandlerBuilder(name,
            scope?.ServiceProvider ?? _services!, options.HandlerLifetime,
            _configuration!, this, entry);
        try
        {
            Action<HttpMessageHandlerBuilder> configure = handler =>
            {
                foreach (var action in options.HttpMessageHandlerBuilderActions)
                    action(handler);
                ((SdkHttpMessageHandlerBuilder)handler).BuildLoggers();
            };
            // Filters are applied in reverse so the first registered filter ends up outermost,
            // matching the host factory's composition order.
            for (int index = _filters!.Length - 1; index >= 0; index--)
                configure = _filters[index].Configure(configure);
            configure(builder);
            entry.Handler = builder.Build();
            entry.Invoker = new HttpMessageInvoker(entry.Handler, disposeHandler: false);
        }
        catch (Exception failure)
        {
            var failures = new List<Exception> { failure };
            // On failure the pipeline was never linked, so every created handler must be found and
            // disposed here.
            var discovered = new HashSet<HttpMessageHandler>(builder.AdditionalHandlers);
            HttpMessageHandler? primary = builder.CreatedPrimary;
            if (primary is not null) discovered.Add(primary);
            // Handlers already wrapped by another discovered handler are skipped; disposing the
            // outer one disposes its inner chain.
            var children = new HashSet<HttpMessageHandler>(discovered
                .OfType<DelegatingHandler>().Select(handler => handler.InnerHandler).OfType<HttpMessageHandler>());
            foreach (HttpMessageHandler owned in discovered.Where(handler => !children.Contains(handler)))
            {
                try { owned.Dispose(); }
                catch (Exception ownedFailure)
                {
                    failures.Add(ownedFailure);
                    entry.Failures.Add((owned, ownedFailure));
                }
            }
            // A handler that failed to dispose may still use scoped services, so the scope is kept
            // and the failure stays recorded on the entry, which keeps CleanupAsync from releasing
            // it.
            if (entry.Failures.Count == 0)
            {
                // Only release the scope when no handler that may still use it failed to dispose.
                try { entry.DisposeScopeAsync().GetAwaiter().GetResult(); }
                catch (Exception scopeFailure)
                {
                    failures.Add(scopeFailure);
                    entry.Failures.Add((scope!, scopeFailure));
                }
            }
            ThrowFailures(failures);
            // Reached only if ThrowFailures did not throw, which cannot happen with at least one
            // failure in the list.
            throw;
        }
    }

    /// <summary>
    /// Admit one logical send while retaining ownership of its generation pipeline.
    /// </summary>
    internal LlmOperationLifetime.Lease EnterSend(SdkHttpPipelineEntry entry,
        CancellationToken cancellationToken)
    {
        var lease = _lifetime.Enter(cancellationToken);
        // Each send holds the generation so it cannot be disposed under an in-flight request, even
        // after its client is released.
        lock (_gate) entry.Holders++;
        return lease;
    }

    /// <summary>
    /// Admit response-body consumption only for generation pipelines.
    /// </summary>
    /// <param name="token">Cancellation token linked to the operation lease.</param>
    /// <returns>Lease to <see cref="LlmOperationLifetime.Lease"/> or <c>null</c>.</returns>
    internal LlmOperationLifetime.Lease? EnterConsumption(CancellationToken token)
        => _mode == InferenceHttpCreationMode.SdkGenerationOwned ? _lifetime.Enter(token) : null;

    /// <summary>
    /// Admit standalone body consumption after response handoff.
    /// </summary>
    internal LlmOperationLifetime.Lease EnterBody(SdkHttpPipelineEntry entry, CancellationToken cancellationToken)
    {
        // An already-cancelled caller is rejected before touching the lifetime or holder count.
        cancellationToken.ThrowIfCancellationRequested();
        try { return EnterSend(entry, cancellationToken); }
        catch (ObjectDisposedException)
        {
            // Retirement surfaces as cancellation so body readers treat a shutting-down pool like
            // an aborted read.
            throw new OperationCanceledException("The SDK HTTP generation is retiring.", cancellationToken);
        }
    }

    /// <summary>
    /// Converts pool retirement into cancellation for construction paths.
    /// </summary>
    internal void Fence(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Converts a stopping lifetime into OperationCanceledException instead of
            // ObjectDisposedException.
            _lifetime.ThrowIfStopping();
        }
        catch (ObjectDisposedException)
        {
            throw new OperationCanceledException("The SDK HTTP generation is retiring.", cancellationToken);
        }
    }

    /// <summary>
    /// Release one logical lease and start retirement of an expired unused generation.
    /// </summary>
    /// <param name="entry">Pipeline entry being released for one logical operation.</param>
    /// <param name="operation">Operation lifetime lease associated with the generation holder.</param>
    internal void ReleaseUse(SdkHttpPipelineEntry entry, LlmOperationLifetime.Lease operation)
    {
        lock (_gate)
        {
            entry.Holders--;
            StartUnusedRetirement(entry);
        }
        // The operation lease is disposed after the holder is dropped, so teardown waiting on the
        // lifetime observes the holder change first.
        operation.Dispose();
    }

    /// <summary>
    /// Release one borrowed outer client and record resources stranded by its disposer.
    /// </summary>
    internal void ReleaseClient(SdkHttpClientLease client,
        SdkHttpClientRegistration registration, Exception? failure)
    {
        lock (_gate)
        {
            // Guards against double release: a registration already reconciled or cleared at
            // teardown no longer decrements Holders.
            if (!_clients.Remove(registration)) return;
            SdkHttpPipelineEntry entry = registration.Entry;
            entry.Holders--;
            if (failure is not null)
                entry.Failures.Add((client, failure));
            StartUnusedRetirement(entry);
        }
    }

    /// <summary>
    /// Record one sibling transport failure observed during transfer.
    /// </summary>
    internal void RecordFailure(SdkHttpPipelineEntry entry, object resource, Exception failure)
    {
        lock (_gate) entry.Failures.Add((resource, failure));
    }

    /// <summary>
    /// Mark a generation expired and begin unused retirement when no holder exists.
    /// </summary>
    internal void Expire(SdkHttpPipelineEntry entry)
    {
        lock (_gate)
        {
            entry.Expired = true;
            // Collected clients are reconciled first so their holders do not keep the expired
            // generation alive.
            ReconcileClients();
            StartUnusedRetirement(entry);
            UpdateCleanupTimer();
        }
    }

    /// <summary>
    /// Drop registrations whose outer client was collected without being disposed and
    /// release the pipeline reference each of them held.
    /// </summary>
    private void ReconcileClients()
    {
        foreach (SdkHttpClientRegistration registration in _clients.ToArray())
        {
            if (registration.Client.TryGetTarget(out _)) continue;
            _clients.Remove(registration);
            registration.Entry.Holders--;
            StartUnusedRetirement(registration.Entry);
        }
    }

    /// <summary>
    /// Start background cleanup for an expired generation that no longer has holders.
    /// </summary>
    /// <param name="entry">Entry to schedule retirement for.</param>
    private void StartUnusedRetirement(SdkHttpPipelineEntry entry)
    {
        if (entry.Expired && entry.Holders == 0)
            entry.Cleanup ??= Task.Run(() => CleanupEntryAsync(entry));
    }

    /// <summary>
    /// Runs background cleanup for one generation and removes it from the pool once released.
    /// </summary>
    /// <param name="entry">Entry whose scheduled cleanup should run.</param>
    private async Task CleanupEntryAsync(SdkHttpPipelineEntry entry)
    {
        try
        {
            await entry.CleanupAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // An entry whose cleanup failed stays in _entries and keeps the sweep timer alive;
                // only released entries leave the pool.
                if (entry.Released)
                {
                    _entries.Remove(entry);
                    // The name mapping is removed only if it still points to this entry, leaving
                    // any newer generation in place.
                    foreach (string name in _active.Where(pair => ReferenceEquals(pair.Value, entry))
                        .Select(pair => pair.Key).ToArray())
                        _active.Remove(name);
                }
                UpdateCleanupTimer();
            }
        }
    }

    /// <summary>
    /// Refreshes the periodic cleanup timer based on expiry state.
    /// </summary>
    private void UpdateCleanupTimer()
    {
        // The timer runs only while some expired generation has unfinished or unstarted cleanup,
        // and never after teardown starts.
        bool needed = !_releaseStarted && _entries.Any(entry => entry.Expired
            && entry.Cleanup?.IsCompleted != true);
        if (needed && _cleanupTimer is null)
            _cleanupTimer = _clock!.CreateTimer(_ => SweepClients(), null,
                CleanupInterval, CleanupInterval);
        else if (!needed && _cleanupTimer is { } timer)
        {
            _cleanupTimer = null;
            // Timer disposal runs off the lock because disposing can wait for a running callback
            // that itself takes this lock.
            _cleanupTimers.Add((timer, Task.Run(async () => await timer.DisposeAsync().ConfigureAwait(false))));
        }
        // Faulted disposals stay in the list so teardown rethrows their failures.
        _cleanupTimers.RemoveAll(item => item.Task.IsCompletedSuccessfully);
    }

    /// <summary>
    /// Periodic sweep to scrub disposed outer client wrappers.
    /// </summary>
    private void SweepClients()
    {
        LlmOperationLifetime.Lease? sweep;
        try
        {
            // A sweep that fires after retirement begins simply exits.
            sweep = _lifetime.Enter();
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        using (sweep)
            lock (_gate)
            {
                ReconcileClients();
                UpdateCleanupTimer();
            }
    }

    /// <summary>
    /// Async retirement flow. Stops the cleanup timer, awaits pending timer disposals,
    /// disposes clients, then awaits each generation's cleanup before releasing pipeline state.
    /// </summary>
    private async Task ReleaseAsync()
    {
        SdkHttpClientLease[] clients;
        SdkHttpPipelineEntry[] entries;
        Task[] cleanupTimers;
        lock (_gate)
        {
            // Set first so UpdateCleanupTimer retires the sweep timer and no callback recreates
            // it.
            _releaseStarted = true;
            UpdateCleanupTimer();
            ReconcileClients();
            clients = _clients
                .Select(registration =>
                    registration.Client.TryGetTarget(out SdkHttpClientLease? client) ? client : null)
                .OfType<SdkHttpClientLease>()
                .ToArray();
            entries = _entries.ToArray();
            cleanupTimers = _cleanupTimers.Select(item => item.Task).ToArray();
            // Cleared so nothing newly resolves a name to an old generation during teardown.
            _active.Clear();
        }

        var errors = new List<Exception>();
        foreach (Task cleanupTimer in cleanupTimers)
        {
            try { await cleanupTimer.ConfigureAwait(false); }
            catch (Exception failure) { errors.Add(failure); }
        }
        // Clients are disposed before entries are cleaned so their holders drop; entries still
        // held by sends are waited on through the lifetime.
        foreach (SdkHttpClientLease client in clients)
        {
            try { ((HttpClient)client).Dispose(); }
            catch (Exception) { /* Outer disposal cannot strand resources; continue teardown. */ }
        }
        foreach (SdkHttpPipelineEntry entry in entries)
        {
            Task cleanup;
            lock (_gate)
                cleanup = entry.Cleanup ??= Task.Run(() => CleanupEntryAsync(entry));
            try { await cleanup.ConfigureAwait(false); }
            catch (Exception failure) { errors.Add(failure); }
        }
        lock (_gate)
        {
            _clients.Clear();
            _cleanupTimers.RemoveAll(item => item.Task.IsCompletedSuccessfully);
            // Unreleased entries remain referenced so their stranded resources are not forgotten.
            _entries.RemoveWhere(entry => entry.Released);
            _services = null;
            _options = null;
            _filters = null;
            _clock = null;
            _configuration!.Detach();
            _configuration = null;
        }
        ThrowFailures(errors);
    }

    /// <summary>
    /// Normalizes multi-failure results to <see cref="ExceptionDispatchInfo"/> or
    /// <see cref="AggregateException"/>.
    /// </summary>
    internal static void ThrowFailures(IReadOnlyList<Exception> failures)
    {
        // A single failure is rethrown with its original stack trace; zero failures return
        // normally.
        if (failures.Count == 1)
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1)
            throw new AggregateException(failures);
    }

    /// <inheritdoc />
    public void Dispose() => _lifetime.RetireAsync(ReleaseAsync).GetAwaiter().GetResult();

    /// <inheritdoc />
    public ValueTask DisposeAsync() => new(_lifetime.RetireAsync(ReleaseAsync));
}
