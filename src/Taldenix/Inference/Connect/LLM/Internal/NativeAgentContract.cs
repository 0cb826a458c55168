/*
 * Determines whether a connection's effective capabilities allow agent sessions and tool use, and
 * builds the errors returned for conversation-context operations this runtime does not offer. A
 * separate helper reads the model name a provider reports in a JSON response. It rejects
 * duplicate, non-string or blank values, names containing header or credential values, and names
 * that differ from an earlier observation.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

using System.Net;
using System.Net.Http;
using System.Text.Json;
using Taldenix.Inference.Common;

internal static class NativeAgentContract
{
    public const string AgentSessionsUnsupported = "The selected model does not support agent sessions.";
    public const string AgentToolUseUnsupported = "The selected model does not support agent tool use.";

    public static void ValidateConnection(
        LlmConnection connection,
        LlmAgentCapabilities agent,
        bool supportsAgentToolUse,
        string modelId,
        IReadOnlyList<LlmAgentClientToolDefinition> tools,
        LlmAgentToolHandler toolHandler)
    {
        // Runtime defaults come first, with sessions assumed supported, then connection-wide
        // overrides, then the model-specific override, so a per-model setting wins over a
        // connection one.
        var capabilities = new LlmProviderCapabilities
        {
            SupportsAgentSessions = InferenceSupport.Supported,
            SupportsAgentToolUse = supportsAgentToolUse ? InferenceSupport.Supported : InferenceSupport.Unsupported,
            Agent = agent,
        }.Apply(connection.CapabilityOverrides);
        if (modelId != null && connection.ModelCapabilityOverrides.TryGetValue(modelId, out var modelOverride)) capabilities = capabilities.Apply(modelOverride);
        if (capabilities.SupportsAgentSessions == InferenceSupport.Unsupported)
            throw new NotSupportedException(AgentSessionsUnsupported);
        // Unsupported tool use only fails when tools or a handler were actually supplied; an empty
        // list with a null handler passes.
        if (capabilities.SupportsAgentToolUse == InferenceSupport.Unsupported && (tools.Count != 0 || toolHandler != null)) throw new NotSupportedException(AgentToolUseUnsupported);
    }

    public static NotSupportedException UnsupportedContext(CancellationToken cancellationToken)
    {
        // Checking cancellation first means a cancelled caller gets OperationCanceledException
        // instead of the NotSupportedException.
        cancellationToken.ThrowIfCancellationRequested();
        return new NotSupportedException(
            "This runtime owns its conversation. Host context capture, status, replacement, and compaction continuation are not supported; check GetCapabilitiesAsync.");
    }

    public static async IAsyncEnumerable<LlmAgentEvent> UnsupportedContinuation([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The exception surfaces on the first MoveNextAsync rather than when the method is called;
        // the yield break only makes this an iterator.
        await Task.FromException(UnsupportedContext(cancellationToken));
        yield break;
    }
}

internal static class ObservedModel
{
    internal static string? Read(JsonElement root, string fieldName, LlmTransport transport, LlmConnection connection, LlmCredential credential, HttpRequestMessage sentMessage, string? previous = null, IEnumerable<string>? extraSecrets = null)
    {
        if (root.ValueKind != JsonValueKind.Object) throw Invalid(transport);
        JsonElement? value = null;
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name != fieldName) continue;
            // A repeated field name is rejected rather than resolved to its first or last value.
            if (value != null) throw Invalid(transport);
            value = property.Value;
        }
        // A missing or JSON null field keeps the previous observation unchanged.
        if (value is not { } model || model.ValueKind == JsonValueKind.Null) return previous;
        if (model.ValueKind != JsonValueKind.String) throw Invalid(transport);
        return Read(model.GetString(), transport, connection, credential, sentMessage, previous, extraSecrets);
    }

    internal static string? Read(string? model, LlmTransport transport, LlmConnection connection, LlmCredential credential, HttpRequestMessage sentMessage, string? previous = null, IEnumerable<string>? extraSecrets = null)
    {
        if (model == null) return previous;
        if (string.IsNullOrWhiteSpace(model)) throw Invalid(transport);
        // Secrets gathered here are the connection's extra header values, every header value on
        // the sent request, the Authorization parameter and any extra secrets; a model name
        // containing a protected value is rejected.
        IEnumerable<string> secrets = connection.AdditionalHeaders.Values;
        if (sentMessage != null) secrets = secrets.Concat(sentMessage.Headers.SelectMany(header => header.Value));
        var authorization = sentMessage?.Headers.Authorization?.Parameter;
        if (authorization is not null) secrets = secrets.Append(authorization);
        if (extraSecrets != null) secrets = secrets.Concat(extraSecrets);
        if (SecretRedactor.ContainsProtectedValue(model, credential, secrets)) throw Invalid(transport);
        // Later observations must match exactly: previous "a" with model "b" throws, while "a"
        // again returns "a".
        if (previous != null && previous != model) throw Invalid(transport);
        return model;
    }

    private static LlmProviderException Invalid(LlmTransport transport) => new("The provider returned an invalid model observation.", transport, null, "invalid_model_observation");
}
