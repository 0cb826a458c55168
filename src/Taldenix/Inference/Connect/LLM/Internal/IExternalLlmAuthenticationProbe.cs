/*
 * Internal contract that checks a connection's external authentication and returns an
 * ExternalAuthenticationState.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

internal interface IExternalLlmAuthenticationProbe
{
    Task<ExternalAuthenticationState> CheckAuthenticationAsync(
        LlmConnection connection,
        CancellationToken cancellationToken = default);
}
