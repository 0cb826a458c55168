/*
 * Carries one batched model request as an immutable record set through object initializers; only
 * ModelId must be given, while Messages and Tools start as empty lists instead of null.
 */
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>A batched model request owned by the plugin process.</summary>
public sealed record PluginTurnRequest
{
    public required string ModelId { get; init; }
    public string? Instructions { get; init; }
    /// <summary>
    /// Callers can enumerate this without a null check unless an initializer sets it to null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<LlmChatMessage> Messages { get; init; } = [];
    public IReadOnlyList<LlmToolDefinition> Tools { get; init; } = [];
    public LlmToolChoice? ToolChoice { get; init; }
    /// <summary>
    /// Null means no value is given; the record itself does not check the range.
    /// </summary>
    public double? Temperature { get; init; }
    public int? MaxOutputTokens { get; init; }
    public bool ReturnToolCalls { get; init; }
    public bool PreserveContext { get; init; }
}
