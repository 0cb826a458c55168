using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.OAuth;

public sealed partial class BrokerAccount
{
    /// <summary>
    /// A client for the configured broker and a live broker session. The held session is reused
    /// until <see cref="RenewMargin"/> before it expires; after that it is renewed from the account
    /// credential kept in SecureStore. Without a broker, a credential or an active account this
    /// throws <see cref="BrokerSignInRequiredException"/>.
    /// </summary>
    public async Task<(BrokerClient Client, string Session)> GetSessionAsync(CancellationToken cancellationToken = default)
    {
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false) ?? throw SignInRequired();
        var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (session is { } held && held.Broker == broker && time.GetUtcNow() < held.Expires - RenewMargin)
            {
                return (client, held.Token);
            }

            session = null;
            var refresh = await credentials.GetAsync(RefreshName(broker), cancellationToken).ConfigureAwait(false)
                ?? throw SignInRequired();
            AuthTokenResponse reply;
            try
            {
                reply = await client.RefreshSessionAsync(refresh, cancellationToken).ConfigureAwait(false);
            }
            catch (BrokerException exception) when (exception.Error == BrokerErrors.BrokerSignInRequired)
            {
                throw SignInRequired();
            }

            if (reply is not { AccountStatus: AccountStatus.Active, BrokerSession: not null })
            {
                throw SignInRequired();
            }

            if (reply.RefreshToken is not null)
            {
                await credentials.SetAsync(RefreshName(broker), reply.RefreshToken, cancellationToken).ConfigureAwait(false);
            }

            session = new Session(broker, reply.BrokerSession, time.GetUtcNow().AddSeconds(reply.ExpiresIn ?? 3600));
            return (client, session.Token);
        }
        finally
        {
            gate.Release();
        }
    }
}
