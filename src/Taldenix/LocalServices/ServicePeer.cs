using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>An authenticated one-connection peer after OS peer validation and Hello/Welcome.</summary>
public sealed class ServicePeer : IAsyncDisposable
{
    /// <summary>
    /// Takes ownership of the stream; disposing the peer disposes it.
    /// </summary>
    internal ServicePeer(Stream stream, HelloMessage hello, WelcomeMessage welcome)
    {
        Stream = stream;
        Hello = hello;
        Welcome = welcome;
    }

    public Stream Stream { get; }
    public HelloMessage Hello { get; }
    public WelcomeMessage Welcome { get; }
    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}

/// <summary>A wire-v1 protocol or startup failure with a fixed nonsensitive operator classification.</summary>
public sealed class ServiceProtocolException : IOException
{
    /// <summary>
    /// The public message carries only the code, so no sensitive detail reaches the text.
    /// </summary>
    public ServiceProtocolException(ServiceErrorCode code)
        : this(code, $"Local service protocol failed: {code}.") { }

    /// <summary>
    /// Carries the code and the message of an error a service reported.
    /// </summary>
    public ServiceProtocolException(ServiceError error)
        : this(error.Code, error.Message ?? $"Local service protocol failed: {error.Code}.") { }

    internal ServiceProtocolException(ServiceErrorCode code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public ServiceErrorCode Code { get; }
    /// <summary>
    /// Set only for failures raised during startup; null otherwise.
    /// </summary>
    public ServiceStartupFailure? StartupFailure { get; init; }
}
