namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// A connection to one LLM inference service.
/// </summary>
public interface ILlmInference
{
    /// <summary>
    /// Identifies this implementation; it does not vary with the model.
    /// </summary>
    InferenceImplementationDescriptor Descriptor { get; }

    /// <summary>
    /// Upstream capabilities for the optional <paramref name="modelId"/> (the service's
    /// current-model context when null or empty).
    /// </summary>
    Task<LlmCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Models available from the most recent refresh or other available upstream state.</summary>
    Task<IReadOnlyList<LlmModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>Explicitly checks locally downloaded models, combining local and remote metadata where available.</summary>
    Task<IReadOnlyList<LlmModelInfo>> RefreshModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams one inference attempt. Tokens delivered before an error are retained; callers must
    /// break at the first terminal event — the enumerable does not guarantee to end after one.
    /// Disposing the enumerator cancels the upstream request.
    /// </summary>
    IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmInferenceRequest request,
        CancellationToken cancellationToken = default);
}
