namespace Taldenix.Inference.Connect.LLM;

internal static class LlmAgentEventFacts
{
    /// <summary>A terminal reason must be a defined one; only a failed or unknown end carries an error text.</summary>
    internal static (LlmAgentCompletionReason Reason, string? Error) Completion(LlmAgentCompletionReason reason, string? error) =>
        !Enum.IsDefined(reason)
            ? throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown completion reason.")
            : (reason, reason is LlmAgentCompletionReason.Completed ? null : error);
}
