using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// A tool <i>definition</i> whose <c>type</c> discriminator is not one the SDK recognizes — an
/// older SDK deserializing newer provider input.
/// </summary>
/// <remarks>
/// Mirrors <see cref="LlmClientToolCallUnrecognized"/> — the entire wire value is kept as
/// <see cref="Content"/>, whose serialized shape carries the <c>type</c> discriminator.
/// </remarks>
/// <param name="Type">The unrecognized <c>type</c> discriminator.</param>
/// <param name="Content">
/// The entire definition — including its type discriminator, <see cref="LlmClientToolDefinition.ExtensionData"/>,
/// and all provider-specific content, exactly as it appeared on the wire.
/// </param>
public sealed record LlmClientToolDefinitionUnrecognized(
    string Type,
    JsonElement Content) : LlmClientToolDefinition, IUnrecognizedJson<LlmClientToolDefinitionUnrecognized>
{
    /// <summary>Creates an instance for an unrecognized <paramref name="type"/> and its whole wire element.</summary>
    public static LlmClientToolDefinitionUnrecognized Create(string type, JsonElement content) => new(type, content);
}
