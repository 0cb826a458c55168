/*
 * Defines decision questions that System.Text.Json reads and writes polymorphically: a "type"
 * property with the value "choice", "score" or "boolean" selects the concrete record. Each record
 * also reports its kind through Kind, which exists only in memory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ChoiceDecisionQuestion), "choice")]
[JsonDerivedType(typeof(ScoreDecisionQuestion), "score")]
[JsonDerivedType(typeof(BooleanDecisionQuestion), "boolean")]
public abstract record DecisionQuestion
{
    /// <summary>
    /// Kept out of JSON because the "type" discriminator already carries the kind.
    /// </summary>
    [JsonIgnore]
    public abstract DecisionQuestionKind Kind { get; }

    public required string Id { get; init; }

    public required string Instructions { get; init; }
}

public sealed record DecisionChoice
{
    public required string Id { get; init; }

    public string? Description { get; init; }
}

public sealed record ChoiceDecisionQuestion : DecisionQuestion
{
    [JsonIgnore]
    public override DecisionQuestionKind Kind => DecisionQuestionKind.Choice;

    /// <summary>
    /// Defaults to an empty list when no choices are set.
    /// </summary>
    public IReadOnlyList<DecisionChoice> Choices { get; init; } = [];
}
