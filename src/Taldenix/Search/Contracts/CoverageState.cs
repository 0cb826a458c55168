namespace Taldenix.Search.Contracts;

/// <summary>Whether one kind of item in one domain is fully indexed.</summary>
public enum CoverageState
{
    /// <summary>
    /// Everything discovered has the indexed form needed to match and
    /// explain search results.
    /// </summary>
    Complete,

    /// <summary>
    /// A scan has indexed some items but discovery has not finished.
    /// </summary>
    Pending,

    /// <summary>Coverage could not currently be determined.</summary>
    Unavailable,
}
