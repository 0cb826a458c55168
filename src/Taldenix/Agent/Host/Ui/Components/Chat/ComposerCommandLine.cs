/*
 * Parses a composer draft that starts with a slash into a namespace, leading words and name=value
 * arguments, then checks that parse against a catalog of entries. Parse builds the record and
 * keeps the raw text after the namespace in Tail. Matching lists completions from the parsed
 * words, Resolve picks the entry the line invokes, and TextEntries lists entries that take the
 * rest of the line as one text value. Resolve and TextEntries re-split Tail on whitespace only, so
 * quotes there stay as typed, while Words and Arguments come from Parse's quote-aware tokenizer.
 */
using Taldenix.Agent.Sdk;
using System.Linq;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// 草稿里的启动器行。草稿以 / 起首时，首词是命名空间，其后的词当成 词…，再后面的 名 = 值
/// 当成启动参数
/// </summary>
public sealed record ComposerCommandLine(
    string Namespace,
    IReadOnlyList<string> Words,
    IReadOnlyList<KeyValuePair<string, string>> Arguments,
    bool Open)
{
    /// <summary>
    /// Raw draft text after the namespace, including its leading whitespace; Parse sets it, and the
    /// default empty value yields no tokens.
    /// </summary>
    public string Tail { get; init; } = string.Empty;

    /// <summary>草稿不是一条启动器（开头不是 /）时为 null</summary>
    public static ComposerCommandLine? Parse(string draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!draft.StartsWith('/'))
        {
            return null;
        }
        // headEnd stops at the first whitespace after the slash, so "/ ns" leaves it at 1 and is
        // rejected just like "/".
        var headEnd = 1;
        while (headEnd < draft.Length && !char.IsWhiteSpace(draft[headEnd]))
        {
            headEnd++;
        }
        if (headEnd == 1 || headEnd == draft.Length)
        {
            // "/"（或首词还在键入途中）还没有完整的命令名，不是可执行的启动器行
            return null;
        }
        var words = new List<string>();
        var arguments = new List<KeyValuePair<string, string>>();
        var index = headEnd;
        var open = false;
        // Each pass reads one token; "/ns run target="a b" x" gives Namespace ns, Words [run],
        // Arguments target="a b" and x="", and Open true.
        while (true)
        {
            while (index < draft.Length && char.IsWhiteSpace(draft[index]))
            {
                index++;
            }
            if (index == draft.Length)
            {
                // Trailing whitespace means the last token is finished, so the line is not open.
                open = false;
                break;
            }
            var token = new System.Text.StringBuilder();
            var quoted = false;
            // equals holds the token offset of the first '='; quotes only toggle after it, so a
            // quote inside a name or a bare word is kept literally.
            var equals = -1;
            while (index < draft.Length && (quoted || !char.IsWhiteSpace(draft[index])))
            {
                var character = draft[index++];
                // Inside quotes, \" yields a literal quote and whitespace is kept; an unclosed
                // quote runs to the end of the draft.
                if (quoted && character == '\\' && index < draft.Length && draft[index] == '"')
                {
                    token.Append('"');
                    index++;
                }
                else if (character == '"' && equals >= 0)
                {
                    quoted = !quoted;
                }
                else
                {
                    if (character == '=' && equals < 0)
                    {
                        equals = token.Length;
                    }
                    token.Append(character);
                }
            }
            var text = token.ToString();
            // A value of equals above zero means a non-empty name; a token starting with '=' falls
            // through and is treated as a word or a bare argument.
            if (equals > 0)
            {
                arguments.Add(new KeyValuePair<string, string>(text[..equals], text[(equals + 1)..]));
            }
            else if (arguments.Count == 0)
            {
                words.Add(text);
            }
            else
            {
                arguments.Add(new KeyValuePair<string, string>(text, string.Empty));
            }
            if (index == draft.Length)
            {
                open = true;
                break;
            }
        }
        return new ComposerCommandLine(draft[1..headEnd], words, arguments, open) { Tail = draft[headEnd..] };
    }

    /// <summary>写进草稿的一句命令：含空白或引号的值上引号并转义</summary>
    public static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Empty values, and values with whitespace or a quote, are wrapped and their quotes
        // escaped, so say "hi" becomes "say \"hi\"". Parse honours quotes only after '=', so this
        // round-trips as the value in name=value.
        return value.Length > 0 && !value.Any(character => char.IsWhiteSpace(character) || character == '"')
            ? value
            : "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    public IReadOnlyDictionary<string, string> ArgumentValues()
    {
        // Ordinal, so names that differ only in case stay apart; a duplicate name keeps its last
        // value.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in Arguments)
        {
            result[name] = value;
        }
        return result;
    }

    /// <summary>补全列表：还在敲最后一个词时按前缀对</summary>
    public IReadOnlyList<ComposerEntry> Matching(ComposerCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Only the last word is matched by prefix, and only while it is still being typed with no
        // argument after it; empty Words matches every entry.
        var prefix = Open && Arguments.Count == 0;
        return
        [
            .. catalog.Entries.Where(entry =>
            {
                if (entry.Words.Count < Words.Count)
                {
                    return false;
                }
                for (var index = 0; index < Words.Count; index++)
                {
                    if (index == Words.Count - 1 && prefix
                        ? !entry.Words[index].StartsWith(Words[index], StringComparison.OrdinalIgnoreCase)
                        : !string.Equals(entry.Words[index], Words[index], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }),
        ];
    }

    /// <returns>已经对上一个启动器时是那个条目和参数表，否则是 null</returns>
    public (ComposerEntry Entry, IReadOnlyDictionary<string, string> Arguments)? Resolve(ComposerCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var tokens = Tokens();
        ComposerEntry? resolved = null;
        foreach (var entry in catalog.Entries)
        {
            // Entries with a text slot only need their words to lead the whitespace-split tokens,
            // because the rest is free text; other entries need exactly the parsed Words. The
            // entry with the most words wins, and ties keep the earlier one.
            var matches = entry.TextArgument is not null
                ? entry.Words.Count <= tokens.Count && SameWords(entry.Words, tokens.Take(entry.Words.Count).Select(token => token.Text).ToList())
                : entry.Words.Count == Words.Count && SameWords(entry.Words, Words);
            if (matches && (resolved is null || entry.Words.Count > resolved.Words.Count))
            {
                resolved = entry;
            }
        }
        if (resolved is null)
        {
            return null;
        }
        if (resolved.TextArgument is not { } textArgument)
        {
            return (resolved, ArgumentValues());
        }
        // Tail " note add hello  world " with words note add gives End 9 and the value "hello
        // world", with inner spacing and quotes kept as typed.
        var start = resolved.Words.Count == 0 ? 0 : tokens[resolved.Words.Count - 1].End;
        return (resolved, new Dictionary<string, string>(StringComparer.Ordinal) { [textArgument.Name] = Tail[start..].Trim() });
    }

    /// <summary>带整行文本槽、词与已键入的分词对得上的条目</summary>
    public IReadOnlyList<ComposerEntry> TextEntries(ComposerCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var tokens = Tokens();
        return
        [
            .. from entry in catalog.Entries
               where entry.TextArgument is not null && Leads(entry.Words, tokens, Open)
               select entry,
        ];
    }

    /// <summary>
    /// Splits Tail on whitespace with no quote handling; End is the offset just past each token,
    /// which Resolve uses to cut out the free text.
    /// </summary>
    private List<(string Text, int End)> Tokens()
    {
        var tokens = new List<(string Text, int End)>();
        var index = 0;
        while (true)
        {
            while (index < Tail.Length && char.IsWhiteSpace(Tail[index]))
            {
                index++;
            }
            var start = index;
            while (index < Tail.Length && !char.IsWhiteSpace(Tail[index]))
            {
                index++;
            }
            if (index > start)
            {
                tokens.Add((Tail[start..index], index));
            }
            if (index == Tail.Length)
            {
                break;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Zip stops at the shorter list, so the callers check counts first.
    /// </summary>
    private static bool SameWords(IReadOnlyList<string> words, IReadOnlyList<string> typed) =>
        words.Zip(typed).All(pair => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase));

    private static bool Leads(IReadOnlyList<string> words, List<(string Text, int End)> tokens, bool open)
    {
        // Only the overlap is compared, so an entry with more words than typed still leads and
        // tokens beyond its words are free text; the last token is prefix-matched while Open.
        for (var index = 0; index < words.Count && index < tokens.Count; index++)
        {
            if (open && index == tokens.Count - 1
                ? !words[index].StartsWith(tokens[index].Text, StringComparison.OrdinalIgnoreCase)
                : !string.Equals(words[index], tokens[index].Text, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>草稿行末还在敲着的最后一个参数；不在敲参数时为 null</summary>
    public KeyValuePair<string, string>? Typing =>
        Open && Arguments.Count > 0 ? Arguments[^1] : null;
}
