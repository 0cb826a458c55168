/*
 * Defines the Codex continuation replay rules and the codec built from them.
 */
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Codex provider-specific continuation replay policy.
/// </summary>
internal static class CodexReplay
{
    /// <summary>
    /// Copies the projected base with ordinal keys, keeps four fields of image_generation_call
    /// items and maps both compaction types to null.
    /// </summary>
    internal static ResponsesReplayRules Rules { get; } = new(
        new Dictionary<string, string[]?>(ResponsesReplayRules.ProjectedBase!, StringComparer.Ordinal)
        {
            ["image_generation_call"] = ["type", "id", "status", "result"],
            ["compaction"] = null,
            ["compaction_summary"] = null,
        }!);

    /// <summary>
    /// Built from Rules, so the codec and the exposed rules share one rule set.
    /// </summary>
    internal static ILlmContinuationCodec Codec { get; } = new ResponsesContinuationCodec(Rules);
}
