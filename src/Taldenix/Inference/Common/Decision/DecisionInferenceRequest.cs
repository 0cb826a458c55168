/*
 * Input for one decision call: the model to use, arbitrary JSON state, and the questions to
 * answer, empty unless set.
 */
using System.Text.Json;

namespace Taldenix.Inference.Common.Decision;

public sealed record DecisionInferenceRequest
{
    public required string ModelId { get; init; }

    public required JsonElement State { get; init; }

    public IReadOnlyList<DecisionQuestion> Questions { get; init; } =
        Array.Empty<DecisionQuestion>();
}
