namespace Taldenix.Search.Contracts;

/// <summary>How a search query is interpreted.</summary>
public enum SearchMode
{
    /// <summary>Combines semantic, exact text, and name evidence.</summary>
    Hybrid,

    /// <summary>Favors concept similarity over spelling.</summary>
    Semantic,

    /// <summary>Requires exact extracted text or transcript containment.</summary>
    ExactText,

    /// <summary>Matches item names.</summary>
    Name,

    /// <summary>Treats the query as a single regular expression pattern.</summary>
    Regex,

    // Other names the memory tools and panels use for the same values.
    Exact = ExactText,
    // Names the search service uses for the same modes.
    Combined = Hybrid,
    Meaning = Semantic,
    Names = Name,
    Words = ExactText,
}
