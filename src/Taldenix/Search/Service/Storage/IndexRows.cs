using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NpgsqlTypes;

namespace Taldenix.Search.Service.Storage;

/// <summary>
/// Replaceable searchable material, one source item per row, with its indexing
/// <see cref="State"/>.
/// </summary>
public sealed class IndexItemRow
{
    public long Id { get; set; }
    /// <summary>
    /// Kind decides which one of MessageId, RecordId or SourceId names the source item.
    /// </summary>
    public int Kind { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? RecordId { get; set; }
    public Guid? SourceId { get; set; }
    public int State { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Nullable; stays null until the item has been indexed.
    /// </summary>
    public long? IndexedRevision { get; set; }
}

/// <summary>
/// One bounded extraction over an item.  An item may produce many such chunks, each with its
/// <see cref="MatchKind"/> and <see cref="Location"/>.
/// </summary>
public sealed class IndexChunkRow
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public int MatchKind { get; set; }
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// StartByte and ByteLength are either both present, marking a byte range in the item, or both
    /// absent.
    /// </summary>
    public long? StartByte { get; set; }
    public int? ByteLength { get; set; }
    public string? Excerpt { get; set; }
}

/// <summary>
/// One model's vector for a chunk.
/// </summary>
public sealed class IndexVectorRow
{
    public long ChunkId { get; set; }
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// The bytes of the vector as the model produced it, keyed by chunk together with model.
    /// </summary>
    public byte[] Vector { get; set; } = Array.Empty<byte>();
}

/// <summary>The lexical search document for one chunk.</summary>
public sealed class IndexTermRow
{
    public long ChunkId { get; set; }
    /// <summary>
    /// The ts vector that full-text matching uses, built from SearchText.
    /// </summary>
    public NpgsqlTsVector Document { get; set; } = null!;
    public string SearchText { get; set; } = string.Empty;
}

/// <summary>Filename lookup text for one whole item.</summary>
public sealed class IndexNameRow
{
    public long ItemId { get; set; }
    public string SearchName { get; set; } = string.Empty;
}
