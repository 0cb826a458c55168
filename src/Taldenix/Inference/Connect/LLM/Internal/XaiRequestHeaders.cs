/*
 * Prepares HTTP requests for the subscription proxy endpoint. Apply validates the connection's
 * transport and endpoint and builds the OAuth Bearer header. It then adds the shared provider
 * headers, then the proxy's fixed client headers and an Accept type chosen by whether the response
 * streams. ApplyAccount is separate and adds account and email headers from the OAuth credential
 * when they are present.
 */
using System.Net.Http.Headers;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Provides the fixed and installation-local Grok subscription terminal headers.</summary>
internal static class XaiRequestHeaders {
    internal const string SubscriptionEndpoint = "https://cli-chat-proxy.grok.com/v1";
    internal const string ClientVersion = "1.0.45";

    internal static void Apply(HttpRequestMessage message, LlmConnection connection, bool stream) {
        // Validation runs before any header is written, so a rejected connection throws and leaves
        // the message untouched.
        var authorization = Require(connection);
        ProviderHttp.ApplyHeaders(message, connection, false);
        ApplyProxyHeaders(message, authorization, stream);
    }

    internal static void ApplyProxyHeaders(HttpRequestMessage message, AuthenticationHeaderValue authorization, bool stream = false) {
        message.Headers.Authorization = authorization;
        message.Headers.TryAddWithoutValidation("X-XAI-Token-Auth", "xai-grok-cli");
        message.Headers.TryAddWithoutValidation("x-authenticateresponse", "authenticate-response");
        message.Headers.TryAddWithoutValidation("x-grok-client-version", ClientVersion);
        message.Headers.TryAddWithoutValidation("x-grok-client-identifier", "taldenix-agent");
        message.Headers.TryAddWithoutValidation("x-grok-client-mode", "headless");
        // Accept is cleared first so the request ends with exactly one media type, replacing any
        // earlier value.
        message.Headers.Accept.Clear();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(stream ? "text/event-stream" : "application/json"));
    }

    internal static void ApplyAccount(HttpRequestMessage message, LlmConnection connection) {
        var oauth = LlmCredential.Parse(connection.Credential)?.OAuth;
        // Missing or empty account and email values are skipped, so no blank header is sent.
        if (oauth?.AccountId is { Length: > 0 } account)
            message.Headers.TryAddWithoutValidation("x-userid", account);
        if (oauth?.Email is { Length: > 0 } email)
            message.Headers.TryAddWithoutValidation("x-email", email);
    }

    internal static AuthenticationHeaderValue Require(LlmConnection connection) {
        ValidateEndpoint(connection);
        return XaiAuthorization.Require(connection);
    }

    internal static void ValidateEndpoint(LlmConnection connection) {
        RuntimeInputAdmission.Validate(connection);
        if (connection.Transport != LlmTransport.XaiResponses)
            throw new ArgumentException("Select the Grok Responses transport.", nameof(connection));
        // Only trailing slashes are tolerated; the rest of the comparison is exact and
        // case-sensitive, so "…/v1/" passes but a different letter case fails.
        if (!String.Equals(connection.Endpoint.TrimEnd('/'), SubscriptionEndpoint, StringComparison.Ordinal))
            throw new ArgumentException("This Grok connection uses an old endpoint. Open its settings and save it to move it to the Grok subscription service.", nameof(connection));
    }
}
