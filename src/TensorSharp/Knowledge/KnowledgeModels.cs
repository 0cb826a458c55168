/*
 * Immutable record types that describe knowledge collections, their documents, search options,
 * chunk previews and per-page PDF extraction results. Only a document derives a value, classifying
 * itself as dataset, media or document from its file name and content type. The other records just
 * carry what callers set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TensorSharp.Knowledge;

public sealed record KnowledgeCollection(string Id, string Name, string Description, DateTimeOffset CreatedAt);

public sealed record KnowledgeDocument
{
    public required string Id { get; init; }
    public required string CollectionId { get; init; }
    public required string FileName { get; init; }
    public string RelativePath { get; init; }
    /// <summary>
    /// Computed on each read, not stored. The lowercased extension is matched first, so
    /// "Report.CSV" gives "dataset". Only an unlisted extension falls back to ContentType, where an
    /// image/, audio/ or video/ prefix in any case gives "media". Anything else, including a null
    /// ContentType or a name with no extension, gives "document".
    /// </summary>
    public string Kind { get => Path.GetExtension(FileName).ToLowerInvariant() switch { ".csv" or ".tsv" or ".xls" or ".ods" or ".json" or ".xlsx" or ".jsonl" or ".arrow" or ".ndjson" or ".parquet" or ".feather" => "dataset", ".png" or ".jpg" or ".mp3" or ".mp4" or ".gif" or ".tif" or ".bmp" or ".svg" or ".avi" or ".wav" or ".aac" or ".m4a" or ".ogg" or ".mov" or ".mkv" or ".jpeg" or ".webp" or ".webm" or ".tiff" or ".heic" or ".heif" or ".avif" or ".flac" or ".opus" => "media", _ => (ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true || ContentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true || ContentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true) ? "media" : "document" }; }
    public string ContentType { get; init; }
    public required string ContentHash { get; init; }
    public int Version { get; init; } = 0;
    public long SizeBytes { get; init; }
    public int ChunkCount { get; init; }
    public KnowledgeDocumentStatus Status { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string EmbeddingModelId { get; init; }
    public string ExtractorId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record KnowledgeSearchOptions
{
    public IReadOnlyList<string> CollectionIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// These defaults apply when a caller leaves them unset: 8 results and 12000 characters.
    /// </summary>
    public int Limit { get; init; } = 8;
    public int MaxCharacters { get; init; } = 12000;
}

public sealed record KnowledgeDocumentPreview(
    KnowledgeDocument Document,
    string Text,
    bool Truncated,
    int ChunkIndex,
    KnowledgeLocation Location,
    int? PreviousChunkIndex,
    int? NextChunkIndex);

public sealed record KnowledgePdfPageExtraction
{
    public string Text { get; init; }
    public string ExtractorId { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public KnowledgePdfPageExtraction()
    {
        // This repeats the property initializer's empty array, so Warnings starts non-null unless
        // an object initializer replaces it.
        Warnings = Array.Empty<string>();
    }
}
