/*
 * Token counts for one decision call; TotalTokens is stored as given, not summed from the other
 * two.
 */
namespace Taldenix.Inference.Common.Decision;

public sealed record DecisionUsage(
    int InputTokens,
    int OutputTokens,
    int TotalTokens);
