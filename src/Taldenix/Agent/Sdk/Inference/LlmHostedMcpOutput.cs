namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json;

/// <summary>
/// Hosted MCP-call output includes JSON error values when the hosted call
/// reports one.
/// </summary>
public sealed record LlmHostedMcpOutput(
    JsonElement? Arguments,
    JsonElement? Output,
    JsonElement? Error
) : LlmHostedToolOutput;
