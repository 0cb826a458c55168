using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

/// <summary>Options for an HTTP client created by a provider.</summary>
/// <param name="UseCookies">Whether the client retains cookies between requests.</param>
/// <param name="Timeout">The client's default timeout, or <c>null</c> to keep the provider default.</param>
/// <param name="ClientCertificates">Client certificates offered to the target's TLS server, or <c>null</c> for none.</param>
/// <param name="Account">The host-owned OAuth account identity whose token credentials receive bearer authorization, or <c>null</c> for the provider's default account.</param>
public sealed record WebClientOptions(
    bool UseCookies = false,
    TimeSpan? Timeout = null,
    IReadOnlyList<WebClientCertificate>? ClientCertificates = null,
    OAuthAccount? Account = null);

/// <summary>The host-owned identity whose OAuth sign-in credentials a token credential reads.</summary>
/// <param name="Key">The credential key under which the host stored the account.</param>
/// <param name="ProjectId">The project whose store holds the account, or <c>null</c> for an account not scoped to one project.</param>
public sealed record OAuthAccount(string Key, Guid? ProjectId = null);

/// <summary>Sign-in has not completed for the configured OAuth account, and the host has not prepared it.</summary>
/// <remarks>Carries no details of who the account is, whether it exists, or what it is: the host may keep one account per owner, and distinguishing them here must not divulge the host's user data.</remarks>
public sealed class OAuthSignInRequiredException : Exception
{
    /// <summary>Creates the exception with an opaque reason.</summary>
    /// <param name="message">What stopped the container.</param>
    public OAuthSignInRequiredException(string message) : base(message)
    {
    }
}

/// <summary>A DER-encoded X.509 certificate with its private key, in PKCS#12 form.</summary>
/// <param name="Pkcs12Bytes">PKCS#12 data containing the certificate and its matching private key.</param>
/// <param name="Password">The password of the <paramref name="Pkcs12Bytes"/> container.</param>
public sealed record WebClientCertificate(ReadOnlyMemory<byte> Pkcs12Bytes, string? Password = null);
