/*
 * Retries a call on a core service handle until it stops throwing CoreServiceUnavailableException.
 * Between attempts it waits until a change notification arrives or one second passes on the given
 * clock. Cancellation and any other exception end the loop.
 */
using System.Runtime.ExceptionServices;

namespace Taldenix.Agent.Host.Core.Plugins;

public static class CoreServiceWait
{
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(1);

    public static Task<TResult> InvokeAsync<T, TResult>(
        CoreServiceHandle<T> handle,
        IChangeNotifier publication,
        TimeProvider time,
        Func<T, CancellationToken, ValueTask<TResult>> call,
        CancellationToken cancellationToken) where T : class
    {
        ArgumentNullException.ThrowIfNull(handle);
        ArgumentNullException.ThrowIfNull(call);
        return WaitAsync(publication, time, () => handle.InvokeAsync(call, cancellationToken), cancellationToken);
    }

    private static async Task<TResult> WaitAsync<TResult>(
        IChangeNotifier publication,
        TimeProvider time,
        Func<ValueTask<TResult>> attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(time);
        while (true)
        {
            // Subscribing before each attempt means a change published while that attempt fails
            // still completes this source, so the wait that follows returns at once instead of
            // sleeping.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await using var subscription = await publication.SubscribeChangesAsync(_ =>
            {
                changed.TrySetResult();
                return ValueTask.CompletedTask;
            }, cancellationToken).ConfigureAwait(false);
            try { return await attempt().ConfigureAwait(false); }
            catch (CoreServiceUnavailableException) { }
            try
            {
                // The timeout is swallowed so the loop retries at least every RetryAfter even with
                // no notification, while cancellation still throws.
                await changed.Task.WaitAsync(RetryAfter, time, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }
    }
}
