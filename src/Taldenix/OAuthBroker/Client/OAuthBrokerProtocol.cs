/*
 * Records mirroring the broker's JSON for identity providers and for starting sign-in sessions;
 * BrokerClient serializes and reads them with web defaults, so property names travel in camelCase.
 */
namespace Taldenix.OAuthBroker.Client;

#pragma warning disable CA1819 // protocol contracts use arrays to match the broker JSON
#pragma warning disable CA1056 // API URLs are strings by product contract
#pragma warning disable CA2227 // records expose array-backed protocol collections directly

public sealed record IdentityProviderInfo(string Id, string DisplayName);

public sealed record AuthProvidersResponse(
    string BrokerInstanceId,
    IReadOnlyList<IdentityProviderInfo> Providers);

/// <summary>
/// With web defaults, null AppState and AppCodeChallenge are written as JSON nulls rather than left
/// out.
/// </summary>
public sealed record AuthSessionRequest(
    string ProviderId,
    string ApplicationId,
    string Purpose,
    string Redirect,
    string? AppState,
    string? AppCodeChallenge);
