namespace TensorSharp.Knowledge;

public enum KnowledgeDocumentStatus
{
    Ready,
    PartiallyReadable,
    MetadataOnly,
}

/// <summary>Reads one staged file into text segments for the store.</summary>
public interface IKnowledgeExtractor
{
    Task<KnowledgeExtraction> ExtractAsync(KnowledgeExtractionContext context, CancellationToken cancellationToken = default);
}

/// <summary>Turns chunk or query texts into vectors of <see cref="Dimensions"/> floats for dense search.</summary>
public interface IKnowledgeEmbeddingProvider
{
    string ModelId { get; }
    int Dimensions { get; }
    Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, bool isQuery, CancellationToken cancellationToken = default);
}
