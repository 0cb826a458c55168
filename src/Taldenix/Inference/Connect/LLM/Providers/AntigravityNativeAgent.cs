/*
 * Declares that the Antigravity agent supports only the host-controlled runtime policy and
 * text-only rich content.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class AntigravityNativeAgent
{
    public static LlmAgentCapabilities Capabilities { get; } = new()
    {
        SupportedRuntimePolicies = new HashSet<LlmAgentRuntimePolicyKind> { LlmAgentRuntimePolicyKind.HostControlled },
        RichContentSupported = Internal.RichContentRoutes.TextOnly,
    };
}
