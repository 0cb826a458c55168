/*
 * Authenticator contracts keyed by transport: the base ensures a credential is fresh, and two
 * extensions add browser-code and device-code sign-in.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAuthenticator
{
    LlmTransport Transport { get; }

    Task<LlmCredential> EnsureFreshAsync(
        LlmCredential credential,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Start is synchronous and returns a session; CompleteAsync finishes it with an optional code and
/// state.
/// </summary>
public interface ILlmBrowserLogin : ILlmAuthenticator
{
    LlmAuthorizationSession Start();

    Task<LlmCredential> CompleteAsync(
        LlmAuthorizationSession session,
        string? code,
        string? state,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// StartAsync yields a device code; CompleteAsync exchanges a device auth id and user code for a
/// credential.
/// </summary>
public interface ILlmDeviceLogin : ILlmAuthenticator
{
    Task<LlmDeviceCode> StartAsync(
        CancellationToken cancellationToken = default);

    Task<LlmCredential> CompleteAsync(
        string deviceAuthId,
        string userCode,
        CancellationToken cancellationToken = default);
}
