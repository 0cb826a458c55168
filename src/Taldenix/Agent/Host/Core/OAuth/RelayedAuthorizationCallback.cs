using System.Security.Cryptography;
using System.Text;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// The consumer side of a sign-in shown on another device: a relay slot and one
/// collection's patience. The provider's redirect never reaches this machine, so nothing here binds an address.
/// </summary>
internal sealed class RelayedAuthorizationCallback : IAuthorizationCallbackLease
{
	private readonly BrokerClient client;
	private readonly string session;
	private readonly string relayId;
	private readonly string expectedState;
	private readonly string? expectedIssuer;
	private readonly CancellationTokenSource lifetime;
	private int disposed;

	private RelayedAuthorizationCallback(
		BrokerClient client,
		string session,
		string relayId,
		Uri? redirect,
		string? state,
		string expectedState,
		string? expectedIssuer,
		TimeSpan deadline)
	{
		this.client = client;
		this.session = session;
		this.relayId = relayId;
		this.expectedState = expectedState;
		this.expectedIssuer = expectedIssuer;
		RedirectUri = redirect;
		State = state;
		// The deadline starts counting at construction, not at WaitAsync, so a slow caller loses
		// that time from its wait.
		lifetime = new CancellationTokenSource(deadline);
	}

	/// <summary>The broker composed the request: its own redirect and state travel back in the slot.</summary>
	internal static RelayedAuthorizationCallback Composed(BrokerClient client, string session, ComposedSessionResponse started, AuthorizationCallbackOptions options) =>
		new(client, session, started.RelayId, new Uri(started.RedirectUri, UriKind.Absolute), started.AuthorizeState, options.ExpectedState, options.ExpectedIssuer, options.Deadline);

	/// <summary>
	/// The broker composed the request and holds the provider's own secret, so the redirect belongs to it
	/// and only the expected state is the Host's to verify here.
	/// </summary>
	internal static RelayedAuthorizationCallback BrokerComposed(BrokerClient client, string session, string relayId, string expectedState, TimeSpan deadline) =>
		new(client, session, relayId, null, null, expectedState, null, deadline);

	/// <summary>
	/// Null in the BrokerComposed form; reading the property then throws rather than returning an
	/// address this machine would never be redirected to.
	/// </summary>
	public Uri RedirectUri => field ?? throw BrokerComposedRequest();

	public string State => field ?? throw BrokerComposedRequest();

	public async Task<AuthorizationCallbackResult> WaitAsync(CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
		// Collection stops at the earlier of the lease deadline, the caller's cancellation or
		// disposal.
		using var collecting = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
		var outcome = await BrokerRelay.CollectAsync(client, session, relayId, collecting.Token).ConfigureAwait(false);

		// The broker refuses to redeem a response that is not for this session, but the slot is named by the broker:
		// verify the state as every platform path does before anything downstream sees it.
		if (outcome.State is null || !CryptographicOperations.FixedTimeEquals(
			Encoding.UTF8.GetBytes(outcome.State), Encoding.UTF8.GetBytes(expectedState)))
		{
			throw new InvalidOperationException("The broker returned the outcome of another sign-in.");
		}

		// The issuer is checked only when one is expected, and that happens only in the Composed
		// form.
		if (expectedIssuer is not null && outcome.Issuer != expectedIssuer)
		{
			throw new InvalidOperationException("The sign-in's response came from another issuer.");
		}

		// The broker's exchange is done: the code only returns the proof to this machine.
		return new AuthorizationCallbackResult(outcome.Handoff ?? outcome.Code, outcome.Error, outcome.Issuer);
	}

	public async ValueTask DisposeAsync()
	{
		// The exchange lets only the first caller cancel and dispose the source, so repeated or
		// concurrent disposal does nothing.
		if (Interlocked.Exchange(ref disposed, 1) != 0)
		{
			return;
		}

		await lifetime.CancelAsync().ConfigureAwait(false);
		lifetime.Dispose();
	}

	private static InvalidOperationException BrokerComposedRequest() => new(
		"The broker composed this sign-in's authorization request, so its redirect and state are the broker's own.");
}
