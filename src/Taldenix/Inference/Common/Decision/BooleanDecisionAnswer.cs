/*
 * Answer to a yes/no question: the chosen Value together with the probability the model gave to
 * true.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

public sealed record BooleanDecisionAnswer : DecisionAnswer
{
    [JsonIgnore]

    public override DecisionQuestionKind Kind => DecisionQuestionKind.Boolean;

    public required bool Value { get; init; }

    public required double TrueProbability { get; init; }
}
