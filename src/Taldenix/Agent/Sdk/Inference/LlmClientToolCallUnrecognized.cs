using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// A tool call whose <c>type</c> discriminator is not one the SDK recognizes — an older SDK
/// deserializing newer provider output, or one speaking a different wire protocol. It preserves
/// the whole element — type included — in <see cref="Content"/> so the call round-trips without
/// loss.
/// </summary>
/// <remarks>
/// <para>
/// Clients only ever receive this type: <see cref="LlmModelMessageResponse.ToolCalls"/> and
/// assistant <see cref="LlmChatMessage.ToolCalls"/> are typed by their tool system, which declares
/// it an <see cref="OpenPolymorphicListConverter"/> list that materializes unrecognized entries as
/// this type rather than throwing.
/// </para>
/// <para>
/// Its data lives in the typed <see cref="Type"/> and <see cref="Content"/> properties. There is
/// deliberately <b>no</b> JSON extension-data bag of its own: the base type's
/// <see cref="LlmClientToolCall.ExtensionData"/> already is that bag.
/// </para>
/// </remarks>
/// <param name="Type">The unrecognized <c>type</c> discriminator.</param>
/// <param name="Content">
/// The entire call — including its type discriminator, <see cref="LlmClientToolCall.Id"/>,
/// <see cref="LlmClientToolCall.ExtensionData"/>, and all provider-specific content, exactly as it appeared on the wire.
/// </param>
public sealed record LlmClientToolCallUnrecognized(
    string Type,
    JsonElement Content) : LlmClientToolCall(Id: "unknown"), IUnrecognizedJson<LlmClientToolCallUnrecognized>
{
    /// <summary>Creates an instance for an unrecognized <paramref name="type"/> and its whole wire element.</summary>
    public static LlmClientToolCallUnrecognized Create(string type, JsonElement content) => new(type, content);
}
