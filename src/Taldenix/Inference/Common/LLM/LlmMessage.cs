using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// A complete message in a model conversation.
/// </summary>
/// <param name="Role">The message participant, such as <c>system</c>, <c>user</c>, or <c>assistant</c>.</param>
/// <param name="Content">The message content in the model's canonical text format.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmMessage(
    string Role,
    string Content)
{
    
    /// <summary>
    /// Opaque continuation state produced by a prior model response, when the
    /// transport requires it for a later request. It belongs to
    /// <see cref="LlmContinuationState.ImplementationId"/>; see
    /// <see cref="LlmContinuationState"/>.
    /// </summary>
    public LlmContinuationState? ContinuationState
    {
        get => _continuationState;
        // Null when no prior response produced state for this message.
        init => _continuationState = value;
    }
    private readonly LlmContinuationState? _continuationState;

    
    /// <summary>
    /// Image, document, audio, video, or other binary inputs that accompany this
    /// message. Empty for normal text-only messages.
    /// </summary>
    public IReadOnlyList<LlmMessageAttachment?> Attachments
    {
        get => _attachments;
        // Defaults to an empty array so text-only messages never expose null; an initializer can
        // still assign null, and the element type admits null entries, so consumers should check
        // both.
        init => _attachments = value;
    }
    private readonly IReadOnlyList<LlmMessageAttachment?> _attachments = Array.Empty<LlmMessageAttachment>();

    
    /// <summary>
    /// Client-hosted tool calls made by the assistant in this message. A
    /// non-empty collection marks the message as a tool-call assistant message,
    /// regardless of whether the text content is empty or nonempty.
    /// </summary>
    public IReadOnlyList<LlmClientToolCall?> ToolCalls
    {
        get => _toolCalls;
        // Any non-empty list marks this as a tool-call assistant message even when Content also
        // carries text.
        init => _toolCalls = value;
    }
    private readonly IReadOnlyList<LlmClientToolCall?> _toolCalls = Array.Empty<LlmClientToolCall>();

    
    /// <summary>
    /// Client-hosted tool results conveyed in this message. A non-empty collection
    /// typically marks the message as a tool-result message, though a provider
    /// may additionally accept unrelated sibling content.
    /// </summary>
    public IReadOnlyList<LlmClientToolResult?> ToolResults
    {
        get => _toolResults;
        // A non-empty list usually makes this a tool-result message, but other content may sit
        // beside it for some providers.
        init => _toolResults = value;
    }
    private readonly IReadOnlyList<LlmClientToolResult?> _toolResults = Array.Empty<LlmClientToolResult>();
}
