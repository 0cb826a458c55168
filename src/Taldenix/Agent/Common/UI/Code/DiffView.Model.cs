using System.Buffers;

namespace Taldenix.Agent.Common.UI.Code;

public enum DiffLineKind
{
	Context,
	Add,
	Remove
}

/// <summary>
/// None is the zero value, so default(LineEnding) means no ending.
/// </summary>
public enum LineEnding
{
	None,
	Lf,
	CrLf,
	Cr
}

/// <summary>One line of a text and the ending that closed it (None for an unterminated last line).</summary>
public sealed record TextLine(string Text, LineEnding Ending)
{
    private static readonly SearchValues<char> Breaks = SearchValues.Create("\r\n");

    /// <summary>
    /// Splits at LF, CRLF and lone CR. An empty text has no lines; a text ending in a line break has
    /// no empty line after it.
    /// </summary>
    public static IReadOnlyList<TextLine> Split(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var lines = new List<TextLine>();
        var rest = text.AsSpan();
        while (rest.Length > 0)
        {
            int at = rest.IndexOfAny(Breaks);
            if (at < 0)
            {
                lines.Add(new TextLine(rest.ToString(), LineEnding.None));
                break;
            }
            bool crlf = rest[at] == '\r' && at + 1 < rest.Length && rest[at + 1] == '\n';
            var ending = crlf ? LineEnding.CrLf : rest[at] == '\r' ? LineEnding.Cr : LineEnding.Lf;
            lines.Add(new TextLine(rest[..at].ToString(), ending));
            rest = rest[(at + (crlf ? 2 : 1))..];
        }
        return lines.AsReadOnly();
    }
}

/// <summary>A line of a diff with its one-based numbers on each side; an added line has no old number.</summary>
public sealed record DiffLine(DiffLineKind Kind, string Text, LineEnding Ending, int? OldLine, int? NewLine);

/// <summary>A run of changed lines with their context, in the unified-diff sense.</summary>
public sealed record DiffHunk(int OldStartLine, int OldCount, int NewStartLine, int NewCount, IReadOnlyList<DiffLine> Lines);
