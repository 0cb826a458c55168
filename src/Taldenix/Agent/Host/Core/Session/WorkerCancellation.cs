namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns a token source whose cancellation is requested at most once and disposed only after its
/// callbacks finish.
/// </summary>
internal sealed class WorkerCancellation : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly CancellationTokenSource source = new();
    private Task? callbacks;
    private Task? retirement;

    internal WorkerCancellation()
    {
        Token = source.Token;
    }

    internal CancellationToken Token { get; }

    // One idempotent, non-synchronous request is started only while a concurrent dispose
    // cannot be racing it.
    internal Task CancelAsync()
    {
        // Once retirement has begun, cancellation is skipped, so CancelAsync never runs on a
        // disposed source.
        lock (gate)
            if (retirement is not null)
                return Task.CompletedTask;
            else
                return callbacks ??= source.CancelAsync();
    }

    // Wait until this owner's exact cancellation callback invocation completes before
    // disposing the source. Source.Dispose deliberately does not wait for pending callbacks.
    public ValueTask DisposeAsync()
    {
        lock (gate)
            return new(retirement ??= RetireCoreAsync());
    }

    /// <summary>
    /// Disposing before any cancel was requested just disposes the source.
    /// </summary>
    private async Task RetireCoreAsync()
    {
        await SessionManager.ObserveCancellationAsync(callbacks ?? Task.CompletedTask).ConfigureAwait(false);
        source.Dispose();
    }
}
