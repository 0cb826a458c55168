/*
 * Collects one parsed chat response into a single immutable value: the text and completion status,
 * model and refusal details, usage, tool calls, citations, continuation state, structured-output
 * validation and diagnostics. Text, Status and Diagnostics must be set at construction, and the
 * other members are optional.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Connector-internal type that aggregates extracted per-message content,
/// completion metadata, and accumulated provider diagnostics into one
/// return value.
/// </summary>
///
/// <remarks>
/// <para>
/// Generated resources are copied through
/// <see cref="ResourceContract.CopyGeneratedResources"/> when assigned.
/// </para>
/// </remarks>
internal sealed record LlmChatResult
{
    /// <summary>
    /// Starts as an empty array, so a result built without setting GeneratedResources reads as an
    /// empty list rather than null.
    /// </summary>
    private readonly IReadOnlyList<InferenceResourceCommitResult> _generatedResources = Array.Empty<InferenceResourceCommitResult>();

    public required string Text { get; init; }
    public string? ModelId { get; init; }
    public string? ModelRevision { get; init; }
    public string? Refusal { get; init; }
    public string? RefusalCategory { get; init; }
    public required LlmCompletionStatus Status { get; init; }
    public string? FinishReason { get; init; }
    public string? IncompleteReason { get; init; }
    public LlmUsage? Usage { get; init; }
    public string? ProviderResponseId { get; init; }
    /// <summary>
    /// ToolCalls and Citations also default to empty arrays when the initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<LlmClientToolCall> ToolCalls { get; init; } = Array.Empty<LlmClientToolCall>();
    public IReadOnlyList<LlmCitation> Citations { get; init; } = Array.Empty<LlmCitation>();
    public IReadOnlyList<InferenceResourceCommitResult> GeneratedResources
    {
        get => _generatedResources;
        // An assigned list is passed through ResourceContract.CopyGeneratedResources before being
        // stored, and the getter returns that stored result.
        init => _generatedResources = ResourceContract.CopyGeneratedResources(value);
    }
    public LlmContinuationState? ContinuationState { get; init; }
    public LlmStructuredOutputValidation? StructuredOutput { get; init; }
    public required LlmProviderDiagnostics Diagnostics { get; init; }
    public int OmittedContinuationStateCount { get; init; } = 0;
}
