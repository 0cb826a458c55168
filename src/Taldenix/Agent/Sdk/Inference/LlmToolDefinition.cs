/*
 * Tool definition: a required name, a required JSON input schema, and an optional description.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmToolDefinition : LlmClientToolDefinition
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required JsonElement InputSchema { get; init; }
}
