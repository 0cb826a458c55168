/*
 * Runs login-shell PATH discovery at most once and shares its result: InitializeAsync starts it,
 * WaitAsync awaits it, and Completed exposes it once it has finished. A warning about an inherited
 * fallback can be claimed by one caller at a time.
 */
namespace Taldenix.Agent.Host.Core.Agent;

public sealed record ProcessPathResult(string Path, ProcessPathSource Source, string? FailureReason = null, string? Shell = null);

public sealed class ProcessPathEnvironment
{
    public const string UnsupportedPlatformReason = "unsupported platform";
    private readonly ILoginShellPathDiscovery discovery;
    private readonly Lock gate = new();
    private Task<ProcessPathResult>? operation;
    private ProcessPathResult? completed;
    private int warningClaimed;
    public ProcessPathEnvironment(ILoginShellPathDiscovery discovery) { this.discovery = discovery; }

    public ProcessPathResult? Completed => Volatile.Read(ref completed);
    public Task<ProcessPathResult> InitializeAsync(CancellationToken lifetimeToken)
    {
        // Later calls reuse the first operation and ignore their own token.
        lock (gate) operation ??= RunAsync(lifetimeToken);
        return operation;
    }
    public async Task<ProcessPathResult> WaitAsync(CancellationToken cancellationToken = default)
    {
        Task<ProcessPathResult> pending;
        lock (gate) pending = operation ?? throw new InvalidOperationException("Process PATH is not initialized.");
        // Cancelling here stops only this wait, not the shared discovery.
        return await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    public bool TryClaimWarning()
    {
        var value = Completed;
        // A claim succeeds only for an inherited fallback whose failure is not an unsupported
        // platform, and only while no claim is held.
        return value is { Source: ProcessPathSource.InheritedFallback, FailureReason: not UnsupportedPlatformReason }
            && Interlocked.CompareExchange(ref warningClaimed, 1, 0) == 0;
    }
    public void ReleaseWarningClaim() => Interlocked.Exchange(ref warningClaimed, 0);
    private async Task<ProcessPathResult> RunAsync(CancellationToken lifetimeToken)
    {
        var result = await discovery.DiscoverAsync(lifetimeToken).ConfigureAwait(false);
        Volatile.Write(ref completed, result);
        return result;
    }
}
