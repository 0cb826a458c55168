/*
 * Declares the fixed provider definition for using a Google subscription through the Antigravity
 * CLI. The endpoint is the bare executable name agy, the default model is auto, and setup is one
 * CLI verification step followed by the shared model-selection step.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class AntigravityDefinition
{
    /// <summary>
    /// Built once as a static property, so every caller reads the same instance; HomeFolder .gemini
    /// is also the folder under which AntigravityHostToolsSetup edits the CLI's settings file.
    /// </summary>
    public static LlmProviderDefinition Value { get; } = new()
    {
        Id = "gemini-subscription",
        DisplayName = "Gemini Subscription (Antigravity)",
        Description = "Use a Google subscription through the separately authenticated Antigravity CLI.",
        Transport = LlmTransport.GoogleAntigravityCli,
        DefaultEndpoint = "agy",
        DefaultModelId = "auto",
        DisplayOrder = 40,
        Group = SetupProviderGroup.Subscription,
        HomeFolder = ".gemini",
        EndpointKind = LlmProviderEndpointKind.Executable,
        AuthenticationCheck = LlmProviderAuthenticationCheck.ExternalTool,
        SetupSteps =
        [
            new()
            {
                // The per-OS instructions only help the user find an absolute path to enter as the
                // endpoint when agy cannot be found by its bare name.
                Id = "verify-cli",
                Title = "Install and sign in to Antigravity",
                Instructions = "Install the official Antigravity CLI, run agy in a terminal, and complete Google sign-in. The host uses the CLI's cached authentication and does not read or store its OAuth tokens.",
                CompletionRequirement = "agy must be installed, authenticated, and able to list the models available to the Google account.",
                Troubleshooting = "Run agy directly in a terminal and complete sign-in. If the application cannot find it, enter the absolute executable path.",
                WindowsInstructions = "In PowerShell, run (Get-Command agy).Source to find the executable path.",
                MacOsInstructions = "In Terminal, run command -v agy to find the executable path.",
                LinuxInstructions = "In a terminal, run command -v agy to find the executable path."
            },
            ProviderDefinitions.SelectModel
        ]
    };
}
