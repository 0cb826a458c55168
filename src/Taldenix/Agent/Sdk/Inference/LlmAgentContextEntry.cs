using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// One entry of conversation history, tying a chat message to its entry id and the turn it belongs
/// to.
/// </summary>
public sealed record LlmAgentContextEntry(string Id, string TurnId, LlmChatMessage Message)
{
	/// <summary>Additional provider-specific entry data returned by a compatible runtime.</summary>
	[JsonExtensionData]
	public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
