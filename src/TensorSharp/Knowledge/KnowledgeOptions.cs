/*
 * Groups init-only size, count and timing limits with their defaults; nothing here enforces them.
 */
namespace TensorSharp.Knowledge;

public sealed class KnowledgeOptions
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public long MaxFileBytes { get; init; } = 64 * 1024 * 1024;
    /// <summary>
    /// The 2L literal keeps the arithmetic in long, since 2,147,483,648 exceeds int.MaxValue and
    /// would not compile as an int constant.
    /// </summary>
    public long MaxStoredBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    public int MaxDocuments { get; init; } = 10_000;
    public int MaxCollections { get; init; } = 100;
    public int MaxExtractedCharacters { get; init; } = 2_000_000;
    public int MaxSegments { get; init; } = 10_000;
    public int MaxChunksPerDocument { get; init; } = 10_000;
    public int MaxTotalChunks { get; init; } = 100_000;
    public int ChunkCharacters { get; init; } = 1_200;
    /// <summary>
    /// 120 of 1,200 characters is a 10% overlap.
    /// </summary>
    public int ChunkOverlapCharacters { get; init; } = 120;
    public int MaxSearchResults { get; init; } = 50;
    public int MaxContextCharacters { get; init; } = 32_000;
    public int MaxDocumentContextCharacters { get; init; } = 64_000;
    public int MaxQueryCharacters { get; init; } = 4_000;
    public int EmbeddingBatchSize { get; init; } = 32;
    public int MaxPdfOcrPages { get; init; } = 128;
    /// <summary>
    /// 16,777,216 equals 4096 × 4096 pixels.
    /// </summary>
    public int MaxPdfPagePixels { get; init; } = 16_777_216;
    public long MaxPdfEmbeddedImagePixels { get; init; } = 64_000_000;
    public int PdfOcrPageTimeoutSeconds { get; init; } = 60;
}
