/*
 * Lists the states that LLM capability and completion data use: model availability, output-limit
 * and structured-output enforcement, hosted tool kinds and phases, and completion status.
 */
namespace Taldenix.Inference.Common.LLM;

public enum LlmModelAvailability
{
    Unknown,
    Available,
    Unavailable,
}

/// <summary>
/// Unknown and Unsupported are separate values, so an unreported limit stays distinct from a
/// confirmed lack of support.
/// </summary>
public enum LlmOutputLimitEnforcement
{
    Unknown,
    Unsupported,
    ProviderEnforced,
    EngineEnforced,
}

public enum LlmStructuredOutputEnforcement
{
    ProviderJsonSchema,
    ProviderJsonObject,
    LocalValidationOnly,
}

public enum LlmHostedToolKind
{
    WebSearch,
    SocialSearch,
    CodeExecution,
    ImageGeneration,
    DocumentSearch,
    RemoteMcp,
    ImageUnderstanding,
    VideoUnderstanding,
}

public enum LlmHostedToolPhase
{
    Searching,
    Executing,
    Generating,
    Interpreting,
}

public enum LlmCompletionStatus
{
    Completed,
    Incomplete,
    Refused,
    Failed,
    RequiresAction,
    Unknown,
    /// <summary>The answer stopped because the context window was full; the text so far is kept.</summary>
    ContextTruncated,
}
