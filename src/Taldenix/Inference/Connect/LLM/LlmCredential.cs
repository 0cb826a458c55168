/*
 * Bundles every provider credential into one record that round-trips through JSON using the shared
 * ConnectLlmJson.Credential options. Each provider slot is optional, and several slots can be set
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCredential
{
    public LlmCredential()
    {
        // Keys compare case-insensitively, so "Authorization" and "authorization" are the same
        // key. Assigning SecretHeaders in an initializer replaces this dictionary, and with it
        // this comparer.
        SecretHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public string? ApiKey { get; init; }

    public LlmOAuthTokens? OAuth { get; init; }

    public LlmAwsCredentials? Aws { get; init; }

    public LlmGoogleCredentials? Google { get; init; }

    public LlmAzureSecret? Azure { get; init; }

    public LlmCopilotCredentials? Copilot { get; init; }

    public LlmCopilotRuntimeConnectionCredential? CopilotRuntime { get; init; }

    public IReadOnlyDictionary<string, string> SecretHeaders { get; init; }

    public string Serialize() =>
        JsonSerializer.Serialize(this, ConnectLlmJson.Credential);

    /// <summary>
    /// Returns null for null, empty or whitespace input, and also when deserialization throws
    /// JsonException or ArgumentException. Callers cannot tell malformed input from absent input,
    /// and any other exception still propagates.
    /// </summary>
    public static LlmCredential? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        try
        {
            return JsonSerializer.Deserialize<LlmCredential>(raw, ConnectLlmJson.Credential);
        }
        catch (Exception ex) when (
            ex is JsonException
            || ex is ArgumentException)
        {
            return null;
        }
    }

    public override string ToString() => "LlmCredential { [redacted] }";
}

public sealed record LlmOAuthTokens
{
    public LlmOAuthTokens()
    {
    }

    /// <summary>
    /// Because this member is required, both object initializers and System.Text.Json
    /// deserialization must supply an AccessToken.
    /// </summary>
    public required string AccessToken { get; init; }

    public string? RefreshToken { get; init; }

    public long? ExpiresAtUnixSeconds { get; init; }

    public string? IdToken { get; init; }

    public string? AccountId { get; init; }

    public string? PlanType { get; init; }

    public string? Email { get; init; }

    public IReadOnlyList<string>? Scopes { get; init; }

    public override string ToString() => "LlmOAuthTokens { [redacted] }";
}
