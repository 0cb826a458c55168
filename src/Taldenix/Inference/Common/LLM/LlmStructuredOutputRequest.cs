using System.Text.Json;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Request for provider-backed structured output using a JSON Schema.
/// </summary>
public sealed record LlmStructuredOutputRequest
{
    /// <summary>
    /// Provider-local schema name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Optional schema description for providers that support it.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// JSON Schema used to constrain the model output.
    /// </summary>
    public required JsonElement Schema { get; init; }
}
