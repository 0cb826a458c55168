using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// One chat message as Connect passes it to providers: role and text, with attachments, tool calls
/// and tool results. The SDK's LlmChatMessage mirrors it (InferenceMirror maps the two).
/// </summary>
public sealed record LlmChatMessage(string Role, string Content)
{
    public LlmContinuationState? ContinuationState { get; init; }

    public IReadOnlyList<LlmOmittedAttachment> OmittedAttachments { get; init; } = [];

    public IReadOnlyList<LlmMessageAttachment> Attachments { get; init; } = [];

    public IReadOnlyList<LlmClientToolCall> ToolCalls { get; init; } = [];

    public IReadOnlyList<LlmClientToolResult> ToolResults { get; init; } = [];
}
