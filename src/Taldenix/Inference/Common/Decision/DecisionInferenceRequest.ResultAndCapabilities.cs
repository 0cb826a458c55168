namespace Taldenix.Inference.Common.Decision;

/// <summary>The kind of answer a decision question expects.</summary>
public enum DecisionQuestionKind
{
    Choice,
    Score,
    Boolean,
}

/// <summary>The result of one decision evaluation.</summary>
public sealed record DecisionInferenceResult
{
    /// <summary>Answers keyed by question identifier.</summary>
    public IReadOnlyDictionary<string, DecisionAnswer> Answers { get; init; } =
        new Dictionary<string, DecisionAnswer>(StringComparer.Ordinal);
    /// <summary>
    /// Answers holds only question identifiers, keyed with ordinal comparison, so identifiers
    /// differing only in case count as distinct questions.
    /// </summary>
    public required DecisionUsage Usage { get; init; }
    public required InferenceProvenance Provenance { get; init; }
}

/// <summary>What a decision model supports.</summary>
public sealed record DecisionCapabilities
{
    /// <summary>
    /// A question kind absent from this set is not supported, and the set starts empty.
    /// </summary>
    public IReadOnlySet<DecisionQuestionKind> SupportedQuestionKinds { get; init; } =
        new HashSet<DecisionQuestionKind>();
    /// <summary>
    /// Null means this record gives no limit, not a limit of zero.
    /// </summary>
    public int? MaximumQuestions { get; init; }
    public int? MaximumInputTokens { get; init; }
    public InferenceSupport SupportsCalibratedConfidence { get; init; }
    public InferenceSupport SupportsActionProbability { get; init; }
}
