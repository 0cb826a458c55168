using System;

namespace Taldenix.Agent.Sdk;

/// <summary>Where and how the host should wait for an OAuth callback.</summary>
/// <param name="Deadline">How long the host must keep the callback available.</param>
/// <param name="ExpectedState">The state parameter that distinguishes the intended callback.</param>
/// <param name="Elsewhere">Whether the page the browser opens waits on that machine rather than in the container.</param>
/// <param name="Path">The HTTP path the provider registered with the authorization server.</param>
/// <param name="RequiredPort">The fixed port the provider registered; <c>null</c> lets the host choose.</param>
/// <param name="UseIPv6">Whether to listen on IPv6 loopback instead of IPv4 loopback.</param>
/// <param name="ExpectedIssuer">The authorization server whose redirect is accepted, or <c>null</c> to accept a redirect without naming its issuer.</param>
public sealed record AuthorizationCallbackOptions(
    TimeSpan Deadline,
    string ExpectedState,
    bool Elsewhere = false,
    string Path = AuthorizationCallbackOptions.DefaultPath,
    int? RequiredPort = null,
    bool UseIPv6 = false,
    string? ExpectedIssuer = null)
{
    /// <summary>The conventional callback path for agent credentials.</summary>
    public const string DefaultPath = "/oauth/callback";
}

/// <summary>The authorization code and server identity delivered to a callback.</summary>
/// <param name="Code">The authorization code, or <c>null</c> when the provider asked the browser to describe an error.</param>
/// <param name="Error">The provider's error code, or <c>null</c> for a successful callback.</param>
/// <param name="Issuer">The RFC 9207 issuer identifier the provider declared, or <c>null</c> when it sent none.</param>
public sealed record AuthorizationCallbackResult(string? Code, string? Error, string? Issuer);
