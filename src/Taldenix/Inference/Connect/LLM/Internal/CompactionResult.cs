using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The outcome of compacting a context. <paramref name="DroppedMessageCount"/>
/// is <c>null</c> when nothing could be dropped - the history already fit, or
/// every turn-aligned block was the protected most-recent one.
/// <paramref name="Usage"/> is the summarisation call's own, which a grader
/// charges against the run the way retry usage is.
/// </summary>
internal sealed record CompactionResult(
    LlmAgentContext Context,
    int? DroppedMessageCount,
    LlmUsage Usage,
    int ShortenedToolOutputCount,
    int RemovedImageCount)
{
    /// <summary>
    /// A pass that dropped nothing can still count as changed through shortened tool outputs or
    /// removed images.
    /// </summary>
    internal bool Changed => DroppedMessageCount is not null
        || ShortenedToolOutputCount != 0
        || RemovedImageCount != 0;

    /// <summary>
    /// The context placed in the event is stamped with the given revision. When carriesContext is
    /// false the event carries counts and usage only, and the Context stays null.
    /// </summary>
    internal LlmAgentCompactedEvent ToEvent(
        string threadId,
        string turnId,
        string requestId,
        long revision,
        bool carriesContext) =>
        new(
            threadId,
            turnId,
            requestId,
            revision,
            DroppedMessageCount,
            Usage)
        {
            ShortenedToolOutputCount = ShortenedToolOutputCount,
            RemovedImageCount = RemovedImageCount,
            // The engine's own handle always carries its updated context; an
            // observing client's copy is mutable state the caller reconciles
            // from this handle, so on that copy the compaction event stays
            // the one authoritative notification.
            Context = carriesContext
                ? Context with { Revision = revision }
                : null,
        };
}
