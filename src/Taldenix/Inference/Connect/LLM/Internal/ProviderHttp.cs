/*
 * Prepares outgoing provider HTTP requests and turns failed responses into an
 * LlmProviderException. ApplyHeaders and BuildUri shape a request, and every additional or secret
 * header passes through AddCustomHeader for its checks. ThrowIfUnsuccessfulAsync reads an error
 * body once. It classifies the raw body with a ProviderErrorReading, then redacts secrets from the
 * body and request id, and parses the redacted body again so the exception text holds only
 * sanitized values. ProviderErrorReading lets each provider supply its own overflow test and
 * refused-settings reading.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Normalized identity and failure description of a provider error.</summary>
internal readonly record struct ProviderError(
    string? Code,
    string? Type,
    string? Message,
    string? Param);

/// <summary>What a provider has to say about its own error messages: whether a
/// failure is a context overflow, and which settings a refusal reveals as
/// unsupported.</summary>
internal sealed record ProviderErrorReading(
    Func<ProviderError, bool> IsContextOverflow)
{
    /// <summary>
    /// Consulted only for 400 responses; when it is null, the exception gets
    /// LlmRefusedSettings.None.
    /// </summary>
    public Func<ProviderError, LlmRefusedSettings>? RefusedSettings { get; init; }

    /// <summary>Reads a context overflow from Responses-shaped error codes.</summary>
    public static ProviderErrorReading Responses { get; } = new(
        error => LlmContextOverflow.Responses(error.Code));

    /// <summary>A provider with no reporting of its own.</summary>
    public static ProviderErrorReading None { get; } = new(static _ => false);
}

internal static class ProviderHttp
{
    internal static readonly TimeSpan GenerationTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Matched case-insensitively in AddCustomHeader, so configured headers cannot replace the
    /// Authorization and Accept values that ApplyHeaders sets.
    /// </summary>
    private static readonly string[] ReservedHeaders = ["Authorization", "Accept", "Content-Type", "Host"];

    internal static void ValidateAdditionalHeaders(IReadOnlyDictionary<string, string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);

        // A throwaway request exists only to run AddCustomHeader's checks, so bad headers fail at
        // configuration time rather than on the first call.
        using var request = new HttpRequestMessage();
        foreach (var (name, value) in headers)
        {
            AddCustomHeader(request, name, value, "additional");
        }
    }

    public static void ApplyHeaders(
        HttpRequestMessage request,
        LlmConnection connection,
        bool applyApiKeyAsBearer = true)
    {
        var credential = LlmCredential.Parse(connection.Credential);
        // A null credential or a blank ApiKey sends no Authorization header; applyApiKeyAsBearer
        // false lets a caller skip it even when a key exists.
        if (applyApiKeyAsBearer && !string.IsNullOrWhiteSpace(credential?.ApiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.ApiKey);
        }
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        foreach (var (name, value) in connection.AdditionalHeaders)
        {
            AddCustomHeader(request, name, value, "additional");
        }
        if (credential is null)
        {
            return;
        }
        foreach (var (name, value) in credential.SecretHeaders)
        {
            // A name that is both an additional and a secret header is rejected rather than
            // sending two values for it.
            if (connection.AdditionalHeaders.ContainsKey(name))
            {
                throw new InvalidOperationException(
                    $"Header '{name}' cannot be configured as both an additional and a secret header.");
            }
            AddCustomHeader(request, name, value, "secret");
        }
    }

    public static Uri BuildUri(LlmConnection connection, string relativePath)
    {
        if (!Uri.TryCreate(
                connection.Endpoint.TrimEnd('/') + "/",
                UriKind.Absolute,
                out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                "The LLM connection endpoint must be an absolute HTTP or HTTPS URL.");
        }

        // A leading slash would resolve from the host root and drop the endpoint path, so it is
        // stripped.
        return new Uri(baseUri, relativePath.TrimStart('/'));
    }

    public static async Task ThrowIfUnsuccessfulAsync(
        HttpResponseMessage response,
        LlmTransport transport,
        LlmCredential? credential,
        string operation,
        IEnumerable<string> additionalSecrets,
        ProviderErrorReading reading,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken)
            .ConfigureAwait(false);
        // The raw body is parsed here, so overflow detection and refused settings see fields
        // before redaction.
        var (code, message, type, param) = ReadProviderError(body);
        // ReadProviderError returns (Code, Message, Type, Param), while ProviderError takes Code,
        // Type, Message, Param, so the arguments are reordered here.
        var providerError = new ProviderError(code, type, message, param);
        var isContextOverflow = reading.IsContextOverflow(providerError);
        var secrets = additionalSecrets.ToArray();
        (long? inputTokens, long? contextLimit) = isContextOverflow ? ReadReportedSize(body) : (null, null);
        var requestId = ReadRequestId(response, credential, secrets);
        var safeBody = SecretRedactor.Sanitize(body, credential, secrets);
        // Parsing the redacted body again keeps the exception's code and message free of secret
        // text.
        var (safeCode, safeMessage, safeType, _) = ReadProviderError(safeBody);
        // A body with no message field, including non-JSON text, falls back to the whole sanitized
        // body.
        var safeDetail = string.IsNullOrWhiteSpace(safeMessage) ? safeBody : safeMessage;
        throw new LlmProviderException(
            $"{operation} failed ({(int)response.StatusCode}, request {requestId ?? "unknown"}): {safeDetail}",
            transport,
            response.StatusCode,
            safeCode,
            requestId,
            response.Headers.RetryAfter?.Delta,
            safeBody,
            isContextOverflow: isContextOverflow)
        {
            ReportedInputTokens = inputTokens,
            ReportedContextLimit = contextLimit,
            RefusedSettings = response.StatusCode is HttpStatusCode.BadRequest
                ? reading.RefusedSettings?.Invoke(providerError) ?? LlmRefusedSettings.None
                : LlmRefusedSettings.None,
        };
    }

    /// <summary>The window size and token count a provider says a request ran
    /// to.</summary>
    private static (long? InputTokens, long? ContextLimit) ReadReportedSize(string body)
    {
        // Only positive integer JSON numbers count; strings, zero, negatives and fractions give
        // null. For example, {"error":{"n_prompt_tokens":9000,"n_ctx":8192}} gives (9000, 8192).
        static long? Positive(JsonElement error, string field) =>
            error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty(field, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var parsed)
                && parsed > 0
                    ? parsed
                    : null;

        try
        {
            using var document = JsonDocument.Parse(body);
            // When there is no "error" object, the fields are read from the root.
            var error = LlmJson.GetObject(document.RootElement, "error") ?? document.RootElement;
            return (Positive(error, "n_prompt_tokens"), Positive(error, "n_ctx"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    public static string? ReadRequestId(
        HttpResponseMessage response,
        LlmCredential? credential = null,
        IEnumerable<string>? extraSecrets = null)
    {
        // The headers are tried in this order, and the first one present wins.
        foreach (var name in (ReadOnlySpan<string>)["x-request-id", "request-id", "x-trace-id", "apim-request-id"])
        {
            if (response.Headers.TryGetValues(name, out var values))
            {
                var value = values.FirstOrDefault();
                // Redaction runs only when a credential or extra secrets are given; otherwise the
                // value is returned unchanged.
                return value is null || (credential is null && extraSecrets is null)
                    ? value
                    : SecretRedactor.Sanitize(value, credential, extraSecrets ?? []);
            }
        }

        return null;
    }

    private static void AddCustomHeader(
        HttpRequestMessage request,
        string name,
        string value,
        string kind)
    {
        if (ReservedHeaders.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The {kind} header '{name}' is reserved.");
        }
        // A CR or LF in either the name or the value is refused before anything is added.
        if (name.Contains('\r') || name.Contains('\n')
            || value.Contains('\r') || value.Contains('\n'))
        {
            throw new InvalidOperationException($"The {kind} header '{name}' contains a newline.");
        }
        // TryAddWithoutValidation still returns false for names that request headers cannot hold,
        // such as malformed names.
        if (!request.Headers.TryAddWithoutValidation(name, value))
        {
            throw new InvalidOperationException($"The {kind} header '{name}' is invalid.");
        }
    }

    /// <summary>
    /// A body that is not valid JSON yields four nulls instead of throwing.
    /// </summary>
    internal static (string? Code, string? Message, string? Type, string? Param) ReadProviderError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var error = LlmJson.GetObject(root, "error") ?? root;
            return (
                LlmJson.GetString(error, "code"),
                LlmJson.GetString(error, "message"),
                LlmJson.GetString(error, "type"),
                LlmJson.GetString(error, "param"));
        }
        catch (JsonException)
        {
            return (null, null, null, null);
        }
    }
}
