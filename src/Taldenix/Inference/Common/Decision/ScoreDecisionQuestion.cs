/*
 * Score question whose scale is the listed Levels; when none are given, Levels is an empty array.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

public sealed record ScoreDecisionQuestion : DecisionQuestion
{
    [JsonIgnore]

    public override DecisionQuestionKind Kind => DecisionQuestionKind.Score;

    public IReadOnlyList<DecisionScoreLevel> Levels { get; init; } = Array.Empty<DecisionScoreLevel>();
}
