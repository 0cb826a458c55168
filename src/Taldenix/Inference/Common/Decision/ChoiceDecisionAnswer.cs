/*
 * Answer that names the picked option by ChoiceId, with an optional map from each option to its
 * probability.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

public sealed record ChoiceDecisionAnswer : DecisionAnswer
{
    [JsonIgnore]

    public override DecisionQuestionKind Kind => DecisionQuestionKind.Choice;

    public required string ChoiceId { get; init; }

    /// <summary>
    /// Keys match exactly and case-sensitively; when not supplied, the map is empty rather than
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, double> Probabilities { get; init; } =
        new Dictionary<string, double>(StringComparer.Ordinal);
}
