/*
 * Holds decoded text together with its split lines and a summary of the line-ending styles it
 * uses.
 */
using Taldenix.Agent.Common.UI.Code;

namespace Taldenix.FileViewer.Contracts;

public sealed class TextContent
{
    public TextContent(string text)
    {
        Text = text;
        Lines = TextLine.Split(text);
        // Lines without an ending are ignored, so a final line with no terminator does not count
        // toward the styles found.
        var endings = Lines.Select(line => line.Ending).Where(ending => ending != LineEnding.None).Distinct()
            .Select(ending => ending.ToString().ToUpperInvariant()).ToArray();
        // With no endings the summary is "none"; with exactly one distinct kind it is that enum
        // name upper-cased; with more it is "mixed".
        Endings = endings.Length switch { 0 => "none", 1 => endings[0], _ => "mixed" };
    }

    public string Text { get; }
    public IReadOnlyList<TextLine> Lines { get; }
    public string Endings { get; }
}
