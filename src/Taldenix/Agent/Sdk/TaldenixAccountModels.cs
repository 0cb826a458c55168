namespace Taldenix.Agent.Sdk;

/// <summary>Shared-account readiness state.</summary>
public enum TaldenixAccountState
{
    /// <summary>No approved session is available.</summary>
    SignedOut,

    /// <summary>Device code is pending administrative approval.</summary>
    Pending,

    /// <summary>Session is approved and usable.</summary>
    Approved,

    /// <summary>Core disabled the account.</summary>
    Disabled,
}

/// <summary>Shared account.</summary>
public interface ITaldenixAccount
{
    Task SignOutAsync(CancellationToken cancellationToken = default);

    ValueTask<TaldenixAccountIdentity> RequireAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Status is read on demand. The subscription callback below carries no state, so read status
    /// again after it fires.
    /// </summary>
    Task<TaldenixAccountStatus> ReadStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This subscription returns a plain IAsyncDisposable, not an IPluginRegistration; disposing it
    /// is the way to stop receiving changes.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken = default);

    Task<TaldenixBrokerSession> GetBrokerSessionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The broker session to forget is identified by its token string.
    /// </summary>
    Task ForgetBrokerSessionAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is returned as a string.
    /// </summary>
    Task<string> ApproveDeviceSignInAsync(string userCode, CancellationToken cancellationToken = default);
}
