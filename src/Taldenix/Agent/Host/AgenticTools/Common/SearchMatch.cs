/*
 * Holds one search hit with its surrounding context lines and renders it either as grep-style text
 * or as JSON. Each line prints as its number, a separator and its text through LongLines.Show. The
 * separator is ':' for the matching line and '-' for context lines.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

internal sealed record SearchLine(long Number, string Text, bool Truncated)
{
    public JsonObject Json() => new()
    {
        ["line"] = Number,
        ["text"] = Text,
        ["truncated"] = Truncated,
    };

    public string Show(char separator) =>
        string.Concat(Number.ToString(CultureInfo.InvariantCulture), separator.ToString(), LongLines.Show(Text, Truncated));
}

// A matching line with the context lines around it; the lines after it are
// filled in while the read goes on.
internal sealed class SearchMatch(SearchLine line, IReadOnlyList<SearchLine> before)
{
    public SearchLine Line { get; } = line;

    public IReadOnlyList<SearchLine> Before { get; } = before;

    public List<SearchLine> After { get; } = [];

    /// <summary>
    /// Before lines each end with a newline, and after lines each start with one, so the unit has
    /// no trailing newline, as in "4-a\n5:b\n6-c". A null heading leaves out the heading line.
    /// </summary>
    public string Unit(string? heading)
    {
        var output = new StringBuilder();
        if (heading is not null)
        {
            output.Append(heading).Append('\n');
        }

        foreach (var item in Before)
        {
            output.Append(item.Show('-')).Append('\n');
        }

        output.Append(Line.Show(':'));
        foreach (var item in After)
        {
            output.Append('\n').Append(item.Show('-'));
        }

        return output.ToString();
    }

    /// <summary>
    /// The hit's own fields sit at the top level, and the context lines become arrays of per-line
    /// objects; the caller supplies the path and hash.
    /// </summary>
    public JsonObject Json(string path, string sha256) => new()
    {
        ["path"] = path,
        ["sha256"] = sha256,
        ["line"] = Line.Number,
        ["text"] = Line.Text,
        ["truncated"] = Line.Truncated,
        ["before"] = new JsonArray(Before.Select(item => item.Json()).ToArray<JsonNode>()),
        ["after"] = new JsonArray(After.Select(item => item.Json()).ToArray<JsonNode>()),
    };
}
