/*
 * Holds one search hit as an immutable record that carries a text chunk with its collection,
 * document and position data, plus two exception types that callers can tell apart from other
 * InvalidOperationException failures.
 */
namespace TensorSharp.Knowledge;

/// <summary>
/// Every object initializer must set the required members, while unset optional ones default to
/// null, zero or false.
/// </summary>
public sealed record KnowledgeSearchResult
{
    public required string Reference { get; init; }
    public required string CollectionId { get; init; }
    public required string DocumentId { get; init; }
    public required string FileName { get; init; }
    public string? RelativePath { get; init; }
    public int Version { get; init; }
    public int ChunkIndex { get; init; }
    public int DocumentChunkCount { get; init; }
    public required string Text { get; init; }
    public KnowledgeLocation? Location { get; init; }
    public string? Modality { get; init; }
    public double Score { get; init; }
    public KnowledgeDocumentStatus Status { get; init; }
    public bool Truncated { get; init; }
}

/// <summary>
/// Catch blocks written for InvalidOperationException still catch this type.
/// </summary>
public sealed class KnowledgeLimitException : InvalidOperationException
{
    public KnowledgeLimitException(string message) : base(message)
    {
    }
}

public sealed class KnowledgeStaleReferenceException : InvalidOperationException
{
    public KnowledgeStaleReferenceException(string message) : base(message)
    {
    }
}
