/*
 * Enums for agent turn outcomes: why compaction happened, why a response completed, and the turn's
 * final status.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentCompactionReason
{
    Threshold,
    ProviderOverflow
}

public enum LlmAgentCompletionReason
{
    Completed,
    IterationLimit,
    Refusal,
    ProviderFailure,
    Truncation,
    Interruption,
    Unknown,
    ToolRequests
}

public enum LlmAgentTurnStatus
{
    Completed,
    Interrupted,
    Failed,
    Unknown
}
