using System.Text.Json.Nodes;

namespace Taldenix.Tickets.Jira;

/// <summary>The CHECKLIST section of a Jira description: one "[ ] text" or "[x] text" line an item.</summary>
internal static class JiraChecklist
{
    /// <summary>Whether a heading names the checklist section.</summary>
    public static bool IsLabel(string heading) =>
        string.Equals(heading.Trim().TrimEnd(':'), "CHECKLIST", StringComparison.OrdinalIgnoreCase);

    /// <summary>The items of the section's text, numbered from 1; lines that are no item are skipped.</summary>
    public static IReadOnlyList<ChecklistItem> Parse(string? text)
    {
        var items = new List<ChecklistItem>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim().TrimStart('-', '*').TrimStart();
            if (line.Length < 3 || line[0] != '[' || line[2] != ']') continue;
            var done = line[1] is 'x' or 'X';
            if (!done && line[1] != ' ') continue;
            var itemText = line[3..].Trim();
            if (itemText.Length > 0) items.Add(new ChecklistItem(items.Count + 1, itemText, done));
        }
        return items;
    }

    /// <summary>The section's blocks: one paragraph an item.</summary>
    public static JsonArray Render(IReadOnlyList<ChecklistItem> items) =>
        new([.. items.Select(item => (JsonNode)Adf.Paragraph((item.Done ? "[x] " : "[ ] ") + item.Text))]);
}
