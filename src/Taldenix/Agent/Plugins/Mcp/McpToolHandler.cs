/*
 * Runs one MCP tool by connecting through the supplied factory, calling the named tool and turning
 * its JSON result into agent tool content. Each part of the content array is mapped by type and
 * then annotated. The isError flag, structured content and a clone of the whole result are carried
 * along with the parts. Malformed results become an error result with a text explanation, while
 * connection and call failures propagate.
 */
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Forwards an MCP tool call and maps its result.</summary>
internal sealed class McpToolHandler(Func<CancellationToken, Task<McpConnection>> connect, string name) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var connection = await connect(cancellationToken).ConfigureAwait(false);
        // Connecting and calling happen outside the try below, so their exceptions reach the
        // caller unchanged.
        var result = await connection.CallAsync(name, input, cancellationToken, context).ConfigureAwait(false);
        // isError counts only when literally true, and structuredContent is kept only as an
        // object. A missing property raises KeyNotFoundException, bad base64 raises
        // FormatException and a non-string read as a string raises InvalidOperationException; each
        // of these yields an error result.
        try { return new(result.GetProperty("content").EnumerateArray().Select(Map).ToArray(), result.TryGetProperty("isError", out var error) && error.ValueKind == JsonValueKind.True, result.TryGetProperty("structuredContent", out var structured) && structured.ValueKind == JsonValueKind.Object ? structured.Clone() : null, result.Clone()); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or JsonException or FormatException or KeyNotFoundException) { return new([new ToolTextContent($"MCP result could not be projected ({exception.GetType().Name}): {exception.Message}")], true, null, result.Clone()); }
    }

    private static ToolContent Map(JsonElement part)
    {
        // A part with no type or an unknown type becomes a text placeholder instead of failing the
        // whole result.
        var type = part.TryGetProperty("type", out var value) ? value.GetString() : null;
        var mapped = type switch
        {
            "text" => (ToolContent)new ToolTextContent(part.GetProperty("text").GetString() ?? ""),
            "image" => Binary(part, ToolBinaryKind.Image), "audio" => Binary(part, ToolBinaryKind.Audio),
            "resource_link" => new ToolResourceContent(Reference(part), null),
            "resource" => Resource(part.GetProperty("resource")), _ => new ToolTextContent($"[MCP content type '{type ?? "unknown"}' could not be delivered.]") };
        return Annotate(mapped, part);
    }

    internal static ToolContent Annotate(ToolContent mapped, JsonElement part)
    {
        var audience = ToolContentAudience.Model; double? priority = null; DateTimeOffset? modified = null;
        if (part.TryGetProperty("annotations", out var annotations))
        {
            // Without an audience array, content is for the model. With one, the flags start empty
            // and each entry adds User for "user" and Model for anything else, so
            // ["user","assistant"] gives both and [] gives none.
            if (annotations.TryGetProperty("audience", out var values)) { audience = ToolContentAudience.None; foreach (var value in values.EnumerateArray()) audience |= value.GetString() == "user" ? ToolContentAudience.User : ToolContentAudience.Model; }
            // A priority outside 0 to 1, such as 1.5, is dropped rather than clamped.
            if (annotations.TryGetProperty("priority", out var number) && number.TryGetDouble(out var weight) && weight is >= 0 and <= 1) priority = weight;
            if (annotations.TryGetProperty("lastModified", out var text) && text.TryGetDateTimeOffset(out var parsed)) modified = parsed;
        }
        return mapped with { Audience = audience, Priority = priority, LastModified = modified,
            Metadata = part.TryGetProperty("_meta", out var metadata) ? metadata.Clone() : null };
    }

    /// <summary>
    /// A null mimeType falls back to application/octet-stream, while a missing data field throws
    /// and is handled by ExecuteAsync.
    /// </summary>
    private static ToolBinaryContent Binary(JsonElement part, ToolBinaryKind kind) => new(kind, part.GetProperty("mimeType").GetString() ?? "application/octet-stream", Convert.FromBase64String(part.GetProperty("data").GetString() ?? ""));
    private static ToolResourceContent Resource(JsonElement value)
    {
        // Text wins when both text and blob are present; with neither, the resource carries only
        // its reference.
        ToolResourceBody? body = value.TryGetProperty("text", out var text) ? new ToolResourceText(text.GetString() ?? "")
            : value.TryGetProperty("blob", out var blob) ? new ToolResourceBytes(Convert.FromBase64String(blob.GetString() ?? "")) : null;
        return new(Reference(value), body);
    }

    /// <summary>
    /// uri is required and the other fields are optional; size is kept only when it reads as a
    /// 64-bit integer.
    /// </summary>
    internal static ToolResourceReference Reference(JsonElement part) => new(part.GetProperty("uri").GetString() ?? "",
        part.TryGetProperty("name", out var name) ? name.GetString() : null, part.TryGetProperty("title", out var title) ? title.GetString() : null,
        part.TryGetProperty("description", out var description) ? description.GetString() : null,
        part.TryGetProperty("mimeType", out var type) ? type.GetString() : null, part.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes) ? bytes : null);
}
