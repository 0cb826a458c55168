using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// The presenter service of a headless Host: authorization happens on
/// the user's own device, whose browser carries the session this Host cannot open, so the request
/// is held by the broker and its outcome is relayed back to this machine instead of arriving on a loopback
/// port. The surface of the platform Hosts is preserved exactly: a plugin's code does not know which it has.
/// </summary>
internal sealed class RelayedCallbacks(BrokerAccount broker)
{
	internal async Task<IAuthorizationCallbackLease> CreateAsync(AuthorizationCallbackOptions options, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentException.ThrowIfNullOrWhiteSpace(options.ExpectedState);
		// For example, a zero or negative deadline, or 31 minutes, is rejected before any broker
		// session is requested.
		if (options.Deadline <= TimeSpan.Zero || options.Deadline > TimeSpan.FromMinutes(30))
		{
			throw new ArgumentOutOfRangeException(nameof(options), "The callback deadline must be positive and at most 30 minutes.");
		}

		// A sign-in that returns to THIS machine still has the setup's own address, not the broker's relay: the
		// request targets are disjoint, because the two kinds of listener answer different ones. And the broker's
		// single registered redirect path is its own, not something a platform request chose for a loopback
		// listener — a different path, port or address family cannot be served by the relay.
		if (options.Path != "/oauth/callback" || options.RequiredPort is not null || options.UseIPv6)
		{
			throw new ArgumentException(
				"A sign-in shown on another device returns to the broker's one address, which has no loopback path, port or address family.",
				nameof(options));
		}

		BrokerClient client;
		string session;
		try
		{
			(client, session) = await broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (BrokerSignInRequiredException signInRequired)
		{
			// A headless Host cannot sign in here, so its broker session must already exist.
			throw new InvalidOperationException("A sign-in shown on another device needs this Harness signed in to its Taldenix account.", signInRequired);
		}

		// The Host composes nothing and holds no client secret: the broker does, from the issuer's own metadata and
		// its operator-registered client, and the sign-in's authorization request is then exactly what any
		// first-party client of that broker would send.
		var started = await client.StartComposedSessionAsync(session, new ComposedSessionRequest("agent-ds", options.ExpectedState), cancellationToken)
			.ConfigureAwait(false);
		return RelayedAuthorizationCallback.Composed(client, session, started, options);
	}
}
