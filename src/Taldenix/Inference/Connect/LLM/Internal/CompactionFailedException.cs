using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The summarisation call ran and failed for a reason the transcript is
/// that provider's answer to - a refusal, a 400 over the chunk's own
/// tokens. The dropper turns these into a truncation instead of a batch
/// failure; a cancellation or a dead socket stays what it is.
/// <para>
/// It carries the usage the call reports alongside the throw, for the
/// same reason a failed chat turn does: the attempt is spent either way,
/// and a grader charges the aggregate against the run - not what
/// surfaced as the answer. A sweep stalled on sixteen 426-token chunks
/// cost its full 55,000-token window while the failure recorded zero.
/// The dropper forwards the figure itself once it has truncated instead,
/// so an overflowing summary never counts twice.
/// </para>
/// </summary>
internal sealed class CompactionFailedException : Exception
{
    /// <summary>
    /// The usage is attached when the exception is thrown, so the failed attempt's tokens are not
    /// lost when control unwinds to the dropper.
    /// </summary>
    public CompactionFailedException(string message, LlmUsage usage)
        : base(message)
    {
        // This figure is not counted here. The dropper forwards it only once it has truncated, so
        // it is charged exactly once.
        Usage = usage;
    }

    /// <remarks>
    /// Internal rather than public, deliberately: the exception is
    /// produced and consumed inside Connect.Common, and exposing a usage
    /// on a one-off exception type would widen the contract for a value
    /// nothing outside the codec seam can act on.
    /// </remarks>
    internal LlmUsage Usage { get; }
}
