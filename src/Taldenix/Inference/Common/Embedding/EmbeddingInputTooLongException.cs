/*
 * Exception listing which embedding inputs went over a model's token limit, together with that
 * limit.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Inference.Common.Embedding;

public sealed record EmbeddingOverLimitInput(int Index);

/// <summary>
/// With two inputs over a limit of 8192, the message reads "2 embedding input(s) exceed the model's
/// limit of 8192 tokens."
/// </summary>
public sealed class EmbeddingInputTooLongException(
    IReadOnlyList<EmbeddingOverLimitInput> inputs,
    int maximumInputTokens)
    : Exception(
        $"{inputs.Count} embedding input(s) exceed the model's limit of {maximumInputTokens} tokens.")
{
    public IReadOnlyList<EmbeddingOverLimitInput> Inputs { get; } =
    inputs is not null ? inputs : throw new ArgumentNullException(nameof(inputs));

    public int MaximumInputTokens { get; } = maximumInputTokens;
}
