namespace Taldenix.Inference.Common.Embedding;

/// <summary>Whether embedded input is stored content or a search query.</summary>
public enum EmbeddingInputKind
{
    /// <summary>
    /// Document and Query let a model embed stored content and search queries differently.
    /// </summary>
    Document,
    Query,
}

/// <summary>The modality of embedded input.</summary>
public enum EmbeddingModality
{
    Text,
    Image,
}

/// <summary>Produces embeddings with one selected model.</summary>
public interface IEmbeddingInference
{
    InferenceImplementationDescriptor Descriptor { get; }

    /// <summary>
    /// A null modelId asks for the capabilities of the selected model.
    /// </summary>
    Task<EmbeddingCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    Task<EmbeddingResult> EmbedAsync(
        EmbeddingRequest request,
        CancellationToken cancellationToken = default);
}
