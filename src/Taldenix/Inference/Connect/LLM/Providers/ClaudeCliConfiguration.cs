using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>How a Claude subscription connection names and starts the <c>claude</c> CLI.</summary>
internal static class ClaudeCliConfiguration
{
    /// <summary>Keeps the user's own MCP servers out of a session that this host drives.</summary>
    internal static IReadOnlyList<string> IsolationArguments { get; } = ["--strict-mcp-config"];

    internal static string ResolveExecutable(string? endpoint)
        => CliInfrastructure.ResolveExecutable(endpoint ?? string.Empty, "claude", "local://claude-cli",
            "Claude CLI endpoint must be 'claude', 'local://claude-cli', or an absolute executable path.");

    internal static void ValidateConnection(LlmConnection connection)
    {
        RuntimeInputAdmission.Validate(connection);
        ArgumentNullException.ThrowIfNull(connection);
        if (connection.Transport != LlmTransport.AnthropicClaudeCli)
        {
            throw new ArgumentException(
                $"A {connection.Transport} connection cannot be used with the {LlmTransport.AnthropicClaudeCli} client.",
                nameof(connection));
        }

        // The CLI owns its configuration, so headers and provider options are refused rather than ignored.
        if (connection.AdditionalHeaders.Count > 0 || connection.ProviderOptions.Count > 0)
        {
            throw new NotSupportedException(
                "Claude CLI owns its configuration and does not accept connection headers or provider options.");
        }
    }

    internal static LlmProviderException Unavailable(ClaudeCliUnavailableException error)
        => new("The Claude CLI was not found. Install it and make sure 'claude' is on PATH, or set the connection's endpoint to its absolute path.",
            LlmTransport.AnthropicClaudeCli, providerCode: "claude_cli_not_found", innerException: error);

    /// <summary>
    /// The CLI's own error words from a result line, as " CLI detail: ...", with the account's
    /// token taken out; empty when the line carries none.
    /// </summary>
    internal static string ErrorDetail(JsonElement root, LlmCredential? credential)
    {
        string? detail = null;
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
                detail = string.Join("; ", errors.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()));
            if (string.IsNullOrWhiteSpace(detail) && root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String)
                detail = result.GetString();
        }
        if (string.IsNullOrWhiteSpace(detail)) return string.Empty;
        var token = ClaudeCliEnvironment.AccountToken(credential);
        if (token.Length > 0) detail = detail.Replace(token, "[redacted]", StringComparison.Ordinal);
        return " CLI detail: " + detail.Trim();
    }
}

/// <summary>The environment a <c>claude</c> child runs with: the subscription account it acts for.</summary>
internal static class ClaudeCliEnvironment
{
    /// <summary>The connection's stored account token, or empty when the CLI's own sign-in is used.</summary>
    internal static string AccountToken(LlmCredential? credential)
        => credential?.OAuth?.AccessToken ?? credential?.ApiKey ?? string.Empty;

    internal static void Apply(ProcessStartInfo start, string accountToken)
    {
        ArgumentNullException.ThrowIfNull(start);
        // A subscription connection never bills an API key that happens to be in the environment.
        start.Environment.Remove("ANTHROPIC_API_KEY");
        if (!string.IsNullOrEmpty(accountToken))
            start.Environment["CLAUDE_CODE_OAUTH_TOKEN"] = accountToken;
    }
}

/// <summary>The control messages of the CLI's stream-json input: a request, and its response.</summary>
internal static class ClaudeCliControlProtocol
{
    internal static JsonObject Request(string requestId, JsonNode request) => new()
    {
        ["type"] = "control_request",
        ["request_id"] = requestId,
        ["request"] = request.DeepClone(),
    };

    internal static bool TryReadResponse(JsonElement root, out string requestId, out JsonElement response)
    {
        requestId = string.Empty;
        response = default;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("response", out var body)
            || body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("request_id", out var id)
            || id.ValueKind != JsonValueKind.String)
            return false;
        requestId = id.GetString()!;
        response = body.Clone();
        return true;
    }

    internal static bool IsRejected(JsonElement response)
        => response.TryGetProperty("subtype", out var subtype) && subtype.ValueKind == JsonValueKind.String
            && subtype.GetString() == "error";

    /// <summary>The response's payload; an empty object when the CLI sent none.</summary>
    internal static JsonElement Payload(JsonElement response)
        => response.TryGetProperty("response", out var payload) ? payload.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
}
