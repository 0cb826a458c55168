using System.Collections.Generic;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Asks the account holder's provider plugin to exchange a handoff for credentials.</summary>
public sealed record ProviderTokenRequest(string Handoff, string CodeVerifier);

/// <summary>Credentials minted by a provider plugin for one grant.</summary>
public sealed record ProviderTokenResponse(
    string GrantId,
    string AccessToken,
    string? RefreshToken,
    int? ExpiresIn,
    string? Scope);

/// <summary>Asks a provider plugin to refresh a grant's access token.</summary>
public sealed record ProviderRefreshRequest(string GrantId, string RefreshToken);

/// <summary>Asks a provider plugin to revoke a grant with its authorization server.</summary>
public sealed record ProviderRevokeRequest(string GrantId, string Token);

/// <summary>One provider as a plugin offers it: its definition and this host's scope requests.</summary>
public sealed record PluginProviderInfo(
    string Id,
    string DisplayName,
    string AuthorizeUrl,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<string> ApiHosts,
    bool Revocable,
    string? AccountsPageUrl);

/// <summary>The providers a plugin offers, each with its host scope requests applied.</summary>
public sealed record PluginProvidersResponse(IReadOnlyList<PluginProviderInfo> Providers);
