/*
 * Describes what a tool hands back to the agent: a list of content items, a failure flag and
 * optional JSON payloads. Ok and Error wrap one text item. Content items serialize with a "type"
 * field that picks the text, binary or resource subtype.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

public sealed record ToolContentOmission(
    string Location,
    long OriginalLength);

public sealed record AgentToolResult(
    IReadOnlyList<ToolContent> Content,
    bool Failed = false,
    JsonElement? StructuredContent = null,
    JsonElement? Details = null)
{
    /// <summary>
    /// Ok and Error leave this false, so a turn ends only when a caller sets it in an initializer.
    /// </summary>
    public bool EndsTurn { get; init; }

    public static AgentToolResult Ok(string text) =>
        new([new ToolTextContent(text)]);

    /// <summary>
    /// Differs from Ok only by setting Failed to true.
    /// </summary>
    public static AgentToolResult Error(string text) =>
        new([new ToolTextContent(text)], Failed: true);
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ToolTextContent), "text")]
[JsonDerivedType(typeof(ToolBinaryContent), "binary")]
[JsonDerivedType(typeof(ToolResourceContent), "resource")]
public abstract record ToolContent
{
    /// <summary>
    /// Every item starts with the Model audience unless an initializer overrides it.
    /// </summary>
    public ToolContentAudience Audience { get; init; } = ToolContentAudience.Model;
    public double? Priority { get; init; }
    public DateTimeOffset? LastModified { get; init; }
    public JsonElement? Metadata { get; init; }
}

public sealed record ToolTextContent(string Text) : ToolContent;

public sealed record ToolBinaryContent(
    ToolBinaryKind Kind,
    string MediaType,
    ReadOnlyMemory<byte> Data,
    string? FileName = null) : ToolContent;
