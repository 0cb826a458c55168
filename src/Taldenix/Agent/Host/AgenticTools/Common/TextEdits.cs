/*
 * Locates and applies exact text replacements. TextLine.Split records where each line's content
 * and terminator end. Find returns every non-overlapping ordinal match of the old text, retrying
 * with the file's line-break style when the literal text is not found. Apply splices replacements
 * into the original, copying the text outside them unchanged.
 */
namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Describes a whole-line replacement addressed by its edges.</summary>
internal sealed record BlockEdit(
    string Text,
    int StartLine = 0,
    int EndLine = 0,
    string? StartAnchor = null,
    string? EndAnchor = null);

/// <summary>Identifies one physical line and its line-ending terminator.</summary>
internal readonly record struct TextLine(int Start, int ContentEnd, int End)
{
    public bool HasBreak => End > ContentEnd;

    public string Content(string text) => text[Start..ContentEnd];

    /// <summary>
    /// A CRLF pair is one two-character break, and a lone '\r' or '\n' is one character. For
    /// example, "a\r\nb\n" gives (0,1,3) and (3,4,5). Text ending in a break yields no empty final
    /// line, and empty text yields no lines.
    /// </summary>
    public static List<TextLine> Split(string text)
    {
        var lines = new List<TextLine>();
        var start = 0;
        while (start < text.Length)
        {
            var inspected = text.AsSpan(start);
            var offset = inspected.IndexOfAny('\r', '\n');
            if (offset < 0)
            {
                lines.Add(new TextLine(start, text.Length, text.Length));
                break;
            }

            var contentEnd = start + offset;
            var end = contentEnd + (text[contentEnd] == '\r'
                && contentEnd + 1 < text.Length
                && text[contentEnd + 1] == '\n'
                    ? 2
                    : 1);
            lines.Add(new TextLine(start, contentEnd, end));
            start = end;
        }

        return lines;
    }
}

/// <summary>Finds and applies exact replacements without perturbing untouched text.</summary>
internal static class TextEdits
{
    public static (List<int> Positions, int OldTextLength) Find(
        string text,
        string oldText,
        LineEndingStyle style)
    {
        var positions = Positions(text, oldText);
        // Conversion is tried only when the literal search finds nothing and oldText contains a
        // line break. The returned length is that of whichever form was searched, so callers
        // replace the right span.
        if (positions.Count > 0 || oldText.AsSpan().IndexOfAny('\r', '\n') < 0)
        {
            return (positions, oldText.Length);
        }

        var converted = TextFileCodec.ConvertLineBreaks(oldText, style);
        return (Positions(text, converted), converted.Length);
    }

    public static string Apply(
        string text,
        IEnumerable<(int Start, int Length, string Text)> replacements)
    {
        var output = new System.Text.StringBuilder(text.Length);
        var cursor = 0;
        // Replacements are sorted by start and must not overlap. For example, "hello world" with
        // (6, 5, "there") becomes "hello there".
        foreach (var replacement in replacements.OrderBy(replacement => replacement.Start))
        {
            var (start, length, value) = replacement;
            output.Append(text, cursor, start - cursor).Append(value);
            cursor = start + length;
        }

        return output.Append(text, cursor, text.Length - cursor).ToString();
    }

    private static List<int> Positions(string text, string value)
    {
        var positions = new List<int>();
        // Each search resumes after the previous match, so matches never overlap: searching "aaaa"
        // for "aa" gives 0 and 2.
        for (var offset = text.IndexOf(value, StringComparison.Ordinal);
             offset >= 0;
             offset = text.IndexOf(value, offset + value.Length, StringComparison.Ordinal))
        {
            positions.Add(offset);
        }

        return positions;
    }
}
