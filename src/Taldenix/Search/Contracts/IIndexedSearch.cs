namespace Taldenix.Search.Contracts;

/// <summary>
/// The daemon's answer over its indexed records: which files and
/// message pages are recorded and how. It opens or changes no item.
/// </summary>
public interface IIndexedSearch
{
    /// <summary>
    /// Answers a search from the indexed records measured at search
    /// time. The result names no opening capability — its capability is
    /// produced when a named item is opened.
    /// </summary>
    Task<SearchReply<SearchResult>> SearchAsync(
        SearchRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads an item already named by a search as indexed text: a file
    /// as captured, a Git item from its blob, a memory from its saved
    /// text. Nothing new is captured or saved. Whether the reply holds
    /// the item's text is said by its IndexedReadState.
    /// </summary>
    Task<SearchReply<IndexedReadResult>> ReadAsync(
        IndexedReadRequest request,
        CancellationToken cancellationToken = default);
}
