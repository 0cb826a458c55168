/*
 * Declares the catalog entry for reaching Grok through a subscription rather than an API key, as
 * one LlmProviderDefinition built once by the static property initializer and then shared by every
 * reader of Value. The entry sets the xAI Responses transport, a default URL endpoint and model,
 * and a required device-code sign-in. The setup steps put Grok authorization before the shared
 * model-selection step.
 */
using System.Net.Http;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>Catalog declaration for direct Grok subscription access.</summary>
internal static class GrokDefinition
{
    /// <summary>The Grok subscription provider declaration.</summary>
    public static LlmProviderDefinition Value { get; } =
        new LlmProviderDefinition
        {
            Id = "grok-subscription",
            DisplayName = "Grok Subscription",
            Description = "Use an eligible Grok subscription directly, with host-owned OAuth and managed agent execution.",
            Transport = LlmTransport.XaiResponses,
            DefaultEndpoint = "https://cli-chat-proxy.grok.com/v1",
            DefaultModelId = "grok-4.7",
            DisplayOrder = 35,
            Icon = SetupIcons.FromResource(typeof(GrokDefinition).Assembly, "Icons/grok.svg"),
            Group = SetupProviderGroup.Subscription,
            EndpointKind = LlmProviderEndpointKind.Url,
            SignIn = new LlmProviderSignIn(
                "authorize",
                "Sign in with Grok",
                LlmProviderSignInFlow.DeviceCode)
            {
                IsRequired = true,
            },
            SetupSteps = new[]
            {
                new SetupStep
                {
                    // This step id is separate from the sign-in id "authorize"; ActionIds links
                    // the step to that sign-in action by its id, so renaming either id means
                    // updating the other.
                    Id = "authorize-grok",
                    Title = "Sign in with Grok",
                    Instructions = "Run the sign-in action, open the displayed x.ai link and approve the device code. Requests go to the Grok subscription service. Authorization updates this draft; Save commits it through the host. No API key is used.",
                    CompletionRequirement = "The draft contains a Grok OAuth access token before saving an authenticated connection.",
                    Troubleshooting = "Start sign-in again after a denied or expired code. Confirm that the account has an active Grok subscription.",
                    ActionIds = new[] { "authorize", "check" },
                },
                ProviderDefinitions.SelectModel,
            },
        };
}
