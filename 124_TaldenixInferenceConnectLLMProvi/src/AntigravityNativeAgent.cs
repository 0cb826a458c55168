namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class AntigravityNativeAgent
{
    /// <summary>
    /// Instructions go through the backend system prompt, and rich-content support is decided per
    /// connection and model.
    /// </summary>
    public static LlmAgentCapabilities Capabilities { get; } = ReliabilityCapabilities.Conformant(
        BackendInstructions(LlmAgentInstructionCarrier.BackendSystemPrompt),
        RichContentSupported.PerConnection());
}
