using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Normalized, request-aligned token and output-limit evidence published by an
/// LLM provider. Absence of a value means the provider could not supply that
/// field.
/// </summary>
public sealed record LlmRequestAccounting
{
    /// <summary>
    /// Gets the identifier of the selected model that produced every
    /// provider-supplied field.
    /// </summary>
    public required string ModelId { get; init; }

    /// <summary>
    /// Gets whether the provider can publish authoritative accounting for the
    /// selected model.
    /// </summary>
    public bool IsSupported { get; init; }

    /// <summary>
    /// Gets an optional provider-owned diagnostic.
    /// </summary>
    public string? Diagnostic { get; init; }

    /// <summary>
    /// Gets the provider snapshot revision anchoring the accounting fields.
    /// </summary>
    public long? ContextRevision { get; init; }

    /// <summary>
    /// Gets the model maximum input-context capacity used for this request,
    /// in tokens.
    /// </summary>
    public long? ModelMaxContextTokens { get; init; }

    /// <summary>
    /// Gets the model maximum output budget for this request, in tokens.
    /// </summary>
    public long? ModelMaxOutputTokens { get; init; }

    /// <summary>
    /// Gets the maximum context window used as the accounting anchor for
    /// <see cref="UsedContextTokens" />.
    /// </summary>
    public long? MaxContextTokens { get; init; }

    /// <summary>
    /// Gets the total context tokens in use.
    /// </summary>
    public long? UsedContextTokens { get; init; }

    /// <summary>
    /// Gets the generated-token count reserved before comparing
    /// <see cref="UsedContextTokens" /> with <see cref="MaxContextTokens" />.
    /// </summary>
    public long? ReservedOutputTokens { get; init; }

    /// <summary>
    /// Gets the input budget for the request, in tokens.
    /// </summary>
    public long? InputBudgetTokens { get; init; }

    /// <summary>
    /// Gets the input capacity still available for the request, in tokens.
    /// </summary>
    public long? AvailableInputTokens { get; init; }

    /// <summary>
    /// Gets the provider's compaction decision for the request-aligned state,
    /// or <c>null</c> when it is not known.
    /// </summary>
    public bool? NeedsCompaction { get; init; }

    /// <summary>
    /// Gets the evidence category behind the provider-supplied numeric
    /// measurements.
    /// </summary>
    public LlmContextMeasurementSource Source { get; init; }

    /// <summary>
    /// Gets the provider's contract for whether the requested generated-token
    /// cap is enforced.
    /// </summary>
    public LlmOutputLimitEnforcement OutputLimitEnforcement { get; init; }
}
