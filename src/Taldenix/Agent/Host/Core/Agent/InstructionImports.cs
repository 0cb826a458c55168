/*
 * Finds @path import references in instruction text and resolves them to full file paths. Tokens
 * walks the text line by line, tracking whether it is inside a fenced code block through FenceRun
 * and skipping inline code spans through BacktickRun and ClosingBackticks, so references inside
 * code are not reported. Each token records its offset and length within the whole text, plus the
 * path without the leading @. HomeRelative expands a leading ~/ against the user directory, and
 * ResolvePath applies that expansion before anchoring the path to a folder.
 */
using Taldenix.Agent.Host.Core.Settings;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Start and Length cover the @ and the path in the original text, so Path is one character shorter
/// than Length.
/// </summary>
public readonly record struct ImportToken(int Start, int Length, string Path);

public static class InstructionImports
{
    public static IReadOnlyList<ImportToken> Tokens(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = new List<ImportToken>();
        char fence = '\0';
        int fenceLength = 0;
        int offset = 0;
        // Splitting on \n alone leaves any \r on the line, and offset adds one per line for the
        // removed \n so lineStart stays an index into text.
        foreach (var line in text.Split('\n'))
        {
            int lineStart = offset;
            offset += line.Length + 1;
            var fenceRun = FenceRun(line);
            if (fence != '\0')
            {
                // Inside a fence, only a run of the same character at least as long as the opening
                // run, followed by nothing but whitespace, closes it; every other line is skipped.
                if (fenceRun is { Character: char opening, Length: int length, AfterRun: int after }
                    && opening == fence && length >= fenceLength
                    && string.IsNullOrWhiteSpace(line[after..]))
                    fence = '\0';

                continue;
            }

            if (fenceRun is { Character: char starting, Length: int starts })
            {
                fence = starting;
                fenceLength = starts;
                continue;
            }

            for (int i = 0; i < line.Length;)
            {
                if (line[i] == '`')
                {
                    int length = BacktickRun(line, i);
                    int close = ClosingBackticks(line, i + length, length);
                    // An unmatched backtick run is stepped over as literal text instead of opening
                    // a span that runs to the end of the line.
                    i = close < 0 ? i + length : close + length;
                    continue;
                }

                // For "see @docs/a.md now" the @ at index 4 yields Start 4, Length 10 and Path
                // "docs/a.md", while an @ inside a word such as mail@host is not a token.
                if (line[i] == '@' && (i == 0 || char.IsWhiteSpace(line[i - 1]))
                    && i + 1 < line.Length && !char.IsWhiteSpace(line[i + 1]))
                {
                    int end = i + 1;
                    while (end < line.Length && !char.IsWhiteSpace(line[end])) end++;
                    result.Add(new ImportToken(lineStart + i, end - i, line[(i + 1)..end]));
                    i = end;
                    continue;
                }

                i++;
            }
        }
        return result;
    }

    public static string HomeRelative(SettingsLocations locations, string value)
    {
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(value);
        return value.StartsWith("~/", StringComparison.Ordinal) ? Path.Combine(locations.UserDirectory, value[2..]) : value;
    }

    public static string ResolvePath(SettingsLocations locations, string folder, string path)
        => Path.GetFullPath(Path.Combine(folder, HomeRelative(locations, path)));

    private static (char Character, int Length, int AfterRun)? FenceRun(string line)
    {
        int i = 0;
        while (i < line.Length && i < 3 && line[i] == ' ') i++;
        // Up to three leading spaces are allowed, a run shorter than three is not a fence, and
        // AfterRun lets the caller check the rest of the line.
        if (i >= line.Length || line[i] is not ('`' or '~')) return null;
        char character = line[i];
        int start = i;
        while (i < line.Length && line[i] == character) i++;
        int length = i - start;
        return length < 3 ? null : (character, length, i);
    }

    private static int BacktickRun(string line, int start)
    {
        int i = start;
        while (i < line.Length && line[i] == '`') i++;
        return i - start;
    }

    // CommonMark: a code span ends at the next run of the same length, wherever it starts.
    private static int ClosingBackticks(string line, int from, int length)
    {
        for (int i = from; i < line.Length;)
        {
            if (line[i] != '`') i++;
            else
            {
                int run = BacktickRun(line, i);
                if (run == length) return i;
                i += run;
            }
        }
        return -1;
    }
}
