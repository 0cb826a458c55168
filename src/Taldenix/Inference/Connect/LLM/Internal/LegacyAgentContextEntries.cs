using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

// The format-2 agent context that LlmAgentContextJsonConverter still reads and upgrades to format 3.

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record LegacyContextEntry(string Id, string TurnId, LegacyContextMessage Message);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record LegacyContextMessage(string Role, string Content)
{
    public LlmContinuationState? ContinuationState { get; init; }
    public IReadOnlyList<LlmOmittedAttachment> OmittedAttachments { get; init; } = [];
    public IReadOnlyList<LegacyAttachment> Attachments { get; init; } = [];
    public IReadOnlyList<LegacyToolCall> ToolCalls { get; init; } = [];
    public IReadOnlyList<LegacyContextToolResult> ToolResults { get; init; } = [];
}

internal sealed record LegacyAttachment(LlmBinaryKind Kind, string FileName, string MediaType, ReadOnlyMemory<byte> Data);

internal sealed record LegacyToolCall(string Id, string Name, string ArgumentsJson);

internal sealed record LegacyContextToolResult(string ToolCallId, LegacyToolOutput Output);

internal sealed record LegacyToolOutput
{
    public IReadOnlyList<LegacyToolOutputPart> Parts { get; init; } = [];
    public JsonElement? StructuredContent { get; init; }
    public bool IsError { get; init; }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LegacyToolOutputText), "text")]
[JsonDerivedType(typeof(LegacyToolOutputBinary), "binary")]
[JsonDerivedType(typeof(LegacyToolOutputResource), "resource")]
internal abstract record LegacyToolOutputPart;

internal sealed record LegacyToolOutputText(string Text) : LegacyToolOutputPart;

internal sealed record LegacyToolOutputBinary(LlmBinaryKind Kind, string MediaType, ReadOnlyMemory<byte> Data, string? FileName = null) : LegacyToolOutputPart;

internal sealed record LegacyToolOutputResource(string Uri) : LegacyToolOutputPart
{
    public string? Name { get; init; }
    public string? MediaType { get; init; }
    public string? Text { get; init; }
    public ReadOnlyMemory<byte>? Data { get; init; }
}
