/*
 * Declares a three-valued consent state, with Undecided at 0 as the default, and an
 * IAsyncDisposable observer that reads a ConsentSnapshot and subscribes to snapshot updates.
 */
namespace Taldenix.Agent.Sdk;

/// <summary>Recorded consent state.</summary>
public enum ConsentState
{
    Undecided,
    Granted,
    Declined,
}

/// <summary>Observes consent for one subject.</summary>
public interface IConsentObservation : IAsyncDisposable
{
    Task<ConsentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeAsync(Func<ConsentSnapshot, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}
