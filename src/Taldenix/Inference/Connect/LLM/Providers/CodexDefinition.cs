/*
 * Publishes one static provider definition that pairs the ChatGPT Subscription entry with the
 * OpenAiCodex transport, the same value CodexAuthenticator reports as its Transport. The endpoint
 * is fixed, sign-in is a required device-code flow, and setup runs the ChatGPT authorization step
 * before the shared model-selection step.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Codex CODEX provider definition.
/// </summary>
internal static class CodexDefinition
{
    /// <summary>
    /// Gets the provider definition consumed by Connect and its host.
    /// </summary>
    public static LlmProviderDefinition Value { get; } = new()
    {
        Id = "chatgpt-subscription",
        DisplayName = "ChatGPT Subscription",
        Description = "Use an eligible ChatGPT subscription directly, with host-owned OAuth and managed agent execution.",
        Transport = LlmTransport.OpenAiCodex,
        DefaultEndpoint = "https://chatgpt.com/backend-api/codex",
        DisplayOrder = 20,
        Icon = SetupIcons.FromResource(typeof(SetupIcons).Assembly, "Icons/openai.svg"),
        Group = SetupProviderGroup.Subscription,
        HomeFolder = ".codex",
        EndpointKind = LlmProviderEndpointKind.Fixed,
        SignIn = new LlmProviderSignIn(
            "authorize",
            "Sign in with ChatGPT",
            LlmProviderSignInFlow.DeviceCode)
        {
            IsRequired = true
        },
        SetupSteps = [new SetupStep
        {
            // The account ID required here comes from the chatgpt_account_id claim in the ID token
            // when CodexAuthenticator maps tokens, so a token response whose ID token lacks that
            // claim leaves AccountId null.
            Id = "authorize-chatgpt",
            Title = "Sign in with ChatGPT",
            Instructions = "Run the sign-in action, open the displayed authorization link, and continue after entering the device code. Authorization updates this draft; Save commits it through the host.",
            CompletionRequirement = "The draft contains a ChatGPT OAuth access token and account ID before saving an authenticated connection.",
            Troubleshooting = "An existing Codex CLI login is separate and is not used. Run the ChatGPT sign-in action here."
        }, ProviderDefinitions.SelectModel]
    };
}
