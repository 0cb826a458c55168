namespace Taldenix.Inference.Common.Decision;

/// <summary>The measured input of one request.</summary>
public sealed record DecisionInputMeasurement
{
    /// <summary>The total token count of the supplied context and conversation state.</summary>
    public required int StateTokens { get; init; }
    /// <summary>The token count by caller-defined context category.</summary>
    public IReadOnlyDictionary<string, int> StateTokenBudgets { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);
}

/// <summary>Measures decision input using a caller-owned token estimation or measurement service.</summary>
public interface IDecisionInputMeasurement
{
    /// <summary>Measures all supplied decision input.</summary>
    Task<DecisionInputMeasurement> MeasureAsync(
        DecisionInferenceRequest request,
        CancellationToken cancellationToken = default);
}
