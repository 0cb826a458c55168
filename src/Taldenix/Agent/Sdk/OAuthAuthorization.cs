namespace Taldenix.Agent.Sdk;

/// <summary>Reserved local authorization callback.</summary>
public interface IAuthorizationCallbackLease : IAsyncDisposable
{
    /// <summary>
    /// The redirect address and State are fixed for as long as the lease is held; disposing the
    /// lease gives up the reserved callback.
    /// </summary>
    Uri RedirectUri { get; }

    string State { get; }

    /// <summary>
    /// Waits for the callback to arrive at RedirectUri; the token lets the caller stop waiting.
    /// </summary>
    Task<AuthorizationCallbackResult> WaitAsync(CancellationToken cancellationToken = default);
}

/// <summary>Presents an authorization URI.</summary>
public interface IAuthorizationPresenter
{
    /// <summary>
    /// The cancellation token is required here and has no default.
    /// </summary>
    Task PresentAsync(Uri authorize, CancellationToken cancellationToken);
}

/// <summary>Identity-pinned OAuth provider account.</summary>
public interface IPluginAccounts
{
    /// <summary>Gets the account's Core-owned status.</summary>
    /// <param name="account">OAuth account.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    Task<PluginAccountStatus> GetStatusAsync(OAuthAccount account, CancellationToken cancellationToken = default);

    /// <summary>Starts account sign-in.</summary>
    /// <param name="account">Account.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    Task SignInAsync(OAuthAccount account, CancellationToken cancellationToken = default);

    /// <summary>Signs out of the account.</summary>
    /// <param name="account">Account.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    Task SignOutAsync(OAuthAccount account, CancellationToken cancellationToken = default);

    /// <summary>Subscribes to account changes.</summary>
    /// <param name="account">Account.</param>
    /// <param name="changed">Change callback.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    ValueTask<IAsyncDisposable> SubscribeAsync(OAuthAccount account, Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken = default);
}
