/*
 * Turns a connection's stored credential into a Bearer authorization header, accepting only a
 * credential whose sole content is an OAuth access token. Require throws an
 * authentication-required failure when the check fails, and IsValid exposes the same check as a
 * boolean.
 */
using Taldenix.Inference.Common;
using System.Net.Http.Headers;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Validates the OAuth credential used by the Grok subscription path.</summary>
internal static class XaiAuthorization {
    internal static AuthenticationHeaderValue Require(LlmConnection connection) {
        if (!TryGet(LlmCredential.Parse(connection.Credential), out var header))
            throw new InferenceException(InferenceFailureCode.AuthenticationRequired, "Grok requires a valid OAuth credential.");
        return header;
    }
    internal static bool IsValid(LlmCredential credential) => TryGet(credential, out _);
    private static bool TryGet(LlmCredential credential, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out AuthenticationHeaderValue authorization) {
        authorization = null;
        // Any API key, other credential kind or secret header disqualifies the credential, so a
        // mixed credential is rejected rather than partly used.
        if (credential is null || !String.IsNullOrWhiteSpace(credential.ApiKey) || credential.Aws is not null || credential.Google is not null
            || credential.Azure is not null || credential.Copilot is not null || credential.CopilotRuntime is not null || credential.SecretHeaders.Count is not 0)
            return false;
        var token = credential.OAuth?.AccessToken;
        // A token containing whitespace is refused so the header value is a single unbroken
        // parameter.
        if (token is null || token.Length is 0 || token.Any(Char.IsWhiteSpace))
            return false;
        // Parsing must round-trip exactly: the parsed scheme and parameter have to equal the
        // input, so a token the parser would alter is refused.
        return AuthenticationHeaderValue.TryParse("Bearer " + token, out authorization)
            && authorization.Scheme == "Bearer" && authorization.Parameter == token;
    }
}
