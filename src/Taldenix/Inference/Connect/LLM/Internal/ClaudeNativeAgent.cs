using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The external Claude Code agent's advertised capabilities, shared so the batch
/// and session-process providers cannot drift apart.
/// </summary>
internal static class ClaudeNativeAgent
{
    /// <summary>
    /// Claude Code resolves relative paths against its process working directory and follows
    /// symlinks, so advertising it as able to decide a path containment check against a partial
    /// sandbox view would certify a decision the agent cannot actually keep.
    /// </summary>
    public static LlmRichContentSupported PromptContent { get; } = RichContentRoutes.TextOnly with
    {
        // Native Claude PDF support, text-extracted rather than image-rendered
        PdfDocuments = LlmRichContentCarriage.Native,
        // Claude's native vision supports these image formats, not BMP
        Images = LlmRichContentCarriage.Native,
        ImageMediaTypes = RichContentRoutes.CommonImageTypes,
    };

    /// <summary>The agent's advertised capabilities.</summary>
    public static LlmAgentCapabilities Capabilities { get; } = new()
    {
        ContextImport = LlmAgentContextImport.OpeningContext,
        SupportsContextStatus = InferenceSupport.Supported,
        SupportsCompactNow = InferenceSupport.Supported,
        SupportsNativeResume = InferenceSupport.Supported,
        SupportsSteering = InferenceSupport.Supported,
        SupportsSteeringAttachments = InferenceSupport.Supported,
        SupportsInterrupt = InferenceSupport.Supported,
        SupportsExternalToolHandoff = InferenceSupport.Supported,
        SupportsFallbackModels = InferenceSupport.Supported,
        SupportsTurnCap = InferenceSupport.Supported,
        SupportedRuntimePolicies = new HashSet<LlmAgentRuntimePolicyKind> { LlmAgentRuntimePolicyKind.HostControlled },
        RichContentSupported = PromptContent,
    };
}
