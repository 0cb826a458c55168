/*
 * Decides whether a provider error reply means the prompt overflowed the model's context window.
 * Codes, types and statuses must match exactly, while message phrases match case-insensitively,
 * and a null input never matches. Http chooses the rule by transport and returns false for any
 * transport it does not list.
 */
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmContextOverflow
{
    internal static bool Responses(string? code) =>
        string.Equals(code, "context_length_exceeded", StringComparison.Ordinal);

    internal static bool Chat(string? code, string? message) =>
        Responses(code) || Contains(message, "maximum context length") || Contains(message, "context length");

    internal static bool Anthropic(string? type, string? message) =>
        string.Equals(type, "invalid_request_error", StringComparison.Ordinal) &&
        Contains(message, "prompt is too long");

    internal static bool Google(string? status, string? message) =>
        string.Equals(status, "INVALID_ARGUMENT", StringComparison.Ordinal) &&
        Contains(message, "exceeds the maximum number of tokens");

    internal static bool BedrockValidation(string? message) =>
        Contains(message, "Input is too long") || Contains(message, "too many input tokens");

    internal static bool Http(LlmTransport transport, string? code, string? type, string? message) =>
        transport switch
        {
            LlmTransport.AzureOpenAiResponses => Responses(code),
            LlmTransport.OpenAiCompatibleChat or LlmTransport.AzureOpenAiChat => Chat(code, message),
            LlmTransport.AnthropicMessages or LlmTransport.GoogleVertexAi => Anthropic(type, message),
            _ => false
        };

    internal static bool Google(JsonElement root)
    {
        // Falling back to the root handles both bodies wrapped in an "error" object and bare error
        // objects.
        var error = LlmJson.GetObject(root, "error") ?? root;
        return Google(LlmJson.GetString(error, "status"), LlmJson.GetString(error, "message"));
    }

    private static bool Contains(string? message, string phrase) =>
        message?.Contains(phrase, StringComparison.OrdinalIgnoreCase) == true;
}
