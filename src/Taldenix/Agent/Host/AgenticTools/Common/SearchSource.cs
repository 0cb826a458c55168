namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Opens files for the search walker and says which failures it skips.
/// </summary>
internal interface ISearchSource
{
    Task<SearchContent> OpenAsync(string path, CancellationToken cancellationToken);

    /// <summary>The skip note for a file the source could not serve, or <see
    /// langword="null"/> when the failure is not one the walker skips.</summary>
    string? SkipReason(Exception error);
}

/// <summary>
/// Whether a search returns matches, only paths, or a count.
/// </summary>
internal enum SearchResultMode
{
    Matches,
    Paths,
    Count,
}
