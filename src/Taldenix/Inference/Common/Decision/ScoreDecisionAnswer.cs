/*
 * Answer to a score question: the numeric Score, a legend of level texts keyed by id, and optional
 * probabilities.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Decision;

public sealed record ScoreDecisionAnswer : DecisionAnswer
{
    [JsonIgnore]

    public override DecisionQuestionKind Kind => DecisionQuestionKind.Score;

    public required double Score { get; init; }

    /// <summary>
    /// Both maps compare keys ordinally and default to empty when not supplied.
    /// </summary>
    public IReadOnlyDictionary<string, string> Legend { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, double> Probabilities { get; init; } =
        new Dictionary<string, double>(StringComparer.Ordinal);
}
