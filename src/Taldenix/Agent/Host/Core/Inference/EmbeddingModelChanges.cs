/*
 * Merges two change sources into one subscription: the inference view's own change publication,
 * and settings changes whose key is "inference.embedding". The engine relay is subscribed first
 * and the settings subscription second, and callers get one disposable that releases both. If the
 * second subscription fails, the first is disposed before the error propagates.
 */
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Publication covering engine reloads and the selected embedding model.</summary>
public sealed class EmbeddingModelChanges(IInferenceView inference, CoreSettings settings) : IChangeNotifier
{
    /// <inheritdoc />
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        IAsyncDisposable relay = await inference.Changes.SubscribeChangesAsync(callback, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Settings changes under any other key complete at once without invoking the callback.
            IChangeSubscription selection = await settings.SubscribeAsync((change, token) =>
                change.Key == "inference.embedding" ? callback(token) : ValueTask.CompletedTask,
                cancellationToken).ConfigureAwait(false);
            return new Both(relay, selection);
        }
        catch
        {
            // Without this, a failed settings subscription would leave the engine relay subscribed
            // with no handle to release it.
            await relay.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private sealed class Both(IAsyncDisposable first, IAsyncDisposable second) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The finally block still disposes the second subscription when disposing the first
            // throws.
            try { await first.DisposeAsync().ConfigureAwait(false); }
            finally { await second.DisposeAsync().ConfigureAwait(false); }
        }
    }
}
