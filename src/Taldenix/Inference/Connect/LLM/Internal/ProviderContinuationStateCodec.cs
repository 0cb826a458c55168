using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The binding of provider continuation state: which implementation wrote it, for which account
/// scope, and whether a message's state may be replayed to a connection and model. The provider's
/// own <see cref="ILlmContinuationCodec"/> encodes and decodes the payload.
/// </summary>
internal static class ProviderContinuationStateCodec
{
    internal static string ImplementationId(LlmTransport transport) =>
        "taldenix.connect." + transport.ToString().ToLowerInvariant();

    /// <summary>
    /// The account scope state is tied to: the resolved scope when the connection carries one,
    /// else a hash of transport, endpoint and credential, so state never crosses accounts.
    /// </summary>
    internal static string Scope(LlmConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!string.IsNullOrEmpty(connection.ResolvedContinuationScope)) return connection.ResolvedContinuationScope;
        var identity = $"{connection.Transport}\n{connection.Endpoint}\n{connection.Credential}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    internal static bool IsReplayable(LlmChatMessage message, LlmConnection connection, string modelId, ILlmContinuationCodec? codec) =>
        codec is not null && message.ContinuationState is { } state && codec.IsBound(state, connection, modelId);

    internal static JsonArray DecodeMessage(LlmChatMessage message, LlmConnection connection, string modelId, ILlmContinuationCodec? codec) =>
        (codec ?? throw new NotSupportedException("This provider does not replay continuation state."))
            .DecodeMessage(message, connection, modelId);

    internal static LlmContinuationState Encode(LlmConnection connection, string modelId, JsonArray content, ILlmContinuationCodec? codec) =>
        (codec ?? throw new NotSupportedException("This provider does not keep continuation state."))
            .Encode(connection, modelId, content);

    /// <summary>Only assistant messages carry continuation state.</summary>
    internal static void ValidateMessage(LlmChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.ContinuationState is null)
            throw new ArgumentException("The message carries no continuation state.", nameof(message));
        if (message.Role != "assistant")
            throw new ArgumentException("Only assistant messages carry continuation state.", nameof(message));
    }

    /// <summary>The function calls in the stored output must be exactly the message's tool calls.</summary>
    internal static void MatchMessage(LlmChatMessage message, JsonArray output, LlmTransport transport)
    {
        var stored = output.OfType<JsonObject>()
            .Where(item => item["type"]?.GetValue<string>() == "function_call")
            .Select(item => item["call_id"]?.GetValue<string>())
            .ToHashSet(StringComparer.Ordinal);
        var calls = message.ToolCalls.OfType<LlmToolCall>().Select(call => (string?)call.Id).ToHashSet(StringComparer.Ordinal);
        if (!stored.SetEquals(calls))
            throw new ArgumentException($"The {transport} response state does not match the message's tool calls.", nameof(message));
    }

    /// <summary>A copy of the item holding only the allowed fields.</summary>
    internal static JsonObject ProjectFields(JsonObject source, string[] allowed, LlmTransport transport)
    {
        var projected = new JsonObject();
        foreach (var field in allowed)
            if (source.TryGetPropertyValue(field, out var value))
                projected[field] = value?.DeepClone();
        return projected;
    }

    /// <summary>Every item has a type; function calls also carry their call id and name.</summary>
    internal static void ValidateItem(JsonObject item, LlmTransport transport, string type)
    {
        if (item["type"]?.GetValue<string>() != type)
            throw new ArgumentException($"The {transport} response state contains an item without its type.");
        if (type == "function_call" && (item["call_id"] is null || item["name"] is null))
            throw new ArgumentException($"The {transport} response state contains a function call without its id or name.");
    }
}
