/*
 * Defines the data passed through text extraction: a context naming the source file, and a result
 * holding text segments with optional source locations, a status and warnings. It also defines a
 * per-page PDF extractor contract whose PrepareAsync completes at once unless an implementation
 * overrides it.
 */
namespace TensorSharp.Knowledge;

/// <summary>
/// Every member is optional, so one type can describe a page, a sheet row range, a line range, a
/// section or a time span in milliseconds or seconds.
/// </summary>
public sealed record KnowledgeLocation
{
    public int? Page { get; init; }
    public string? Sheet { get; init; }
    public int? Row { get; init; }
    public int? EndRow { get; init; }
    public int? StartLine { get; init; }
    public int? EndLine { get; init; }
    public string? Section { get; init; }
    public long? StartMilliseconds { get; init; }
    public long? EndMilliseconds { get; init; }
    public double? StartSeconds { get; init; }
    public double? EndSeconds { get; init; }
    public string? Label { get; init; }
}

public sealed record KnowledgeSegment(string Text, KnowledgeLocation? Location = null, string? Modality = null);

public sealed record KnowledgeExtractionContext(string FilePath, string FileName, string ContentType);

public sealed record KnowledgeExtraction
{
    /// <summary>
    /// The null! default only silences the nullable warning, so an initializer is expected to set
    /// this.
    /// </summary>
    public string ExtractorId { get; init; } = null!;
    public IReadOnlyList<KnowledgeSegment> Segments { get; init; } = Array.Empty<KnowledgeSegment>();
    public KnowledgeDocumentStatus Status { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public interface IKnowledgePdfPageExtractor
{
    Task PrepareAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    Task<KnowledgePdfPageExtraction> ExtractPageAsync(
        KnowledgePdfPageContext context,
        CancellationToken cancellationToken = default);
}

public sealed record KnowledgePdfPageContext(
    string FilePath,
    string FileName,
    int PageNumber,
    int MaxCharacters,
    int MaxPixels);
