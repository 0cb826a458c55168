using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// A tensor engine's view of the model store: the listing for its key and saved pack, raising a change notice whenever the host's catalog changes.
/// </summary>
internal sealed class EngineModelList : ITensorModelList, IAsyncDisposable
{
    private readonly TensorModelStore models;
    private readonly string modelStoreKey;
    private readonly TensorModelPackDefinition saved;
    private IAsyncDisposable? subscription;

    /// <summary>
    /// Kept private so every instance is made by CreateAsync and holds its subscription.
    /// </summary>
    private EngineModelList(TensorModelStore models, string modelStoreKey, TensorModelPackDefinition saved)
    {
        this.models = models;
        this.modelStoreKey = modelStoreKey;
        this.saved = saved;
    }

    public event EventHandler? Changed;

    /// <summary>Opens the view and subscribes it to the catalog's change notices.</summary>
    internal static async Task<EngineModelList> CreateAsync(TensorModelStore models, string modelStoreKey, TensorModelPackDefinition saved,
        Func<Func<CancellationToken, ValueTask>, CancellationToken, ValueTask<IAsyncDisposable>> subscribe, CancellationToken cancellationToken)
    {
        var list = new EngineModelList(models, modelStoreKey, saved);
        // The subscription is set only after construction, so a Changed notice can arrive only
        // once the view is fully built.
        list.subscription = await subscribe(list.OnChangedAsync, cancellationToken).ConfigureAwait(false);
        return list;
    }

    /// <summary>
    /// Each read asks the store afresh for this key and saved pack, so a caller sees the current
    /// listing after a change notice.
    /// </summary>
    public Task<TensorModelListing> ReadAsync(CancellationToken cancellationToken = default) =>
        this.models.ListingAsync(this.modelStoreKey, this.saved, cancellationToken);

    /// <summary>
    /// The exchange clears the subscription first, so repeated or concurrent disposal releases it
    /// only once.
    /// </summary>
    public ValueTask DisposeAsync() => Interlocked.Exchange(ref this.subscription, null)?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>
    /// Raises Changed with no payload; handlers call ReadAsync for the new listing.
    /// </summary>
    private ValueTask OnChangedAsync(CancellationToken cancellationToken)
    {
        this.Changed?.Invoke(this, EventArgs.Empty);
        return ValueTask.CompletedTask;
    }
}
