/*
 * Turns a provider response body into a bounded, redacted string for error messages, and tests
 * whether a value contains a known credential. Sanitize gathers secrets from the credential and
 * the caller's list and orders them longest first. When the body parses as JSON, SanitizeJson adds
 * string values found under sensitive-looking keys and rewrites the tree through RedactNode. The
 * plain ReplaceSecrets pass then runs over whatever text results. HTML pages and malformed JSON
 * are replaced by fixed messages instead of being echoed, and the result is cut to MaximumLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class SecretRedactor
{
    /// <summary>
    /// These are matched as case-insensitive substrings of JSON property names, so "x-api_key" or
    /// "ClientSecret" also count, and a match redacts the whole value under that key, whatever its
    /// type.
    /// </summary>
    private static readonly string[] SensitiveNameFragments =
    [
        "authorization",
        "credential",
        "password",
        "secret",
        "api_key",
        "apikey",
        "access_token",
        "refresh_token",
        "id_token",
        "session_token",
        "device_code",
        "user_code",
        "encrypted_content",
        "secret_access_key",
    ];

    /// <summary>
    /// This is counted in UTF-16 chars and applied last, after all redaction.
    /// </summary>
    private const int MaximumLength = 4096;

    public static string Sanitize(
        string body,
        LlmCredential? credential,
        IEnumerable<string>? additionalSecrets = null)
    {
        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }

        // A body that holds an HTML marker anywhere, in any case, is discarded as a whole rather
        // than redacted.
        if (body.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            return "Provider returned an HTML error page instead of JSON.";
        }

        // Secrets are ordered longest first so a shorter secret cannot split a longer one: with
        // "abc123" and "abc", replacing "abc" first would leave "[REDACTED]123", and "abc123"
        // would no longer match.
        string[] secrets = (credential is null ? [] : CredentialSecrets(credential))
            .Concat(additionalSecrets ?? [])
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(static value => value.Length)
            .ToArray();

        // SanitizeJson returns null for text that is not JSON-looking, and for a literal null
        // document; those keep the raw body and get only the literal replacement below.
        string sanitized = SanitizeJson(body, secrets) ?? body;
        // This also runs on JSON output, because RedactNode leaves property names untouched, and
        // it is the only pass for the non-JSON fallback.
        sanitized = ReplaceSecrets(sanitized, secrets);
        return sanitized.Length <= MaximumLength ? sanitized : sanitized[..MaximumLength];
    }

    /// <summary>
    /// Every credential field that can hold a secret is listed here, with null or blank ones
    /// dropped. SecretHeaders values are appended as they are, and both callers filter out blanks
    /// again.
    /// </summary>
    private static IEnumerable<string> CredentialSecrets(LlmCredential credential)
    {
        return new[]
        {
                credential.ApiKey,
                credential.Copilot?.AccessToken,
                credential.CopilotRuntime?.ConnectionToken,
                credential.OAuth?.AccessToken,
                credential.OAuth?.RefreshToken,
                credential.OAuth?.IdToken,
                credential.Aws?.AccessKeyId,
                credential.Aws?.SecretAccessKey,
                credential.Aws?.SessionToken,
                credential.Google?.ServiceAccountJson,
                GooglePrivateKey(credential.Google?.ServiceAccountJson),
                credential.Azure is LlmAzureSecret.ClientSecret secret ? secret.Value : null,
                credential.Azure is LlmAzureSecret.CertificatePkcs12 certificate ? certificate.Base64 : null,
                credential.Azure is LlmAzureSecret.CertificatePkcs12 password ? password.Password : null,
            }
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .Concat(credential.SecretHeaders.Values);
    }

    /// <summary>
    /// Returns null when the text is null, is not valid JSON, is not an object, or has no string
    /// private_key.
    /// </summary>
    private static string? GooglePrivateKey(string? json)
    {
        if (json is null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind is JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("private_key", out JsonElement key) &&
                   key.ValueKind is JsonValueKind.String
                ? key.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// This checks only credential and caller-supplied values, with an ordinal substring test; JSON
    /// key names play no part.
    /// </summary>
    internal static bool ContainsProtectedValue(
        string value,
        LlmCredential? credential,
        IEnumerable<string>? additionalSecrets)
    {
        IEnumerable<string> credentialSecrets = credential is null
            ? Array.Empty<string>()
            : CredentialSecrets(credential);
        // As in Sanitize, a null additionalSecrets is treated as empty.
        return credentialSecrets
            .Concat(additionalSecrets ?? [])
            .Any(secret =>
                !string.IsNullOrWhiteSpace(secret) &&
                value.Contains(secret, StringComparison.Ordinal));
    }

    /// <summary>
    /// The exception is rebuilt with a fixed message and no path or inner exception, keeping only
    /// line and byte position, so the original message and path are not passed on.
    /// </summary>
    internal static JsonException Sanitize(JsonException exception)
    {
        return new JsonException(
            "Provider response contains invalid JSON.",
            path: null,
            lineNumber: exception.LineNumber,
            bytePositionInLine: exception.BytePositionInLine);
    }

    /// <summary>
    /// Each secret is replaced in the given order with an ordinal, case-sensitive match, and
    /// callers pass the list longest first.
    /// </summary>
    private static string ReplaceSecrets(string value, string[] secrets)
    {
        foreach (string secret in secrets)
        {
            value = value.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
        }

        return value;
    }

    private static string? SanitizeJson(string body, string[] secrets)
    {
        try
        {
            JsonNode? node = JsonNode.Parse(body);
            // Values found under sensitive names join the list, so the same value is also replaced
            // where it reappears under an ordinary key, such as a token echoed inside a message
            // string.
            secrets = [.. secrets
                .Concat(NamedSecrets(node))
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(static value => value.Length)];
            node = RedactNode(node, secrets);
            return node?.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            // Text that starts like JSON but fails to parse is replaced as a whole, since it
            // cannot be walked. Other text returns null so the caller keeps it.
            string trimmed = body.TrimStart();
            return trimmed.StartsWith('{') || trimmed.StartsWith('[') || trimmed.StartsWith('"')
                ? "Provider returned invalid JSON."
                : null;
        }
    }

    /// <summary>
    /// Yields every non-blank string value beneath a sensitive-named property. Once the flag is set
    /// it stays set for the whole subtree, so strings in nested objects and arrays count, while
    /// numbers and booleans are never yielded.
    /// </summary>
    private static IEnumerable<string> NamedSecrets(JsonNode? node, bool sensitive = false)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (name, child) in obj)
                {
                    foreach (string value in NamedSecrets(child,
                                 sensitive || SensitiveNameFragments.Any(fragment =>
                                     name.Contains(fragment, StringComparison.OrdinalIgnoreCase))))
                    {
                        yield return value;
                    }
                }

                break;
            case JsonArray array:
                foreach (JsonNode? item in array)
                {
                    foreach (string value in NamedSecrets(item, sensitive))
                    {
                        yield return value;
                    }
                }

                break;
            case JsonValue value when sensitive && value.TryGetValue<string>(out string? text) &&
                                      !string.IsNullOrWhiteSpace(text):
                yield return text;
                break;
        }
    }

    private static JsonNode? RedactNode(JsonNode? node, string[] secrets)
    {
        switch (node)
        {
            case JsonObject obj:
                // The loop walks a snapshot because it assigns into obj, which would break a live
                // enumerator.
                foreach ((string key, JsonNode? child) in obj.ToArray())
                {
                    if (SensitiveNameFragments.Any(fragment =>
                            key.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The whole value is replaced, even when it is an object, array or number.
                        obj[key] = "[REDACTED]";
                        continue;
                    }

                    JsonNode? sanitized = RedactNode(child, secrets);
                    // Only string leaves come back as new nodes, and containers return themselves.
                    // Skipping reassignment avoids attaching a node that already has a parent,
                    // which System.Text.Json rejects.
                    if (!ReferenceEquals(child, sanitized))
                    {
                        obj[key] = sanitized;
                    }
                }

                return obj;
            case JsonArray array:
                for (int index = 0; index < array.Count; index++)
                {
                    JsonNode? item = array[index];
                    JsonNode? sanitized = RedactNode(item, secrets);
                    if (!ReferenceEquals(item, sanitized))
                    {
                        array[index] = sanitized;
                    }
                }

                return array;
            // String leaves are rebuilt with the secrets replaced, while numbers, booleans and
            // nulls reach the default branch unchanged.
            case JsonValue value when value.TryGetValue<string>(out string? text):
                return JsonValue.Create(ReplaceSecrets(text, secrets));
            default:
                return node;
        }
    }
}
