using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Runs a provider grant from session start to credential redemption inside one plugin.</summary>
public sealed class BrokerSignIn
{
    private readonly BrokerClient _client;
    private readonly IBrowserLauncher _browser;
    private readonly ISignInCallbackFactory _callbacks;

    /// <summary>Creates the plugin sign-in coordinator around existing boundary implementations.</summary>
    public BrokerSignIn(BrokerClient client, IBrowserLauncher browser, ISignInCallbackFactory callbacks)
    {
        _client = client;
        _browser = browser;
        _callbacks = callbacks;
    }

    /// <summary>Completes browser authorization and redeems its handoff without a web service.</summary>
    /// <param name="providerId">Provider known by the plugin and broker deployment.</param>
    /// <param name="applicationId">Application context supplied by the plugin boundary.</param>
    /// <param name="purpose">Provider grant purpose supplied by the plugin boundary.</param>
    /// <param name="cancellationToken">Stops waiting for the browser reply or broker request.</param>
    /// <returns>Credentials minted through this grant's provider scheme.</returns>
    public async Task<AuthTokenResponse> SignInAsync(string providerId,
        string applicationId,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // The verifier stays in this method and is sent only at redemption; the session request
        // carries just its S256 challenge.
        var verifier = Pkce.CreateVerifier();
        // A fresh state per call means a reply left over from another sign-in fails the state
        // check below.
        var state = Pkce.CreateState();
        // The callback listener is ready before the browser opens.
        await using var callback = await _callbacks.CreateAsync(state, cancellationToken).ConfigureAwait(false);
        // The redirect address comes from the receiver, so the session is started only after the
        // receiver exists.
        var session = await _client.StartSessionAsync(new AuthSessionRequest(
            providerId,
            applicationId,
            purpose,
            callback.RedirectUri.AbsoluteUri,
            state,
            Pkce.Challenge(verifier)), cancellationToken).ConfigureAwait(false);
        // The provider's approval screen is the only required interaction.
        await _browser.OpenAsync(new Uri(session.AuthorizeUrl), cancellationToken).ConfigureAwait(false);
        // The reply's query values come back as a dictionary; a missing state reads as null and
        // fails the fixed-time comparison.
        var reply = await callback.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Equality with the state this object generated proves the reply belongs to this request.
        if (!Pkce.FixedEquals(reply.GetValueOrDefault("state"), state))
        {
            throw new BrokerException("invalid_state", "The sign-in reply does not belong to this sign-in.",
                System.Net.HttpStatusCode.BadRequest);
        }
        // A returned error means no handoff exists to redeem.
        if (reply.TryGetValue("error", out var error) && error.Length > 0)
        {
            // The provider's error string becomes the exception code, so callers see the
            // provider's reason and not a generic one.
            throw new BrokerException(error, "The sign-in did not complete.",
                System.Net.HttpStatusCode.BadRequest);
        }
        // An empty code is rejected as well as a missing one, since redeeming it could only fail
        // at the broker.
        if (!reply.TryGetValue("code", out var handoff) || handoff.Length == 0)
        {
            throw new BrokerException("invalid_handoff", "The sign-in reply has no handoff.",
                System.Net.HttpStatusCode.BadRequest);
        }
        // The verifier proves this plugin started the request that minted this handoff.
        return await _client.RedeemAsync(new AuthTokenRequest(handoff, verifier), cancellationToken)
            .ConfigureAwait(false);
    }
}
