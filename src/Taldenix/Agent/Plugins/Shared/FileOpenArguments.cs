/*
 * Carries a request to open a file: three Guids plus a path, passed as a JSON object of strings.
 * ToJson writes that object and Read parses it back. Read rejects any input that lacks a usable
 * field.
 */
using Taldenix.Agent.Sdk;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Shared;

internal sealed record FileOpenArguments(
    Guid Invocation,
    Guid ProjectId,
    Guid Owner,
    string Path)
{
    internal const string PluginId = "taldenix.fileviewer";
    internal const string SurfaceId = "files";

    /// <summary>
    /// Guids are written with the default ToString format, which Guid.TryParse in Read accepts.
    /// </summary>
    internal JsonElement ToJson()
        => JsonSerializer.SerializeToElement(new Dictionary<string, string>
        {
            ["invocation"] = Invocation.ToString(),
            ["projectId"] = ProjectId.ToString(),
            ["owner"] = Owner.ToString(),
            ["path"] = Path
        });

    internal static FileOpenArguments? Read(JsonElement? json)
    {
        if (json is not { ValueKind: JsonValueKind.Object } value)
        {
            return null;
        }
        // Gives null when the property is missing, is not a JSON string, or is not a parseable
        // Guid.
        Guid? Id(string name)
        {
            return value.TryGetProperty(name, out JsonElement field)
                   && field.ValueKind == JsonValueKind.String
                   && Guid.TryParse(field.GetString(), out Guid id)
                ? id : null;
        }
        // A missing or non-string path becomes "", so the final check rejects it.
        string path = value.TryGetProperty("path", out JsonElement item)
                      && item.ValueKind == JsonValueKind.String
            ? item.GetString()!
            : "";
        Guid? invocation = Id("invocation");
        Guid? project = Id("projectId");
        Guid? owner = Id("owner");
        // Every field is required. For example, an object whose owner is "x" but whose other
        // fields are valid gives null, not partial arguments.
        return invocation is not null && project is not null
               && owner is not null
               && !string.IsNullOrEmpty(path)
            ? new FileOpenArguments(
                invocation.Value,
                project.Value,
                owner.Value,
                path)
            : null;
    }
}
