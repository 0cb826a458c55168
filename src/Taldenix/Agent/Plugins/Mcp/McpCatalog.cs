using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>A tool a connection offers, as its "name", free "description" and the JSON Schemas of its
/// inputs and outputs.</summary>
internal sealed record McpTool(string Name, string Description, JsonElement InputSchema, JsonElement? OutputSchema);

/// <summary>A resource a connection offers: its "uri", its "name" and optional "title", "description",
/// "mimeType" and byte "size", along with the whole definition it was read from.</summary>
internal sealed record McpResource(
    string Uri, string Name, string? Title, string? Description, string? MimeType,
    long? Size, JsonElement Definition);

/// <summary>A template a connection offers for its resources: the URI template, its name and optional
/// title, description and MIME type, along with the whole definition it was read from.</summary>
internal sealed record McpResourceTemplate(
    string UriTemplate, string Name, string? Title, string? Description, string? MimeType,
    JsonElement Definition);
