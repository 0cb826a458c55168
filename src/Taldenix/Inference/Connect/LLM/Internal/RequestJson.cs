/*
 * Serializes request payloads with generated JSON metadata and merges provider-specific options
 * into them. ApplyProviderOptions lets request options override connection options, skips sampling
 * names and the caller's consumed option, and refuses to overwrite any existing payload field, so
 * it must run after the standard fields are set.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class RequestJson
{
    internal static JsonContent Content(JsonObject payload) =>
        JsonContent.Create(payload, ConnectLlmJsonContext.Default.JsonObject);

    /// <summary>
    /// Options under these names, in either casing style, are never copied into the payload.
    /// </summary>
    private static bool IsSamplingOption(string name) => name switch
    {
        "temperature" or "top_p" or "top_k" or "seed" or "stop"
        or "topP" or "topK" or "presence_penalty" or "frequencyPenalty"
        or "frequency_penalty" or "stop_sequences" or "presencePenalty"
        or "stopSequences" => true,
        _ => false,
    };

    public static void ApplyProviderOptions(
        JsonObject payload,
        LlmConnection connection,
        LlmChatRequest request,
        string? consumedOption = null)
    {
        // Request options are layered over connection options, so the request's value wins on a
        // shared name.
        var options = new Dictionary<string, JsonElement>(connection.ProviderOptions, StringComparer.Ordinal);
        foreach (var (name, value) in request.ProviderOptions)
        {
            options[name] = value;
        }
        foreach (var (name, value) in options)
        {
            if (name == consumedOption || IsSamplingOption(name))
            {
                continue;
            }
            if (payload.ContainsKey(name))
            {
                throw new InvalidOperationException(
                    $"Provider option '{name}' cannot replace a standard request field.");
            }
            // Parsing the raw text creates a new node for each option added to the payload.
            payload[name] = JsonNode.Parse(value.GetRawText());
        }
    }
}
