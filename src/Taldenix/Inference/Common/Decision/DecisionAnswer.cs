/*
 * Base of all answer records; when System.Text.Json reads or writes one, a "type" field holding
 * choice, score or boolean selects the concrete record.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ChoiceDecisionAnswer), "choice")]
[JsonDerivedType(typeof(ScoreDecisionAnswer), "score")]
[JsonDerivedType(typeof(BooleanDecisionAnswer), "boolean")]
public abstract record DecisionAnswer
{
    /// <summary>
    /// Kind follows from the concrete type, so it is left out of JSON and the "type" discriminator
    /// carries it instead.
    /// </summary>
    [JsonIgnore]
    public abstract DecisionQuestionKind Kind { get; }

    public required string QuestionId { get; init; }

    public required double Confidence { get; init; }

    public double? ActionProbability { get; init; }
}
