using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>
/// The panel invocation a Git diff tool call hands the Git panel - the requesting session and what
/// to diff; <see cref="ToJson"/> and <see cref="Read"/> are its one serialization.
/// </summary>
/// <param name="Invocation">A fresh token identifying this open.</param>
/// <param name="Owner">The owning session.</param>
/// <param name="Path">The absolute path of the file whose diff to show.</param>
/// <param name="GitReference">An optional reference to diff against.</param>
internal sealed record GitDiffArguments(Guid Invocation, Guid Owner, string Path, string? GitReference)
{
    /// <summary>The four fields as the invocation's payload.</summary>
    internal JsonElement ToJson()
    {
        Dictionary<string, string> fields = new()
        {
            ["invocation"] = Invocation.ToString(),
            ["owner"] = Owner.ToString(),
            ["path"] = Path,
        };
        // Omitted entirely when null rather than written as a JSON null, so Read sees a missing
        // property and restores null.
        if (GitReference is not null)
        {
            fields["gitReference"] = GitReference;
        }

        return JsonSerializer.SerializeToElement(fields);
    }

    /// <summary>The payload back into the four fields, or null when the invocation or owner is missing or not a GUID or there is no path.</summary>
    internal static GitDiffArguments? Read(JsonElement? json)
    {
        // A null payload or any non-object value, such as an array or string, yields null instead
        // of throwing.
        if (json is not { ValueKind: JsonValueKind.Object } payload)
        {
            return null;
        }

        // The path must be a non-empty string; a gitReference that is absent or not a string reads
        // back as null.
        return Guid.TryParse(Text(payload, "invocation"), out Guid invocation)
            && Guid.TryParse(Text(payload, "owner"), out Guid owner)
            && Text(payload, "path") is { Length: > 0 } path
            ? new GitDiffArguments(invocation, owner, path, Text(payload, "gitReference"))
            : null;
    }

    /// <summary>
    /// A property that is present but holds a number, null or object counts as absent.
    /// </summary>
    private static string? Text(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
