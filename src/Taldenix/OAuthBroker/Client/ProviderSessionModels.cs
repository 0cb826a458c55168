using System.Collections.Generic;

namespace Taldenix.OAuthBroker.Client;

/// <summary>
/// Relay request body. PKCE is mandatory: <see cref="CodeChallenge"/> is the RFC 7636 S256
/// challenge the caller generated; the broker never sees the verifier.
/// </summary>
public sealed record ProviderSessionRequest(
    string Provider,
    string ApplicationId,
    IReadOnlyList<string> Scopes,
    string Redirect,
    string State,
    string CodeChallenge,
    bool Relay = false);

/// <summary>
/// Composed-flow request: derive the authorize URL. No provider is chosen here —
/// provider selection happens on the provider-agnostic consent page, which the caller directs the
/// user's browser to.
/// </summary>
public sealed record ComposedSessionRequest(string ApplicationId, string State);

/// <summary>
/// Composed-flow response. Direct the user's browser to <see cref="RedirectUri"/> (the authorize
/// URL), then read the handoff from the relay. <see cref="RelayId"/> is the relay id whose socket
/// the <c>relay=true</c> authorize request attaches to — NOT the authorize <c>state</c>.
/// </summary>
public sealed record ComposedSessionResponse(string RedirectUri, string AuthorizeState, string RelayId);

/// <summary>Ask the broker for the claimed result of a previous <c>relay=true</c> session.</summary>
public sealed record ProviderRelayRequest(string RelayId);

/// <summary>
/// The broker's reply for a claimed relay session. <c>Handoff</c> is the relay fragment to return
/// to the callback application; <c>Error</c> or <c>State</c> is set when the provider consent
/// ended without a code. When present, <c>Code</c> carries the authorization code and
/// <c>Issuer</c> the RFC 9207 issuer identifier; both default to <c>null</c>.
/// </summary>
public sealed record ProviderRelayResponse(
    string Handoff,
    string Error,
    string State,
    string? Code = null,
    string? Issuer = null);
