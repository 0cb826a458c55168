namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// A server's tool selection as the operator thinks of it: a whitelist and
/// a blacklist of names or wildcard patterns. Empty for both is "all tools",
/// which is the state most servers are in, so the common case is represented
/// as absence rather than as two empty lists that compare unequal.
/// </summary>
internal sealed record McpToolFilterRule(
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude)
{
    /// <summary>
    /// Shared instance for the unfiltered case; IsEmpty is true for it.
    /// </summary>
    internal static McpToolFilterRule All { get; } =
        new(Array.Empty<string>(), Array.Empty<string>());

    internal bool IsEmpty => Include.Count == 0 && Exclude.Count == 0;

    /// <summary>
    /// Include everything unless a whitelist names it, then remove what the
    /// blacklist names. A name on both lists is excluded, because a
    /// whitelist is an admission and a blacklist is a veto.
    /// </summary>
    internal bool Allows(string name) =>
        (Include.Count == 0
            || Include.Any(pattern => Matches(pattern, name)))
        && !Exclude.Any(pattern => Matches(pattern, name));

    internal string Describe()
    {
        if (IsEmpty) return "All tools";
        // A part for an empty list becomes null and is filtered out, so "include a; exclude b"
        // loses the separator when one side is empty.
        return string.Join("; ", new[]
            {
                Include.Count == 0 ? null : "include " + string.Join(", ", Include),
                Exclude.Count == 0 ? null : "exclude " + string.Join(", ", Exclude),
            }
            .Where(part => part != null));
    }

    /// <summary>
    /// Commas and whitespace both separate names, because an operator types
    /// "github_* linear_*" as readily as "github_*,linear_*", and case is
    /// preserved because a tool name is an identifier the remote chose.
    /// </summary>
    internal static IReadOnlyList<string> Parse(string? text)
    {
        var parsed = new List<string>();
        // Duplicates are removed with the first occurrence kept. Null or blank text gives an empty
        // list, which means no restriction.
        parsed.AddRange((text ?? string.Empty)
            .Split(new[] { ',', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.Ordinal));
        return parsed.AsReadOnly();
    }

    /// <summary>
    /// A name matches when it equals a literal name or, for a pattern with
    /// <c>*</c> wildcards, when the pattern's pieces appear in the name in
    /// order. Exact comparison because <c>github_listRepos</c> and
    /// <c>github_listrepos</c> are different tools.
    /// </summary>
    internal static bool Matches(string pattern, string name)
    {
        if (!pattern.Contains('*', StringComparison.Ordinal))
            return string.Equals(pattern, name, StringComparison.Ordinal);
        // Leading, trailing or doubled stars give empty pieces, which match trivially. "*" splits
        // into two empty pieces and matches any name.
        string[] pieces = pattern.Split('*');

        // The first piece must anchor the start, the last must anchor the
        // end, and everything between must occur in order in what remains.
        if (!name.StartsWith(pieces[0], StringComparison.Ordinal)) return false;
        // Middle pieces are searched for left to right, taking the first occurrence, so each piece
        // begins after the one before it ends.
        int held = pieces[0].Length;
        for (int index = 1; index < pieces.Length - 1; index++)
        {
            int found = name.IndexOf(pieces[index], held, StringComparison.Ordinal);
            if (found < 0) return false;
            held = found + pieces[index].Length;
        }
        string last = pieces[^1];
        // The length check stops the last piece from overlapping text already consumed. For "ab*b"
        // against "ab", EndsWith("b") holds but only zero characters remain, so it fails.
        return name.Length - held >= last.Length
            && name.EndsWith(last, StringComparison.Ordinal);
    }
}
