/*
 * One named step of a score scale, pairing an Id with its description.
 */
namespace Taldenix.Inference.Common.Decision;

public sealed record DecisionScoreLevel
{
    public required string Id { get; init; }

    public required string Description { get; init; }
}
