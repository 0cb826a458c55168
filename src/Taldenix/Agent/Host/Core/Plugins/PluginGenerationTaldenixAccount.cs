/*
 * Implements the SDK account interface for one plugin generation by resolving BrokerAccount from
 * the service provider on each call and turning its results into SDK types. Every broker call runs
 * inside a PluginOwnedOperation built from the generation and the caller's token, and the broker
 * receives that operation's token rather than the caller's. Sign-out, session retrieval, device
 * approval and session forgetting first call the administration gate's Require, while identity,
 * status and change subscription do not.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Sdk;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Exposes account identity while keeping broker session material host-owned.</summary>
internal sealed class PluginGenerationTaldenixAccount : ITaldenixAccount
{
    private IServiceProvider services;
    private PluginGenerationLifetime generation;
    private readonly PluginAdministrationGate administration;

    public PluginGenerationTaldenixAccount(
        IServiceProvider services,
        PluginGenerationLifetime generation,
        PluginAdministrationGate administration)
    {
        this.services = services;
        this.generation = generation;
        this.administration = administration;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Sign-out is limited to callers that pass the administration gate.
        this.administration.Require();
        // The operation is created only after the gate check, so a refused caller never opens one.
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        // The using declaration disposes the operation when the method ends, whether the broker
        // call completes or throws.
        await this.services.GetRequiredService<BrokerAccount>().SignOutAsync(operation.Token)
            .ConfigureAwait(false);
    }

    public async ValueTask<TaldenixAccountIdentity> RequireAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        var account = this.services.GetRequiredService<BrokerAccount>();
        // The cached view is read first, and RefreshViewAsync is called at most once.
        var snapshot = await account.GetViewAsync(operation.Token).ConfigureAwait(false);
        // An approved status without an account id triggers one refresh before giving up.
        if (snapshot.Status == BrokerAccountStatus.Approved && string.IsNullOrWhiteSpace(snapshot.AccountId))
            snapshot = await account.RefreshViewAsync(operation.Token).ConfigureAwait(false);
        // Anything other than approved with an id becomes the SDK's sign-in exception rather than
        // a broker type.
        if (snapshot.Status != BrokerAccountStatus.Approved || string.IsNullOrWhiteSpace(snapshot.AccountId))
            throw new OAuthSignInRequiredException(BrokerAccount.SignInRequired().Message);

        // GetLeftPart with Authority keeps the scheme, user info, host and port and drops the
        // path, query and fragment.
        return new(
            snapshot.Broker.GetLeftPart(UriPartial.Authority),
            snapshot.AccountId);
    }

    public async Task<TaldenixAccountStatus> ReadStatusAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        var snapshot = await this.services.GetRequiredService<BrokerAccount>().GetViewAsync(operation.Token)
            .ConfigureAwait(false);
        // Statuses the SDK lacks map to Unknown, so new broker states do not throw here.
        var state = snapshot.Status switch
        {
            BrokerAccountStatus.Pending => TaldenixAccountState.Pending,
            BrokerAccountStatus.Approved => TaldenixAccountState.Approved,
            BrokerAccountStatus.Disabled => TaldenixAccountState.Disabled,
            _ => TaldenixAccountState.SignedOut
        };
        // The account id is returned as the snapshot holds it, without the approved-and-non-blank
        // check that RequireAsync applies, so it may be blank in any state.
        return new(state, snapshot.AccountId);
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default)
    {
        // A null callback is rejected before the broker is resolved or any subscription exists.
        ArgumentNullException.ThrowIfNull(changed);
        // Resolved once here and captured by the subscribe lambda, so each change notification
        // uses this same instance.
        var account = this.services.GetRequiredService<BrokerAccount>();
        // The boolean payload is a placeholder; the plugin callback receives only the token.
        return await PluginSubscription<bool>.SubscribeAsync(
                this.generation,
                "TaldenixAccount.Changed",
                nameof(BrokerAccount),
                (wrapped, token) => account.SubscribeChangesAsync(changeToken => wrapped(true, changeToken), token),
                (_, token) => changed(token),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<TaldenixBrokerSession?> GetBrokerSessionAsync(
        CancellationToken cancellationToken = default)
    {
        // Session material is returned only to callers that pass the administration gate.
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        var account = this.services.GetRequiredService<BrokerAccount>();
        // Only the broker's sign-in exception is translated; cancellation and any other failure
        // propagate unchanged.
        try
        {
            var broker = await account.GetBrokerUrlAsync(operation.Token).ConfigureAwait(false);
            // The broker URL and the session come from two separate calls, and the first element
            // of the session tuple is discarded.
            var (_, session) = await account.GetSessionAsync(operation.Token).ConfigureAwait(false);
            return new(broker, session);
        }
        catch (BrokerSignInRequiredException exception)
        {
            // Broker sign-in errors are rethrown as the SDK type so plugins need no broker types.
            throw new OAuthSignInRequiredException(exception.Message);
        }
    }

    public async Task<string> ApproveDeviceSignInAsync(
        string userCode,
        CancellationToken cancellationToken = default)
    {
        // The code is validated before the gate, so a blank code throws ArgumentException even for
        // a caller the gate would refuse.
        ArgumentException.ThrowIfNullOrWhiteSpace(userCode);
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        try
        {
            return await this.services.GetRequiredService<BrokerAccount>()
                .ApproveDeviceAsync(userCode, operation.Token)
                .ConfigureAwait(false);
        }
        catch (BrokerSignInRequiredException exception)
        {
            // Only the message is carried over; the broker exception is not attached as an inner
            // exception.
            throw new OAuthSignInRequiredException(exception.Message);
        }
    }

    public async Task ForgetBrokerSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        // As with device approval, argument validation comes before the gate check.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        // There is no catch here, so a broker sign-in exception from ForgetSessionAsync reaches
        // the plugin as the broker type.
        await this.services.GetRequiredService<BrokerAccount>().ForgetSessionAsync(token, operation.Token)
            .ConfigureAwait(false);
    }
}
