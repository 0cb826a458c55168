namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Everything a file search asks for.</summary>
/// <param name="Roots">The folders to search, each with the display its paths are reported under.</param>
/// <param name="Query">The text or pattern to find.</param>
/// <param name="Regex">Treat <paramref name="Query"/> as a regular expression rather than literal text.</param>
/// <param name="Globs">Patterns a listed entry's path is checked against.</param>
/// <param name="IgnoreCase">Match without regard for case.</param>
/// <param name="ContextLines">How many lines of context to report around a match.</param>
/// <param name="Mode">What each result returns.</param>
/// <param name="IncludeExcluded">Also search entries that would otherwise be excluded.</param>
/// <param name="Fields">The input fields the search options came from.</param>
internal sealed record SearchRequest(
    IReadOnlyList<(string Display, string Path)> Roots, string Query, bool Regex, IReadOnlyList<string> Globs, bool IgnoreCase, int ContextLines, SearchResultMode Mode, bool IncludeExcluded,
    SearchFields Fields
);

/// <summary>The input fields a search's options came from.</summary>
/// <param name="Roots">The field naming the roots.</param>
/// <param name="Query">The field naming the query.</param>
/// <param name="Globs">The field naming the globs.</param>
internal sealed record SearchFields(string Roots, string Query, string Globs);
