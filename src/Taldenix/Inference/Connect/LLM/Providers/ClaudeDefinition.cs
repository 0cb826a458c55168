/*
 * Defines the single static provider entry for using a Claude subscription through the claude
 * executable. It sets identity and display metadata, the CLI transport, and an authentication
 * check delegated to the external tool. It also declares a required browser-code sign-in and the
 * setup steps a user follows before prompts can run.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class ClaudeDefinition
{
    /// <summary>
    /// Built once by a static initializer, so every reader gets the same instance. DefaultEndpoint
    /// "claude" combined with EndpointKind.Executable makes the endpoint a program name, which the
    /// setup instructions ask to be on PATH.
    /// </summary>
    public static LlmProviderDefinition Value { get; } = new()
    {
        Id = "claude-subscription",
        DisplayName = "Claude Subscription",
        Description = "Use a Claude subscription through the separately authenticated official Claude CLI.",
        Transport = LlmTransport.AnthropicClaudeCli,
        DefaultEndpoint = "claude",
        DisplayOrder = 30,
        Icon = SetupIcons.FromResource(
            typeof(ClaudeDefinition).Assembly,
            "Icons/claude.svg"),
        Group = SetupProviderGroup.Subscription,
        HomeFolder = ".claude",
        EndpointKind = LlmProviderEndpointKind.Executable,
        AuthenticationCheck = LlmProviderAuthenticationCheck.ExternalTool,
        SignIn = new LlmProviderSignIn(
            "sign-in-claude",
            "Sign in to a Claude account",
            LlmProviderSignInFlow.BrowserCode)
        {
            IsRequired = true
        },
        SetupSteps =
        [
            new SetupStep
            {
                // The completion requirement names claude auth status --json as its check and
                // demands a signed-in first-party account. After this step comes the shared
                // ProviderDefinitions.SelectModel step, so model choice happens after sign-in.
                Id = "verify-claude-cli",
                Title = "Sign in to Claude CLI",
                Instructions = "Install the official Claude CLI, ensure claude is available on PATH, then run claude in a terminal and complete sign-in with the Claude subscription used for prompts.",
                CompletionRequirement = "The claude auth status --json command must report a signed-in first-party Claude account.",
                Troubleshooting = "Run claude auth status in a terminal. If it is signed out or uses a different provider, run claude and complete Claude sign-in."
            },
            ProviderDefinitions.SelectModel
        ]
    };
}
