using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Subscribes to hosted values whose only contract is visible change.
/// </summary>
public interface IChangeNotifier
{
    /// <summary>
    /// The callback receives no value; subscribers re-read the changed value themselves.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);
}

/// <summary>A registered change interest.</summary>
public interface IChangeSubscription : IPluginRegistration, IAsyncDisposable
{
    /// <summary>
    /// Waits until a closed subscription has no callbacks left running.
    /// </summary>
    Task WaitForClosedDrainAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws when drain waiting is entered from within a callback, where it could otherwise never
    /// finish.
    /// </summary>
    void ThrowIfDrainReentrant();
}
