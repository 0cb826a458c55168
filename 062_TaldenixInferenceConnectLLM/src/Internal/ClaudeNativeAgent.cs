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
    public static LlmRichContentSupported PromptContent { get; } = new()
    {
        Text = true,
        // Native Claude PDF support, text-extracted rather than image-rendered
        PDF = LlmContentSupportLevel.Native,
        // Claude's native vision supports these image formats, not BMP
        Image = LlmRichContentSupported.Images.PNG | LlmRichContentSupported.Images.JPEG
            | LlmRichContentSupported.Images.GIF | LlmRichContentSupported.Images.WEBP,
    };

    /// <summary>
    /// The match is the tool name as delivered (no <c>__</c> prefixes), kept out of the
    /// brittle per-file marker class per its comment.
    /// </summary>
    public static LlmRichContentSupported McpContent { get; } = new()
    {
        Tools = new()
        {
            ["StructuredResponse"] = LlmToolComplexity.Simple,
            ["ExecuteAsset"] = LlmToolComplexity.Simple,
            ["ListAssets"] = LlmToolComplexity.Simple,
            ["DecorateAsset"] = LlmToolComplexity.CommandLine,
            // Wraps `claude agents`, which offers update (pull/update) and install (a shell script).
            ["AgentLifecycle"] = LlmToolComplexity.CommandLine,
            // The host's surface budget; claude advertises no matching capability, so a
            // preserved prior grant never overrides it. Tier unclassifiable until first use (#1035).
            ["PromptTools"] = LlmToolComplexity.Unknown,
            // Read-side bash-sandbox probe, same advertisement whichever provider the check
            // resolves to; Streamable by host contract (#1123).
            [nameof(Taldenix.Inference.Connect.LLM.Tasks.Orchestration.SandboxConfigReader)]
                = LlmToolComplexity.Simple,
        },
    };

    /// <summary>The agent's advertised capabilities.</summary>
    public static LlmAgentCapabilities Capabilities { get; } = new()
    {
        PromptWithFile = true,
        PromptWithAdditionalArguments = true,
        PromptWithToolPermissions = true,
        PromptWithLocalServers = true,
        PromptWithConfiguration = true,
        PromptWithWorkingDirectory = true,
        PromptAllowContextAccess = false,
        PromptContent = PromptContent,
        McpContent = McpContent,
    };
}
