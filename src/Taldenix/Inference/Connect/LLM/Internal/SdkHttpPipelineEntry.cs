using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Tracks one generation's pipeline shared invoker, holders, private cleanup timer,
/// captured failures, and cleanup task.
/// </summary>
internal sealed class SdkHttpPipelineEntry
{
    private readonly SdkHttpGenerationPool _owner;
    /// <summary>
    /// Separate lock because StartTimer runs outside the pool gate.
    /// </summary>
    private readonly Lock _timerGate = new();
    private ITimer? _timer;

    /// <summary>
    /// Create a new pipeline entry bound to the owning generation pool.
    /// </summary>
    /// <param name="owner">Owning generation pool and expiry coordinator.</param>
    public SdkHttpPipelineEntry(SdkHttpGenerationPool owner)
    {
        _owner = owner;
        Failures = new List<(object Resource, Exception Failure)>();
    }

    /// <summary>
    /// Lazy initializer that builds the handler chain exactly once for this
    /// generation. All subsequent callers share the same
    /// underlying handler graph to prevent duplicate initialization work across
    /// concurrent callers.
    /// </summary>
    internal Lazy<bool>? Initialization { get; set; }

    /// <summary>
    /// Service scope for this generation's pipeline.
    /// <c>null</c> while un-assigned at creation; populated by the generation
    /// pool after scope creation.
    /// </summary>
    internal IServiceScope? Scope { get; set; }

    /// <summary>
    /// Timer duration used for automatic expiration.
    /// </summary>
    internal TimeSpan Lifetime { get; set; }

    /// <summary>
    /// Underlying message handler for this generation.
    /// </summary>
    internal HttpMessageHandler? Handler { get; set; }

    /// <summary>
    /// Compiled invoker used for send operations through this generation.
    /// </summary>
    internal HttpMessageInvoker? Invoker { get; set; }

    /// <summary>
    /// Reference count of active operations and retained clients using this entry.
    /// </summary>
    internal int Holders { get; set; }

    /// <summary>
    /// Whether this generation is expired and scheduled for retirement.
    /// </summary>
    internal bool Expired { get; set; }

    /// <summary>
    /// Whether the generation's resources have been torn down and released.
    /// </summary>
    internal bool Released { get; private set; }

    /// <summary>
    /// Background task scheduled to clean up this generation.
    /// </summary>
    internal Task? Cleanup { get; set; }

    /// <summary>
    /// Aggregated transport failures captured against this generation.
    /// </summary>
    internal List<(object Resource, Exception Failure)> Failures { get; }

    /// <summary>
    /// Start the expiration timer for this generation entry if a finite lifetime is configured.
    /// </summary>
    /// <param name="clock">Provides current time for timer scheduling.</param>
    internal void StartTimer(TimeProvider clock)
    {
        lock (_timerGate)
            if (Lifetime != Timeout.InfiniteTimeSpan && _timer is null)
                _timer = clock.CreateTimer(
                    _ => _owner.Expire(this), null,
                    Lifetime, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Dispose of the service scope (if any).
    /// </summary>
    internal async Task DisposeScopeAsync()
    {
        if (Scope is IAsyncDisposable asyncScope)
            await asyncScope.DisposeAsync().ConfigureAwait(false);
        else Scope?.Dispose();
        // Cleared so a second call is a no-op.
        Scope = null;
    }

    /// <summary>
    /// Retire the expired generation; dispose timer + handler, collect any
    /// residual failures (which merge into an aggregate for the caller to rethrow).
    /// </summary>
    internal async Task CleanupAsync()
    {
        // Failures recorded earlier are reported again on every cleanup attempt.
        var errors = Failures.Select(failure => failure.Failure).ToList();
        if (_timer is { } timer)
            try { await timer.DisposeAsync().ConfigureAwait(false); _timer = null; }
            catch (Exception error) { errors.Add(error); }
        // Any recorded failure means some resource may still use the handler or scope, so both are
        // left in place and the entry stays unreleased.
        if (Failures.Count == 0)
        {
            bool resourcesReleased = false;
            // The handler is disposed before the invoker, which was built with disposeHandler
            // false, so the handler chain is disposed exactly once.
            try { Handler?.Dispose(); Handler = null; Invoker?.Dispose(); Invoker = null; resourcesReleased = true; }
            catch (Exception failure) { errors.Add(failure); }
            // The scope is disposed only after every handler that could resolve from it is gone.
            if (resourcesReleased)
                try { await DisposeScopeAsync().ConfigureAwait(false); }
                catch (Exception failure) { errors.Add(failure); }
        }
        // Released only when nothing failed; the pool keeps unreleased entries tracked.
        Released = errors.Count == 0;
        Initialization = null;
        SdkHttpGenerationPool.ThrowFailures(errors);
    }
}
