/*
 * Maps reasoning levels to provider effort words, builds frozen sets of offered levels, and clamps
 * a requested level to the nearest one a model offers.
 */
using System.Collections.Frozen;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmReasoningEffort
{
    public static IReadOnlySet<LlmReasoningLevel> Levels(
        params LlmReasoningLevel[] levels) =>
        levels.ToFrozenSet();

    public static string Word(LlmReasoningLevel level) => level switch
    {
        LlmReasoningLevel.Minimal => "minimal",
        LlmReasoningLevel.Low => "low",
        LlmReasoningLevel.Medium => "medium",
        LlmReasoningLevel.High => "high",
        LlmReasoningLevel.ExtraHigh => "xhigh",
        LlmReasoningLevel.Maximum => "max",
        _ => throw new ArgumentOutOfRangeException(
            nameof(level), level, "The level has no effort word.")
    };

    /// <summary>
    /// Word throws for None, so this adds "none" and hands every other level to Word.
    /// </summary>
    public static string OpenAiWord(LlmReasoningLevel level) => level switch
    {
        LlmReasoningLevel.None => "none",
        _ => Word(level)
    };

    /// <summary>
    /// Prefers the highest offered level at or below the request, else the lowest above it, by enum
    /// order: High against {Low, Medium} gives Medium, and Minimal against {Medium, High} gives
    /// Medium. A null request or an empty set returns the request unchanged.
    /// </summary>
    public static LlmReasoningLevel? Nearest(
        LlmReasoningLevel? requested,
        IReadOnlySet<LlmReasoningLevel> offered)
    {
        if (requested is not { } level || offered.Count == 0)
            return requested;
        var lower = offered.Where(candidate => candidate <= level).ToArray();
        return lower.Length > 0
            ? lower.Max()
            : offered.Where(candidate => candidate > level).Min();
    }
}
