namespace Taldenix.Inference.Connect.LLM.Internal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;
using System.Collections.Frozen;

/// <summary>Closed allow-lists for Responses output. Unknown items and fields are rejected.</summary>
internal sealed record ResponsesReplayRules(IReadOnlyDictionary<string, string[]> Items) {
	/// <summary>Base type to safe fields. Null fields are copied recursively.</summary>
	public static IReadOnlyDictionary<string, string[]> ProjectedBase { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal) {
		["message"] = ["type", "id", "role", "status", "phase", "content"],
		["reasoning"] = ["type", "id", "status", "summary", "content", "encrypted_content"],
		["function_call"] = ["type", "id", "status", "call_id", "name", "arguments"]
	};

	/// <summary>Optional test or diagnostic validation. Do not add a hostile public recognizer hook.</summary>
	public Action<JsonObject, string>? ValidateItem { get; init; }
}

/// <summary>Bounded private Responses output envelope.</summary>
internal sealed class ResponsesContinuationCodec(ResponsesReplayRules rules) : ILlmContinuationCodec {
	/// <summary>
	/// Caps the stored payload at 16 MiB (16 * 1024 * 1024 = 16,777,216 characters), checked before
	/// parsing.
	/// </summary>
	private const int MaxPayloadLength = 16 * 1024 * 1024;
	public LlmContinuationState Encode(LlmConnection connection, string modelId, JsonArray content) =>
		new() { ImplementationId = ProviderContinuationStateCodec.ImplementationId(connection.Transport), ModelId = modelId, ScopeId = ProviderContinuationStateCodec.Scope(connection), Payload = Project(content, connection.Transport).ToJsonString() };
	/// <summary>
	/// A state binds only to format version 2 and to the same implementation, model and account
	/// scope it was encoded under.
	/// </summary>
	public bool IsBound(LlmContinuationState state, LlmConnection connection, string modelId) =>
		state.FormatVersion == 2 && state.ImplementationId == ProviderContinuationStateCodec.ImplementationId(connection.Transport) && state.ModelId == modelId && state.ScopeId == ProviderContinuationStateCodec.Scope(connection);
	public JsonArray DecodeMessage(LlmChatMessage message, LlmConnection connection, string modelId) {
		ProviderContinuationStateCodec.ValidateMessage(message);
		LlmContinuationState state = message.ContinuationState!;
		// Size and binding are checked before any JSON is parsed, so an oversized or foreign
		// payload is never read.
		if (state.Payload is null || state.Payload.Length > MaxPayloadLength || !IsBound(state, connection, modelId)) throw new ArgumentException("Response state does not match this version, transport, model, or account scope.");
		JsonArray output;
		try {
			// A payload that parses to an object or a scalar fails here, because only an ordered
			// array of output items is accepted.
			output = JsonNode.Parse(state.Payload) as JsonArray ?? throw new ArgumentException("Response state must contain ordered assistant output.");
			// Re-apply the allow-list to the authoritative assistant output. A caller cannot make the
			// serializer authoritative by shipping a planted field or an unknown provider item.
			if (!JsonNode.DeepEquals(output, Project(output, connection.Transport))) throw new ArgumentException("Response state contains unsupported fields.");
		} catch (Exception ex) when (ex is JsonException or InvalidOperationException) { throw new ArgumentException("Response state contains invalid assistant output."); }
		// Runs after projection, so matching against the message only ever sees allow-listed
		// output.
		ProviderContinuationStateCodec.MatchMessage(message, output, connection.Transport);
		return output;
	}
	/// <summary>Project exactly the adapter-owned carriage from assistant output.</summary>
	private JsonArray Project(JsonArray output, LlmTransport transport) {
		JsonArray projected = [];
		foreach (JsonNode? item in output) {
			if (item is not JsonObject source || source["type"]?.GetValue<string>() is not { } type) throw new ArgumentException("Response state contains an invalid output item.");
			// A type missing from the rules throws NotSupportedException, which differs from the
			// ArgumentException raised for malformed items.
			if (!rules.Items.TryGetValue(type, out string[]? allowed)) throw new NotSupportedException("The adapter cannot retain this assistant output type.");
			JsonObject projectedItem;
			// A null field list keeps the whole item as a deep copy; for messages this happens
			// only when content is an array of objects.
			if (allowed is null) {
				// Some provider-native blocks are intentionally opaque to this catalog. Retain only
				// them, and keep true content arrays ordered as native objects.
				if (type is "message" && (source["content"] is not JsonArray content || content.Any(part => part is not JsonObject))) throw new ArgumentException("Response state content must contain ordered assistant blocks.");
				projectedItem = (JsonObject)source.DeepClone();
			} else projectedItem = ProviderContinuationStateCodec.ProjectFields(source, allowed, transport);
			// Exclude user, system, and developer roles.
			if (type is "message" && projectedItem["role"]?.GetValue<string>() is not "assistant") throw new ArgumentException("Response state cannot contain non-assistant messages.");
			ProviderContinuationStateCodec.ValidateItem(projectedItem, transport, type);
			// The optional hook runs last and sees only the finished projected item.
			rules.ValidateItem?.Invoke(projectedItem, type);
			projected.Add(projectedItem);
		}
		return projected;
	}
}
