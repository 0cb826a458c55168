namespace Taldenix.Search.Contracts;

/// <summary>Whether an indexed item's text was read back.</summary>
public enum IndexedReadState
{
    /// <summary>
    /// The stored text was read back. The text may be empty when captured
    /// media had none.
    /// </summary>
    Available,

    /// <summary>
    /// The record keeps no stored text, so the file has none. Only such
    /// state empties the text.
    /// </summary>
    NoText,

    /// <summary>The stored text could not currently be read.</summary>
    Unavailable,

    // Other names the memory tools and panels use for the same values.
    Text = Available,
    Absent = Unavailable,
    Unsupported = NoText,
}
