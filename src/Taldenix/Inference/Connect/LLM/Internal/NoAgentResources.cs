/*
 * Serves an agent session that has no resources. The event feed yields nothing and ends on
 * Dispose, listing returns an empty set, reads report Unavailable, and stopping returns the status
 * fixed at construction.
 */
using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class NoAgentResources(LlmAgentResourceStopStatus stop) : IDisposable
{
    private LlmAgentResourceStopStatus _stop = stop;
    private readonly TaskCompletionSource _disposed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private int _observing;

    // At most one reader, enforced.
    public async IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A second concurrent reader throws. The flag is cleared in finally, so a later reader can
        // observe after the first ends or is cancelled.
        if (Interlocked.Exchange(ref _observing, 1) == 1)
            throw new InvalidOperationException(
                "The session feed has one reader at a time.");
        try
        {
            // Cancellation throws out of the enumerator; otherwise the feed completes empty once
            // disposed.
            await _disposed.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _observing, 0);
        }

        yield break;
    }

    public static Task<IReadOnlyList<LlmAgentResource>> GetAsync() =>
        Task.FromResult<IReadOnlyList<LlmAgentResource>>([]);

    public static Task<LlmAgentResourceOutput> ReadAsync() => Task.FromResult(
        new LlmAgentResourceOutput(
            LlmAgentResourceOutputStatus.Unavailable,
            ReadOnlyMemory<byte>.Empty,
            null,
            null,
            true));

    public Task<LlmAgentResourceStopStatus> StopAsync() => Task.FromResult(_stop);

    public void Dispose() => _disposed.TrySetResult();
}
