/*
 * Yes/no question that may describe what each outcome means; either description can be null and
 * then carries no text.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

public sealed record BooleanDecisionQuestion : DecisionQuestion
{
    [JsonIgnore]

    public override DecisionQuestionKind Kind => DecisionQuestionKind.Boolean;

    public string? FalseDescription { get; init; }

    public string? TrueDescription { get; init; }
}
