using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// What the ChatGPT Codex Responses route offers before the model catalog narrows it: streamed
/// Responses with usage, model discovery, reasoning summaries, JSON-schema output, function tools,
/// prompt images and the account's rate-limit usage. Per-model reasoning levels, image support and
/// the cleared sampler controls are applied in <see cref="OpenAiCodexLlmClient.GetCapabilities"/>.
/// </summary>
internal static class OpenAiCodexCapabilities
{
    internal static LlmProviderCapabilities Defaults { get; } = new()
    {
        SupportsStreaming = InferenceSupport.Supported,
        SupportsStreamingUsage = InferenceSupport.Supported,
        SupportsModelListing = InferenceSupport.Supported,
        SupportsAccountUsage = InferenceSupport.Supported,
        SupportsReasoningText = InferenceSupport.Supported,
        SupportsJsonSchema = InferenceSupport.Supported,
        ReasoningLevels = new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High },
        SupportsToolUse = InferenceSupport.Supported,
        SupportsPromptImages = InferenceSupport.Supported,
    };
}
