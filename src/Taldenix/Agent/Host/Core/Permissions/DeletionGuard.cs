/*
 * Checks a shell command for sweeping deletions before it runs. Inspect(PrimaryInput) passes only
 * command inputs on; Inspect(string) has Segments split the command into word lists, applying
 * quotes and backslash escapes and breaking at pipes and separators. Each list goes to Refuse,
 * which picks a check by its first word. The first refused segment gives the reason, and null
 * means every segment passed.
 */
using System.Text;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Permissions;

// Refuses the sweeping forms of deletion: rm with a wildcard that takes a
// whole directory, find -delete and git clean. It does not refuse deleting
// files by name, so the model learns to name what it deletes. The words of a
// command are taken the way a shell takes them, so quoting does not hide the
// sweeping form.
public static class DeletionGuard
{
    // The reason for a refused command, or null when there is nothing to refuse.
    public static string Inspect(PrimaryInput primary)
    {
        ArgumentNullException.ThrowIfNull(primary);

        // Paths and other text are never refused here, whatever they hold.
        return primary.Kind != PrimaryInputKind.Command ? null : Inspect(primary.Value);
    }

    public static string Inspect(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        // Every segment is checked, so a sweeping command after a harmless one, as in "cd x && rm
        // -rf *", is still refused.
        foreach (var words in Segments(command))
        {
            var reason = Refuse(words);

            if (reason is not null)
            {
                return reason;
            }
        }

        return null;
    }

    /// <summary>
    /// The first word must be exactly rm, find or git; find is refused when -delete appears
    /// anywhere among its words.
    /// </summary>
    private static string Refuse(IReadOnlyList<string> words)
        => words.Count == 0 ? null : words[0] switch
        {
            "rm" => Sweeping(words),
            "find" when words.Contains("-delete") => "find -delete removes everything it matched. Delete the files you mean by name.",
            "git" when words.Count > 1 && words[1] == "clean" => "git clean removes untracked files in bulk. Delete the files you mean by name.",
            _ => null
        };

    // rm's options are the words before a lone --. A target whose last
    // component is * sweeps a whole directory.
    private static string Sweeping(IReadOnlyList<string> words)
    {
        var options = true;

        foreach (var word in words.Skip(1))
        {
            if (options && word == "--")
            {
                options = false;
                continue;
            }

            if (options && word.StartsWith('-') && word.Length > 1)
            {
                continue;
            }

            var slash = word.LastIndexOf('/');
            var target = slash < 0 ? word : word[(slash + 1)..];

            if (target == "*")
            {
                return "rm " + word + " sweeps a whole directory. Name what you are deleting, or narrow the wildcard so it says what it matches.";
            }
        }

        return null;
    }

    // The words of a command, with quoting taken the way a shell takes it and
    // a new segment starting at each pipe and statement separator.
    private static IEnumerable<IReadOnlyList<string>> Segments(string command)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var any = false;
        // quote holds the open quote character, or '\0' outside quotes; any records that a word
        // has begun, so '' still becomes an empty word.
        var quote = '\0';

        void End()
        {
            if (any)
            {
                words.Add(word.ToString());
                word.Clear();
                any = false;
            }
        }

        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];

            // Inside quotes every character but the closing quote is kept as typed, separators and
            // backslashes included, so "rm 'a;b'" stays two words.
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                else
                {
                    word.Append(c);
                    any = true;
                }

                continue;
            }

            switch (c)
            {
                case '\'' or '"':
                    quote = c;
                    any = true;
                    break;
                // Outside quotes a backslash keeps the next character literally, so "rm \*" gives
                // the word "*"; a trailing backslash falls to the default and is kept.
                case '\\' when i + 1 < command.Length:
                    word.Append(command[++i]);
                    any = true;
                    break;
                // "&&" or "||" end the segment twice, and the second end yields nothing because
                // words is then empty.
                case '|' or ';' or '&' or '\n':
                    End();

                    if (words.Count > 0)
                    {
                        yield return words;
                        words = new List<string>();
                    }

                    break;
                case ' ' or '\t' or '\r':
                    End();
                    break;
                default:
                    word.Append(c);
                    any = true;
                    break;
            }
        }

        // The last word and segment have no separator after them, so they are flushed here; an
        // unclosed quote runs to the end.
        End();

        if (words.Count > 0)
        {
            yield return words;
        }
    }
}
