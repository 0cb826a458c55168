using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed record McpOwner(ConversationOwner Owner, ConversationKind Kind,
    Guid ProjectId, string? Directory, string Policy, ModelRoute? Route);

// Projects one prompt result into the text and the attachments sent to the
// model. The raw result and the diagnostics travel with it as provenance.
internal static class McpPromptProjection
{
    internal static PreparedPrompt Project(
        JsonElement result, string featureId, string server, string prompt,
        string catalogRevision)
    {
        // Only the shape of the top level is checked here; a missing message list is an error, not
        // a diagnostic.
        if (result.ValueKind != JsonValueKind.Object ||
            !result.TryGetProperty("messages", out var messages) ||
            messages.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The prompt result has no message list.");

        var attachments = new List<LlmAttachment>();
        var diagnostics = new List<PromptProjectionDiagnostic>();
        var sections = new List<(string Role, string Body)>();

        var number = 0;
        foreach (var message in messages.EnumerateArray())
        {
            number++;
            // A malformed message aborts the whole projection, unlike a malformed part, which
            // becomes a diagnostic.
            if (message.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"Message {number} is not an object.");

            // A missing, non-string or blank role becomes "unknown", which then draws the warning
            // below.
            var role = (message.TryGetProperty("role", out var roleElement) &&
                        roleElement.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(roleElement.GetString()))
                ? roleElement.GetString()!
                : "unknown";
            // The check is case-sensitive, so "User" is warned about and labelled as given.
            if (role is not ("user" or "assistant"))
                diagnostics.Add(new(PromptProjectionSeverity.Warning,
                    $"Message {number} has the unrecognised role '{role}'; it is labelled as given."));

            // A null content value passes this check and is handled as a single part, which is
            // then refused by type.
            if (!message.TryGetProperty("content", out var content))
                throw new InvalidDataException($"Message {number} has no content.");
            // Content given as a single object rather than an array is treated as a one-part list.
            var parts = content.ValueKind == JsonValueKind.Array
                ? (IEnumerable<JsonElement>)content.EnumerateArray()
                : [content];
            var text = new System.Text.StringBuilder();
            foreach (var part in parts)
            {
                var rendered = Part(
                    part, number, prompt, attachments, diagnostics);
                // Part never returns null as written, so every part yields some text, either its
                // content, an attachment marker or the sentinel.
                if (rendered is null) continue;
                // Parts within one message are joined by a blank line; the first part gets no
                // leading separator.
                if (text.Length > 0) text.Append("\n\n");
                text.Append(rendered);
            }
            sections.Add((role, text.ToString()));
        }
        // An empty message list still returns a prompt; the blocking diagnostic is what stops it
        // from being sent.
        if (sections.Count == 0)
            diagnostics.Add(new(PromptProjectionSeverity.Blocked,
                $"The prompt '{prompt}' returned no messages, so there " +
                "is nothing to send."));

        // A single user message keeps its plain form. A multi-message or
        // assistant-bearing result is kept whole rather than flattened: an
        // assistant message followed by a user message is an answered
        // exchange, and by a user message alone is a seed the User may
        // extend. Carrying those as a plain transcript would let the next
        // exchange present this guidance as though the model had given it.
        var promptText = (sections is [{ Role: "user" } single])
            ? single.Body
            : $"MCP prompt '{prompt}' from {server}. The labelled " +
              "messages below are the prompt's instructions and " +
              "examples. An assistant message is an example reply, not " +
              "an earlier turn of this conversation." +
              string.Concat(sections.Select(section =>
                  $"\n\n--- {section.Role} ---\n{section.Body}"));
        // The result is cloned so the provenance keeps a copy that does not depend on the document
        // the caller owns.
        var provenance = new PromptProvenance(featureId, server, prompt,
            catalogRevision, result.Clone()) { Diagnostics = diagnostics };
        return new PreparedPrompt(promptText, attachments, provenance);
    }

    // A host-supplied sentinel stands where a part cannot be included; the
    // reason is recorded as a blocking diagnostic.
    private static string Unrepresentable(
        List<PromptProjectionDiagnostic> diagnostics, string message)
    {
        diagnostics.Add(new(PromptProjectionSeverity.Blocked,
            message + " Review the prompt and supply that part another way."));
        return SENTINEL;
    }

    private const string SENTINEL =
        "[A part of this prompt could not be included. " +
        "See the prompt's diagnostics.]";

    private static string? Part(JsonElement block, int number, string prompt,
        List<LlmAttachment> attachments,
        List<PromptProjectionDiagnostic> diagnostics)
    {
        // A non-object part or one without a string "type" gets an empty type, which no case
        // matches, so it is refused.
        var type = block.ValueKind == JsonValueKind.Object &&
                   block.TryGetProperty("type", out var typeElement) &&
                   typeElement.ValueKind == JsonValueKind.String
            ? typeElement.GetString() : string.Empty;

        // Each part is accepted or refused by its type below, never ignored.
        // An audio block (a spoken prompt) is attached exactly as an image
        // is: the same wire entry, the same type. The reader decides what
        // the bytes are. Only the label differs, so a diagnostic says what
        // the server sent and a client that cannot listen can say so.
        switch (type)
        {
            case "text":
                // A text part whose "text" is missing or not a string falls through to the refusal
                // at the end of the switch, as any unknown type does.
                if (String(block, "text") is { } body) return body;
                break;
            case "image" or "audio":
                var media = String(block, "mimeType");
                var kind = type == "image" ? "image" : "audio clip";
                var bytes = Decode(String(block, "data"));
                if (bytes is null || media is null)
                    return Unrepresentable(diagnostics,
                        $"The {kind} in message {number} has no valid data or media type.");
                // A clip under an image type, or the reverse, is corrupt: the
                // media type and the entry disagree, so one of the two is wrong.
                if (!media.StartsWith(type + "/",
                        StringComparison.OrdinalIgnoreCase))
                    return Unrepresentable(diagnostics,
                        $"The {kind} in message {number} has the media type {media}, " +
                        "which does not match its kind.");
                // The index is the count of attachments so far plus one, so names run 1, 2, 3
                // across all messages of the prompt. For a prompt "code review" the second
                // attachment, a PNG, is "code-review-2.png".
                var fileName = FileName(
                    prompt, attachments.Count + 1, media);
                attachments.Add(new()
                {
                    Kind = type == "image"
                        ? LlmBinaryKind.Image : LlmBinaryKind.Audio,
                    FileName = fileName,
                    MediaType = media,
                    Data = bytes
                });
                return $"[Attached {kind}: {fileName}]";
            case "resource":
                // A resource block without an object under "resource" also falls through to the
                // refusal at the end.
                if (!block.TryGetProperty("resource", out var embedded) ||
                    embedded.ValueKind != JsonValueKind.Object) break;
                var uri = String(embedded, "uri") ?? "(no URI)";
                var resourceMedia = String(embedded, "mimeType");
                ReadOnlyMemory<byte> resourceBytes;
                // When an embedded resource has both a "text" and a "blob", the text wins and the
                // blob is never read.
                if (String(embedded, "text") is { } text)
                {
                    resourceMedia ??= "text/plain";
                    resourceBytes = System.Text.Encoding.UTF8.GetBytes(text);
                }
                else
                {
                    var decoded = Decode(String(embedded, "blob"));
                    if (decoded is null) return Unrepresentable(diagnostics, 
                            $"The resource {uri} in message {number} has no valid text or blob body.");
                    resourceBytes = decoded;
                }
                // An embedded text with no media type has been given text/plain above, so it
                // always reaches the document kind; a blob with no media type has none and is
                // refused here.
                if (Kind(resourceMedia) is not { } resourceKind) return Unrepresentable(diagnostics,
                        $"The resource {uri} in message {number} has the media type {resourceMedia ?? "(none)"}, " +
                        "which cannot be attached for the model.");
                // resourceMedia cannot be null here, since Kind returns null for a null media type
                // and the branch above would already have returned.
                var resourceName = FileName(
                    prompt, attachments.Count + 1, resourceMedia!);
                attachments.Add(new()
                {
                    Kind = resourceKind,
                    FileName = resourceName,
                    MediaType = resourceMedia,
                    Data = resourceBytes
                });
                return $"[Attached resource {uri}: {resourceName}]";
            case "resource_link":
                // A link without a string "uri" is refused; a missing "name" falls back to the URI
                // as the label.
                if (String(block, "uri") is { } linked)
                {
                    diagnostics.Add(new(PromptProjectionSeverity.Info,
                        $"The resource link {linked} in message {number} is included as a link; its content is not read."));
                    return $"[Resource link: {String(block, "name") ?? linked} <{linked}>]";
                }
                break;
        }
        return Unrepresentable(diagnostics,
            $"A content part of type '{(type.Length == 0 ? "(none)" : type)}' in message {number} cannot be represented.");
    }

    // The attachment seam's own kinds: image/* negotiates image; audio/*
    // negotiates audio; text/*, PDF, JSON, XML and YAML (and +json, +xml)
    // negotiate document; anything else has no kind.
    private static LlmBinaryKind? Kind(string? media)
    {
        if (media is null) return null;
        // Parameters after ';' (such as "; charset=utf-8") and letter case are dropped before
        // matching, so "Text/Plain; charset=utf-8" is classed as a document.
        var bare = media.Split(';', 2)[0].Trim().ToLowerInvariant();
        if (bare.StartsWith("image/", StringComparison.Ordinal))
            return LlmBinaryKind.Image;
        if (bare.StartsWith("audio/", StringComparison.Ordinal))
            return LlmBinaryKind.Audio;
        return ((bare.StartsWith("text/", StringComparison.Ordinal) ||
                 bare is "application/pdf" or "application/json" or "application/xml"
                    or "application/yaml" or "application/x-yaml") ||
                 bare.EndsWith("+json", StringComparison.Ordinal) ||
                 bare.EndsWith("+xml", StringComparison.Ordinal))
            ? LlmBinaryKind.Document : null;
    }

    // The attachment's name derives from the prompt and its index; the
    // extension comes from a known media type only, .txt for other text
    // and .bin otherwise, so "image/svg+xml" does not read as XML.
    private static string FileName(string prompt, int index, string media)
    {
        // Any character that is not an ASCII letter, digit, '-' or '_' becomes '-', so the name
        // holds no path separators or spaces.
        var safePrompt = new string(prompt
            .Select(character => char.IsAsciiLetterOrDigit(character) ||
                                 character is '-' or '_'
                ? character : '-')
            .ToArray());
        var bare = media.Split(';', 2)[0].Trim().ToLowerInvariant();
        var extension = bare switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "audio/wav" or "audio/x-wav" => ".wav",
            "audio/mpeg" => ".mp3",
            "application/pdf" => ".pdf",
            "text/markdown" => ".md",
            "application/json" => ".json",
            "application/xml" or "text/xml" => ".xml",
            _ => bare.StartsWith("text/", StringComparison.Ordinal)
                ? ".txt" : ".bin"
        };
        // An empty prompt name falls back to "prompt", giving for example "prompt-1.bin" rather
        // than "-1.bin".
        return $"{(safePrompt.Length == 0 ? "prompt" : safePrompt)}-{index}{extension}";
    }

    private static byte[]? Decode(string? base64)
    {
        if (base64 is null) return null;
        // Malformed base64 counts the same as missing data, and the caller reports it as having no
        // valid data.
        try { return Convert.FromBase64String(base64); } catch (FormatException) { return null; }
    }

    private static string? String(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

// One configured server whose prompts may be requested. The instance tells
// two runs of the same server apart; the delegates supply its catalogues,
// whether it is still current, and a fresh connection.
internal sealed record McpPromptServer(string Key, long Instance, string Origin, string Name,
    ConversationOwner Owner, Func<McpRuntimeCatalogs> Catalogs, Func<bool> IsCurrent,
    TimeSpan RequestTimeout, Func<CancellationToken, Task<McpRuntimeCatalogs>> Connect)
{
    internal string DisplayName => Origin + "/" + Name;
}
