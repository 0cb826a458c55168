/*
 * Turns failed xAI HTTP responses and failed sends into the exceptions the inference layer
 * expects. ThrowIfUnsuccessfulAsync reads the body once and parses it twice through ReadError: the
 * raw text drives decisions and the redacted text supplies anything stored. It then passes the
 * status, request id, Retry-After, x-should-retry and out-of-credit signals to Classify. Classify
 * picks an authentication, entitlement or general provider failure, all built on Failure.
 * HttpSendFailure separately rebuilds exceptions thrown while sending so that their text passes
 * through SecretRedactor.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Common;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class XaiErrorClassifier
{
    /// <summary>
    /// Compared ordinally, in full, with the trimmed message of a 403 to recognise a rejected
    /// access token.
    /// </summary>
    private const string InvalidTokenMessage = "The OAuth2 access token could not be validated";
    internal static Task ThrowIfUnsuccessfulAsync(HttpResponseMessage response, LlmCredential? credential = null, IEnumerable<string>? additionalSecrets = null, CancellationToken cancellationToken = default, bool diagnosticBody = true)
    { return ThrowIfUnsuccessfulCoreAsync(response, credential!, additionalSecrets ?? [], diagnosticBody, "Provider rejected the request.", cancellationToken); }
    /// <summary>
    /// Returns at once on success. Safe text is the whole sanitized body when diagnosticBody is
    /// set. Otherwise it is the sanitized JSON message when the body parsed and that message is not
    /// blank. Failing both, it is diagnosticMessage. Since &amp;&amp; binds tighter than ||, out of
    /// credits means any 402, a 429 naming free-usage-exhausted or spending-limit, or a 403 saying
    /// it ran out of credits. A missing or non-boolean x-should-retry leaves shouldRetry null.
    /// Entitlement text drops each [WKE=...] token and trailing dots: "No credits. [WKE=a1]"
    /// becomes "No credits".
    /// </summary>
    private static async Task ThrowIfUnsuccessfulCoreAsync(HttpResponseMessage response, LlmCredential credential, IEnumerable<string> additionalSecrets, bool diagnosticBody, string diagnosticMessage, CancellationToken cancellationToken)
    { System.ArgumentNullException.ThrowIfNull(response); cancellationToken.ThrowIfCancellationRequested(); if (response.IsSuccessStatusCode) return; var raw = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken); cancellationToken.ThrowIfCancellationRequested(); var body = SecretRedactor.Sanitize(raw, credential, additionalSecrets); var requestId = ProviderHttp.ReadRequestId(response, credential, additionalSecrets); TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta; var parsed = ReadError(raw); var code = parsed.Code; var message = parsed.Message; var parsedSanitized = ReadError(body); var diagnosticCode = parsedSanitized.Code; var sanitizedMessage = parsedSanitized.Message; var sanitized = parsedSanitized.Valid; var safe = diagnosticBody ? body : sanitized && !string.IsNullOrWhiteSpace(sanitizedMessage) ? sanitizedMessage : diagnosticMessage; bool? shouldRetry = response.Headers.TryGetValues("x-should-retry", out var retryValues) && bool.TryParse(retryValues.FirstOrDefault(), out var requested) ? requested : null; var out_of_credits = response.StatusCode == HttpStatusCode.PaymentRequired || response.StatusCode == HttpStatusCode.TooManyRequests && (raw.Contains("subscription:free-usage-exhausted", StringComparison.Ordinal) || raw.Contains("spending-limit", StringComparison.Ordinal)) || response.StatusCode == HttpStatusCode.Forbidden && raw.Contains("run out of credits", StringComparison.OrdinalIgnoreCase); var entitlementMessage = Regex.Replace(diagnosticBody ? sanitizedMessage ?? body : safe, "\\[WKE=[^\\]]*\\]", string.Empty, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Trim().TrimEnd('.').TrimEnd(); throw Classify(response.StatusCode, code, message, safe, retryAfter: retryAfter, requestId: requestId, diagnosticCode: diagnosticCode, shouldRetry: shouldRetry, outOfCredits: out_of_credits, entitlementMessage: entitlementMessage); }
    /// <summary>
    /// Rebuilds a send failure with every message and string field redacted, keeping the original
    /// only inside a fixed-message SendEvidence. Aggregates recurse per inner exception and
    /// cancellations keep their token. InferenceException keeps its code and rebuilds its inner
    /// exception. LlmProviderException keeps status, retry delay and overflow flag. Anything else
    /// becomes an LlmProviderException with the status of an HttpRequestException when there is
    /// one.
    /// </summary>
    internal static Exception HttpSendFailure(Exception original, LlmCredential credential, string[] secrets)
    { string Safe(string value) => SecretRedactor.Sanitize(value, credential, secrets); Exception evidence = new SendEvidence(original); Exception replacement; switch (original) { case AggregateException aggregate: replacement = new AggregateException("Grok HTTP request failed.", aggregate.InnerExceptions.Select(error => HttpSendFailure(error, credential, secrets))); break; case OperationCanceledException cancellation: replacement = new OperationCanceledException("Grok HTTP request was interrupted.", evidence, cancellation.CancellationToken); break; case InferenceException inference: replacement = new InferenceException(inference.Code, Safe(inference.Message), inference.InnerException is null ? evidence : HttpSendFailure(inference.InnerException, credential, secrets)); break; case LlmProviderException provider: replacement = new LlmProviderException(Safe(provider.Message), LlmTransport.XaiResponses, provider.StatusCode, provider.ProviderCode is null ? null : Safe(provider.ProviderCode), provider.RequestId is null ? null : Safe(provider.RequestId), provider.RetryAfter, provider.SanitizedResponseBody is null ? null : Safe(provider.SanitizedResponseBody), evidence, provider.IsContextOverflow); break; default: replacement = new LlmProviderException(Safe(original.Message), LlmTransport.XaiResponses, (original as HttpRequestException)?.StatusCode, null, null, null, null, evidence); break; } return replacement; }
    /// <summary>
    /// Checks run in order, so authentication wins over out of credits. Authentication means any
    /// 401, a 403 with the invalid-token message, or a 400 whose code is invalid_grant or
    /// invalid_token. A 400 with no code and one of those words as its message also counts. Only
    /// the general failure asks LlmContextOverflow about the raw code; the other two set the
    /// overflow flag false.
    /// </summary>
    private static Exception Classify(HttpStatusCode status, string? code, string? message, string safe, Exception? evidence = null, string? requestId = null, TimeSpan? retryAfter = null, string? diagnosticCode = null, bool? shouldRetry = null, bool outOfCredits = false, string? entitlementMessage = null)
    { if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden && string.Equals(message?.Trim(), InvalidTokenMessage, StringComparison.Ordinal) || status == HttpStatusCode.BadRequest && (code == "invalid_grant" || code == "invalid_token" || code == null && (message == "invalid_grant" || message == "invalid_token"))) return new InferenceException(InferenceFailureCode.AuthenticationRequired, "Grok authorization is no longer valid; sign in again.", innerException: Failure(status, "xai_authentication_required", safe, evidence, requestId, retryAfter, false, shouldRetry)); if (outOfCredits) return EntitlementFailure(status, entitlementMessage, evidence, requestId, retryAfter, shouldRetry); return Failure(status, diagnosticCode, safe, evidence, requestId, retryAfter, Taldenix.Inference.Connect.LLM.Internal.LlmContextOverflow.Responses(code), shouldRetry); }
    /// <summary>
    /// Wraps a Failure coded xai_entitlement_required in an AccessDenied InferenceException whose
    /// message appends the cleaned provider text.
    /// </summary>
    private static InferenceException EntitlementFailure(HttpStatusCode status, string? safe, Exception? evidence = null, string? requestId = null, TimeSpan? retryAfter = null, bool? shouldRetry = null) => new(InferenceFailureCode.AccessDenied, "Grok requires an eligible subscription or available credits: " + safe, innerException: Failure(status, "xai_entitlement_required", safe, evidence, requestId, retryAfter, false, shouldRetry));
    private static LlmProviderException Failure(HttpStatusCode status, string? code, string? safe, Exception? evidence = null, string? requestId = null, TimeSpan? retryAfter = null, bool isContextOverflow = false, bool? shouldRetry = null) => new($"Grok request failed ({(int)status}): {safe}", LlmTransport.XaiResponses, status, code, requestId, retryAfter, safe, evidence, isContextOverflow) { ShouldRetry = shouldRetry };
    /// <summary>
    /// Reads code and message from the error object, or from the root when there is none. The
    /// message falls back to the root's error_description, then its error field. Non-JSON text
    /// comes back whole as the message with Valid false.
    /// </summary>
    private static (string? Code, string? Message, bool Valid) ReadError(string body)
    { try { using var document = JsonDocument.Parse(body); var root = document.RootElement; var error = LlmJson.GetObject(root, "error") ?? root; return (LlmJson.GetString(error, "code"), LlmJson.GetString(error, "message") ?? LlmJson.GetString(root, "error_description") ?? LlmJson.GetString(root, "error"), true); } catch (JsonException) { return (null, body, false); } }

    /// <summary>
    /// Carries the unredacted original behind a fixed message, reachable through Original.
    /// </summary>
    private sealed class SendEvidence(Exception original) : Exception("Grok HTTP send failed.")
    { internal Exception Original => original; }
}
