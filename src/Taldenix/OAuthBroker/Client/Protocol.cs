using System.Text.Json.Serialization;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Response body for starting a browser sign-in session.</summary>
public sealed record AuthSessionResponse(
    string AuthorizeUrl,
    string? RelayId = null);

/// <summary>Request body for exchanging a handoff for a session.</summary>
public sealed record AuthTokenRequest(
    string Handoff,
    string AppCodeVerifier);

/// <summary>Response body from exchanging a handoff for a session.</summary>
public sealed record AuthTokenResponse(
    string AccountId,
    AccountStatus AccountStatus,
    string BrokerSession,
    int? ExpiresIn,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RefreshToken = null);

/// <summary>Request body for a native provider sign-in.</summary>
public sealed record NativeSignInRequest(
    string ProviderId,
    string ApplicationId,
    string IdentityToken,
    string Nonce);

/// <summary>Request body for starting a device sign-in.</summary>
public sealed record DeviceSignInRequest(
    string ApplicationId,
    string Label);

/// <summary>Response body from starting a device sign-in.</summary>
public sealed record DeviceSignInResponse(
    string DeviceCode,
    string UserCode,
    int ExpiresIn,
    int Interval);

/// <summary>Request body for approving a device.</summary>
public sealed record DeviceApproveRequest(string UserCode);

/// <summary>Response body from approving a device.</summary>
public sealed record DeviceApproveResponse(string Label);

/// <summary>Request body for polling a device token.</summary>
public sealed record DeviceTokenRequest(string DeviceCode);
