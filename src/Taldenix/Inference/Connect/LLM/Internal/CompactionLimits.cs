using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The three thresholds that decide compaction: TRIGGER (fires when usage
/// crosses it), TARGET (what a compaction aims to free down to), and the
/// total window. Trigger and target are computed first in USABLE tokens -
/// the window minus output headroom - and converted back to TOTAL
/// thresholds, because every comparison runs against the provider's total
/// usage. Computing them against the raw window would fire late by the
/// output reserve: the agent would run until the context was already
/// nearly full before compaction could run at all.
/// </summary>
internal sealed record CompactionLimits(
    long Window,
    long Reserve,
    long UsableWindow,
    long TriggerTokens,
    long TargetTokens)
{
    /// <summary>
    /// Fraction of the usable window that fires compaction. The remaining
    /// fifteen percent is the margin that keeps a turn's own load from
    /// overflowing between checks.
    /// </summary>
    private const double TriggerRatio = 0.85;

    /// <summary>
    /// Floor and ceiling for the target ratio. The floor keeps a pathological
    /// configured value from compacting down to nothing; the ceiling keeps
    /// it from competing with the trigger - a target above the ceiling would
    /// trigger compaction again immediately, and the overflow test would
    /// compact a second time on a history the first pass already left
    /// within budget.
    /// </summary>
    private const double MinimumTargetRatio = 0.05;
    private const double MaximumTargetRatio = 0.8;

    /// <summary>
    /// Output headroom assumed when the connection's model does not
    /// advertise a maximum output - an Ollama catalogue carries no such
    /// field at all.
    /// </summary>
    private const long DefaultReserve = 8000;

    /// <summary>
    /// The compaction limits at the window's full size, or <c>null</c> when no window size is known
    /// - an unreadable record, for instance. A context without a known
    /// window never triggers compaction; it simply runs unbounded, which
    /// is today's behaviour.
    /// </summary>
    internal static CompactionLimits? For(
        long? listedWindow,
        long? learnedLimit,
        long? modelMaxOutput,
        LlmAgentContextPolicy policy)
    {
        // Every known source competes, and the smallest non-null one wins. For example, listed
        // 200,000, learned 128,000 and policy cap 64,000 give a window of 64,000.
        var candidates = new long?[]
        {
            listedWindow,
            learnedLimit,
            policy.MaxContextTokens,
        };

        // A policy cap may *tighten* the window - few agents need a
        // million-token thread, and capping spends far less per turn - but
        // never widen it past what the model reports.
        long? window = null;
        foreach (var candidate in candidates)
        {
            if (candidate is not { } value)
            {
                continue;
            }

            if (window is null || value < window)
            {
                window = value;
            }
        }

        if (window is not { } tokens)
        {
            // Without a window size there is nothing to compact against.
            return null;
        }

        // A policy reserve overrides the model's advertised maximum output, which in turn
        // overrides the default.
        var reserve = policy.ReservedOutputTokens ?? modelMaxOutput ?? DefaultReserve;

        // A reserve at or above the window clamps usable to zero, so both thresholds become zero.
        var usable = Math.Max(0, tokens - reserve);
        // A configured ratio of 0.95 becomes 0.8, and 0.01 becomes 0.05.
        var targetRatio = Math.Clamp(
            policy.CompactionTargetRatio,
            MinimumTargetRatio,
            MaximumTargetRatio);

        // Worked example: a window of 64,000 with reserve 8,000 leaves 56,000 usable, giving a
        // trigger of 47,600 and, at ratio 0.5, a target of 28,000. The floors round down.
        return new CompactionLimits(
            Window: tokens,
            Reserve: reserve,
            UsableWindow: usable,
            TriggerTokens: (long)Math.Floor(TriggerRatio * usable),
            TargetTokens: (long)Math.Floor(targetRatio * usable));
    }
}
