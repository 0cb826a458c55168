/*
 * Appends a bracketed list of file names and full paths to message text, and can split such a note
 * back off again. Append writes a blank-line separator, then the opening, then name (path) items
 * joined by commas, then a closing bracket. Read reverses this and accepts a note only if every
 * item parses and the items fill the text exactly up to the final bracket, so text that merely
 * looks similar stays as it is. SafeName limits a file name to a small set of characters, and the
 * parser accepts a name that equals either the path's file name or its SafeName form.
 */
using System.Text;

#pragma warning disable EASM000

namespace Taldenix.Agent.Plugin;

public static class SourceFilesNote
{
    private const string Opening = "[Source files: ";
    private const string Separator = "\n\n";

    public static string Append(string? text, IReadOnlyList<(string Name, string FullPath)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Null text counts as empty, and with no files the text comes back unchanged.
        text ??= "";
        if (0 == files.Count)
        {
            return text;
        }

        var result = new StringBuilder(text);
        // The separator goes in only when text comes before the note; Read treats a note at the
        // very start as having no text before it.
        if (0 < text.Length)
        {
            result.Append("\n\n");
        }
        result.Append("[Source files: ");
        for (var i = 0; files.Count > i; i++)
        {
            if (0 < i)
            {
                result.Append(", ");
            }
            result.Append($"{files[i].Name} ({files[i].FullPath})");
        }
        return result.Append(']').ToString();
    }

    public static (string Text, IReadOnlyList<(string Name, string FullPath)> Files) Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every note ends with ']', so any other ending means plain text with no files.
        if (!text.EndsWith(']'))
        {
            return (text, []);
        }
        if (text.StartsWith(Opening, StringComparison.Ordinal)
         && Items(text, Opening.Length) is { } only)
        {
            return ("", only);
        }
        // Each separator-plus-opening occurrence is tried from the left, and the first one whose
        // remainder parses as a complete list wins; an earlier occurrence whose remainder fails is
        // simply skipped.
        for (var index = text.IndexOf(Separator + Opening, StringComparison.Ordinal);
             0 <= index;
             index = text.IndexOf(Separator + Opening, index + 1, StringComparison.Ordinal))
        {
            if (Items(text, index + Separator.Length + Opening.Length) is { } files)
            {
                return (text[0..index], files);
            }
        }
        // No occurrence parsed, so the whole text is kept literally.
        return (text, []);
    }

    public static string SafeName(string fileName)
    {
        // A name is just a label. Keep ASCII letters and digits, space, '-', '_' and '.', and
        // replace every other character.
        var letters = new StringBuilder(Path.GetFileName(fileName ?? "").Length);
        foreach (var letter in Path.GetFileName(fileName ?? ""))
        {
            letters.Append(char.IsAsciiLetterOrDigit(letter) || letter is ' ' or '-' or '_' or '.'
                               ? letter
                               : '_');
        }
        var name = letters.ToString();
        // An empty result, '.' or '..' falls back to document; for example, a name that reduces to
        // '..' gives document.
        return 0 < name.Length && "." != name && ".." != name ? name : "document";
    }

    private static List<(string Name, string FullPath)>? Items(string text, int position)
    {
        // end is the index of the closing ']', and the items must consume the text exactly up to
        // it.
        var end = text.Length - 1;
        var result = new List<(string, string)>();
        while (position < end)
        {
            var item = Item(text, position, end);
            if (!item.HasValue)
            {
                return null;
            }
            result.Add((item.Value.Name, item.Value.FullPath));
            position = item.Value.Next;
        }
        // Returns null unless at least one item was read and the last one ended right at the ']'.
        return 0 < result.Count && position == end ? result : null;
    }

    private static (string Name, string FullPath, int Next)? Item(string text, int position, int end)
    {
        // Names and paths may themselves contain ' (' and ')', so each opening candidate and each
        // closing candidate is tried in turn until a combination fits.
        for (var open = text.IndexOf(" (", position, StringComparison.Ordinal);
             0 <= open && open < end;
             open = text.IndexOf(" (", open + 1, StringComparison.Ordinal))
        {
            var name = text[position..open];
            var insideOpen = open + 2;
            for (var close = text.IndexOf(')', insideOpen);
                 0 <= close && close < end;
                 close = text.IndexOf(')', close + 1))
            {
                // A candidate ')' must either be followed by ', ' or sit just before the final
                // ']'.
                var isLast = close + 1 == end;
                if (!isLast && 0 != string.CompareOrdinal(text, close + 1, ", ", 0, 2))
                {
                    continue;
                }
                var path = text[insideOpen..close];
                // A path that is not fully qualified means this ' (' split is wrong, so the inner
                // loop stops and the next ' (' is tried.
                if (!Path.IsPathFullyQualified(path))
                {
                    break;
                }
                var fileName = Path.GetFileName(path);
                // The name must be nonempty and equal the path's file name or its SafeName form;
                // otherwise a later ')' is tried.
                if (0 >= name.Length || fileName != name && fileName != SafeName(name))
                {
                    continue;
                }
                // Next skips the ')' and the ', ' after it (three characters), or equals end for
                // the last item.
                return (name, path, isLast ? end : close + 3);
            }
        }
        return null;
    }
}
