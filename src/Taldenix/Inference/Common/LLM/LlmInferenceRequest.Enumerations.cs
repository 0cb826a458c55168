namespace Taldenix.Inference.Common.LLM;

public enum LlmBinaryKind
{
    Image,
    Document,
    Audio,
    Video,
    Other,
}

public enum LlmImageGenerationAction
{
    Auto,
    Generate,
    Edit,
}

public enum LlmPromptCacheRetention
{
    Default,
    Extended,
}

public enum LlmPromptCacheScope
{
    Prefix,
    Conversation,
}

public enum LlmReasoningLevel
{
    None,
    Minimal,
    Low,
    Medium,
    High,
    ExtraHigh,
    Maximum,
}


public enum LlmUnboundContinuationState
{
    /// <summary>
    /// Reject and Omit choose what happens to continuation state that has no binding; Preserve
    /// passes it through unchanged.
    /// </summary>
    Reject,
    Omit,
    Preserve,
}
