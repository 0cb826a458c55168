using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Tickets.Jira;

/// <summary>
/// Atlassian Document Format, the JSON document Jira keeps descriptions and comments in: read to
/// plain text and to sections split at headings, and written from text and sections.
/// </summary>
internal static class Adf
{
    /// <summary>The document's text, one line a block.</summary>
    public static string ToText(JsonElement? document) => string.Join('\n', Blocks(document).SelectMany(block => Lines(block)));

    /// <summary>The document split at its headings; blocks before the first heading form a section with no heading.</summary>
    public static IReadOnlyList<TicketSection> ToSections(JsonElement? document)
    {
        var sections = new List<TicketSection>();
        string? heading = null;
        var lines = new List<string>();
        void Flush()
        {
            var text = string.Join('\n', lines).Trim('\n');
            if (heading is not null || text.Length > 0) sections.Add(new TicketSection(heading!, text));
        }
        foreach (var block in Blocks(document))
        {
            if (Type(block) == "heading") { Flush(); heading = Inline(block).Trim(); lines.Clear(); }
            else lines.AddRange(Lines(block));
        }
        Flush();
        return sections;
    }

    /// <summary>The text of the first section whose heading matches, or null when there is none.</summary>
    public static string? SectionText(JsonElement? document, Func<string, bool> isLabel) =>
        ToSections(document).FirstOrDefault(section => section.Heading is not null && isLabel(section.Heading))?.Text;

    /// <summary>
    /// The document with the matching section's blocks replaced by a heading and the given blocks;
    /// every other block is kept. Without such a section, the new one is added at the end.
    /// </summary>
    public static JsonObject ReplaceSection(JsonElement? document, Func<string, bool> isLabel, string heading, JsonArray blocks)
    {
        var kept = new JsonArray();
        var replaced = false;
        var skipping = false;
        foreach (var block in Blocks(document))
        {
            if (Type(block) == "heading")
            {
                skipping = !replaced && isLabel(Inline(block));
                if (skipping)
                {
                    replaced = true;
                    Append(kept, heading, blocks);
                    continue;
                }
            }
            if (!skipping) kept.Add(JsonNode.Parse(block.GetRawText()));
        }
        if (!replaced) Append(kept, heading, blocks);
        return Document(kept);
    }

    /// <summary>A document from sections: each heading, then one paragraph a line of its text.</summary>
    public static JsonObject FromSections(IReadOnlyList<TicketSection> sections)
    {
        var content = new JsonArray();
        foreach (var section in sections)
        {
            if (!string.IsNullOrWhiteSpace(section.Heading)) content.Add(Heading(section.Heading));
            foreach (var paragraph in Paragraphs(section.Text)) content.Add(paragraph);
        }
        return Document(content);
    }

    /// <summary>A document of plain text, one paragraph a line.</summary>
    public static JsonObject FromText(string text) => Document(new JsonArray([.. Paragraphs(text)]));

    /// <summary>A reply: a first line "Reply to comment N" linking to the answered comment, then the body.</summary>
    public static JsonObject Reply(string replyTo, Uri anchor, string body)
    {
        var marker = new JsonObject
        {
            ["type"] = "text",
            ["text"] = $"Reply to comment {replyTo}",
            ["marks"] = new JsonArray(new JsonObject { ["type"] = "link", ["attrs"] = new JsonObject { ["href"] = anchor.ToString() } }),
        };
        var content = new JsonArray(new JsonObject { ["type"] = "paragraph", ["content"] = new JsonArray(marker) });
        foreach (var paragraph in Paragraphs(body)) content.Add(paragraph);
        return Document(content);
    }

    public static JsonObject Paragraph(string text) => new()
    {
        ["type"] = "paragraph",
        ["content"] = text.Length == 0 ? new JsonArray() : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
    };

    private static JsonObject Heading(string text) => new()
    {
        ["type"] = "heading",
        ["attrs"] = new JsonObject { ["level"] = 2 },
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text.Trim() }),
    };

    private static void Append(JsonArray content, string heading, JsonArray blocks)
    {
        content.Add(Heading(heading));
        foreach (var block in blocks) content.Add(block?.DeepClone());
    }

    private static IEnumerable<JsonNode> Paragraphs(string text) =>
        text.Replace("\r", "", StringComparison.Ordinal).Trim('\n').Split('\n')
            .Where(line => line.Length > 0).Select(line => (JsonNode)Paragraph(line));

    private static JsonObject Document(JsonArray content) => new() { ["type"] = "doc", ["version"] = 1, ["content"] = content };

    private static IEnumerable<JsonElement> Blocks(JsonElement? document) =>
        document is { ValueKind: JsonValueKind.Object } doc && doc.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray()
            : [];

    private static string? Type(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String ? type.GetString() : null;

    /// <summary>A block's lines: a text block gives its text, a container (list, quote, panel) its children's lines.</summary>
    private static IEnumerable<string> Lines(JsonElement block)
    {
        if (Type(block) is "paragraph" or "heading" or "codeBlock") return Inline(block).Split('\n');
        return Blocks(block).SelectMany(child => Lines(child));
    }

    private static string Inline(JsonElement block)
    {
        var text = new System.Text.StringBuilder();
        foreach (var node in Blocks(block))
        {
            switch (Type(node))
            {
                case "text" when node.TryGetProperty("text", out var value) && value.ValueKind == JsonValueKind.String:
                    text.Append(value.GetString());
                    break;
                case "hardBreak":
                    text.Append('\n');
                    break;
                default:
                    if (node.TryGetProperty("attrs", out var attrs) && attrs.ValueKind == JsonValueKind.Object
                        && attrs.TryGetProperty("text", out var label) && label.ValueKind == JsonValueKind.String)
                        text.Append(label.GetString());
                    else text.Append(Inline(node));
                    break;
            }
        }
        return text.ToString();
    }
}
