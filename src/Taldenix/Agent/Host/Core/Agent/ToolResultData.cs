using System.Buffers;
using System.IO;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Copies a tool result so that no content item, byte body or JSON node aliases the tool's own
/// storage. Capture is a pure body-to-memory conversion.
/// </summary>
public static class ToolResultData
{
    /// <summary>The envelope with every item and JSON node that could alias plugin storage replaced.</summary>
    /// <exception cref="InvalidDataException">A tool returned an unknown body implementation.</exception>
    public static AgentToolResult Capture(AgentToolResult result)
    {
        // Content is checked separately because the copy below enumerates it; a null list would
        // otherwise fail inside the projection rather than as an argument error.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(result.Content);
        return new AgentToolResult(
            Array.AsReadOnly(result.Content.Select(CaptureContent).ToArray()),
            result.Failed,
            CopyJson(result.StructuredContent),
            CopyJson(result.Details)) { EndsTurn = result.EndsTurn };
    }

    /// <summary>
    /// Every known content and body shape is rebuilt from its parts, so an unrecognised subclass
    /// throws instead of being passed through still sharing the tool's storage.
    /// </summary>
    internal static ToolContent CaptureContent(ToolContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        ToolContent owned = content switch
        {
            ToolTextContent text => new ToolTextContent(text.Text),
            ToolBinaryContent binary => new ToolBinaryContent(binary.Kind, binary.MediaType, binary.Data.ToArray(), binary.FileName),
            ToolResourceContent resource => new ToolResourceContent(
                resource.Resource with { },
                resource.Body switch
                {
                    ToolResourceText text => new ToolResourceText(text.Text),
                    ToolResourceBytes bytes => new ToolResourceBytes(bytes.Data.ToArray()),
                    null => null,
                    _ => throw new InvalidDataException("The tool returned an unknown resource body type."),
                }),
            _ => throw new InvalidDataException("The tool returned an unknown content type."),
        };
        // The shared annotations are reapplied after the switch so every content kind keeps them,
        // with the metadata node cloned rather than referenced.
        return owned with
        {
            Audience = content.Audience,
            Priority = content.Priority,
            LastModified = content.LastModified,
            Metadata = CopyJson(content.Metadata),
        };
    }

    /// <summary>
    /// An undefined element becomes a default element instead of calling Clone, which would throw
    /// on it; null stays null and any other value is cloned into its own document.
    /// </summary>
    internal static JsonElement? CopyJson(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Undefined } ? default(JsonElement) : value?.Clone();
}
