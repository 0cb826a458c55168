using System.Text.RegularExpressions;

namespace Taldenix.Agent.Host.AgenticTools.Common;

// A portable glob, not regex, for the query. `*` and `?` stay within one path
// segment; `**` crosses any number of segments. A pattern without a slash
// matches the basename wherever it is, so `--glob '*.cs'` finds files in every
// directory. Matching is ordinal and culture-invariant, with no case folding.
internal sealed class Glob
{
    private readonly Regex pattern;
    private readonly bool byName;

    /// <summary>
    /// Throws on a null or empty pattern.
    /// </summary>
    public Glob(string glob)
    {
        ArgumentException.ThrowIfNullOrEmpty(glob);
        // A leading "./" or "/" is dropped before matching.
        var normalized = glob.StartsWith("./", StringComparison.Ordinal) ? glob[2..] : glob.TrimStart('/');
        // With no slash left after normalizing, only the basename is matched, e.g. "*.cs" matches
        // "src/a/b.cs".
        byName = !normalized.Contains('/', StringComparison.Ordinal);
        pattern = new Regex(Expression(normalized), RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    public bool Matches(string relative)
    {
        ArgumentNullException.ThrowIfNull(relative);
        // LastIndexOf gives -1 for a path without a slash, so the whole path is used as the name.
        return pattern.IsMatch(byName ? relative[(relative.LastIndexOf('/') + 1)..] : relative);
    }

    /// <summary>
    /// Each segment becomes a regex; other characters are escaped, so "a?.cs" gives "^a[^/]\.cs$".
    /// </summary>
    private static string Expression(string glob)
    {
        var output = new System.Text.StringBuilder("^");
        var parts = glob.Split('/');
        for (var index = 0; index < parts.Length; index++)
        {
            var last = index == parts.Length - 1;
            if (string.Equals(parts[index], "**", StringComparison.Ordinal))
            {
                // `**` spans any number of folders.
                output.Append(last ? ".*" : "(?:[^/]*/)*");
                continue;
            }

            foreach (var character in parts[index])
            {
                output.Append(character switch
                {
                    '*' => "[^/]*",
                    '?' => "[^/]",
                    _ => Regex.Escape(character.ToString()),
                });
            }

            if (!last)
            {
                output.Append('/');
            }
        }

        return output.Append('$').ToString();
    }
}
