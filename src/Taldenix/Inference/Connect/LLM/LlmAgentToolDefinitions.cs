using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// The accepted, transport-neutral input schema for a proposed non-shell agent tool.
/// </summary>
/// <param name="InputSchema">A JSON object schema that the provider must validate against.</param>
/// <remarks>
/// Schema equality is structural and ignores object-property order. Properties that are omitted or <c>null</c> remain
/// absent/absent. Explicit placeholder properties and the non-property-name <c>KeyValue</c> distribution metadata are
/// present data and remain constraint-bearing.
/// </remarks>
public sealed partial record LlmAgentToolDefinition
{
    /// <summary>
    /// A schema that accepts exactly an object with no properties. This supports a genuine no-argument tool.
    /// </summary>
    public static LlmAgentToolDefinition EmptyObject { get; } = new(EmptyObjectSchema());

    /// <summary>Initializes an exact, properly defaulted tool definition or payload.</summary>
    public LlmAgentToolDefinition(JsonObject? InputSchema) => this.InputSchema = (JsonObject?)(InputSchema ?? EmptyObjectSchema()).DeepClone();
}
