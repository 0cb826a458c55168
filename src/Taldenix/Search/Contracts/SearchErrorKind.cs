namespace Taldenix.Search.Contracts;

/// <summary>Categories of search failure.</summary>
public enum SearchErrorKind
{
    /// <summary>The query, mode, or selected domains are invalid.</summary>
    InvalidInput,

    /// <summary>A requested regular-expression pattern is invalid.</summary>
    InvalidPattern,

    /// <summary>Embedding or required processing is unavailable.</summary>
    ProcessingUnavailable,

    /// <summary>Indexed data cannot currently be read.</summary>
    StorageUnavailable,

    // Other names the memory tools and panels use for the same values.
    InvalidRequest = InvalidInput,
    StoreUnavailable = StorageUnavailable,
    ContentUnreadable = StorageUnavailable,
    Capability = ProcessingUnavailable,
}
