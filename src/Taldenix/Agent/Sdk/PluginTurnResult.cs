using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Result of executing one streamed plugin model turn.</summary>
/// <param name="Text">Concatenated assistant text.</param>
/// <param name="ToolCalls">Normalized tool invocations requested by the model.</param>
/// <param name="CompletionReason">Provider or local completion reason.</param>
/// <param name="Error">Provider execution error, if any.</param>
/// <param name="Usage">Token usage reported by the provider.</param>
/// <param name="ModelId">Provider model identifier.</param>
public sealed record PluginTurnResult(
    string Text,
    IReadOnlyList<PluginToolCall> ToolCalls,
    string CompletionReason,
    string? Error,
    LlmUsage Usage,
    string ModelId);

/// <summary>Normalized tool call emitted by a provider.</summary>
/// <param name="Id">Provider tool-use identifier.</param>
/// <param name="Name">Registered tool name.</param>
/// <param name="ArgumentsJson">Raw JSON arguments.</param>
/// <param name="Rejection">Normalization rejection diagnostic, when arguments were invalid.</param>
public sealed record PluginToolCall(
    string Id,
    string Name,
    string ArgumentsJson,
    string? Rejection);
