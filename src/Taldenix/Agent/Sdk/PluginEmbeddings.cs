using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Embedding model metadata exposed to plugins through the SDK host.</summary>
public sealed record EmbeddingModelInfo(
    ModelRoute Route,
    string ModelFingerprint,
    int NativeDimensions,
    IReadOnlyList<int> SupportedDimensions,
    int MaximumInputTokens);

/// <summary>Completed embedding request.</summary>
public sealed record EmbeddingVectors(
    IReadOnlyList<float[]> Vectors,
    int Dimensions,
    string ModelFingerprint,
    IReadOnlyList<int> TruncatedInputs,
    int InputTokens);

/// <summary>Embedding provider capability is unavailable.</summary>
public sealed class EmbeddingUnavailableException : Exception
{
    /// <summary>
    /// The reason is fixed at construction so callers can branch on it instead of parsing the
    /// message.
    /// </summary>
    public EmbeddingUnavailableException(
        EmbeddingUnavailableReason reason,
        string message)
        : base(message)
    {
        Reason = reason;
    }

    public EmbeddingUnavailableReason Reason { get; }
}

/// <summary>A supplied embedding input exceeds the selected model context.</summary>
public sealed class EmbeddingInputTooLongException(IReadOnlyList<int> inputs, int maximumInputTokens)
    : Exception($"{inputs.Count} embedding input(s) exceed the model's limit of {maximumInputTokens} tokens.")
{
    /// <summary>The positions, in the request, of the inputs over the limit.</summary>
    public IReadOnlyList<int> Inputs { get; } = inputs;

    public int MaximumInputTokens { get; } = maximumInputTokens;
}
