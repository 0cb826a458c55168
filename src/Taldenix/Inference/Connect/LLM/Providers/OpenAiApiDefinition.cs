using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The "OpenAI API Key" connect provider: connect code for speaking the OpenAI Responses API
/// protocol to an endpoint, authenticated with an OpenAI API key. The endpoint defaults to
/// api.openai.com but can be pointed at any service that speaks the same protocol.
/// </summary>
namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// DefaultEndpoint is only where setup starts. The entry serves any endpoint that speaks the
/// Responses protocol.
/// </summary>
internal static class OpenAiApiDefinition
{
    /// <summary>
    /// The provider's catalog entry: the key-based cloud route that talks to the OpenAI Responses
    /// API at its own endpoint.
    /// </summary>
    public static LlmProviderDefinition Value { get; } = new()
    {
        Id = "openai-api-key",
        DisplayName = "OpenAI API Key",
        Description = "Connect to the OpenAI API, or to another service that serves the same API at its own endpoint.",
        Transport = LlmTransport.OpenAiResponses,
        DefaultEndpoint = "https://api.openai.com/v1",
        DisplayOrder = 10,
        Icon = SetupIcons.FromResource(typeof(SetupIcons).Assembly, "Icons/openai.svg"),
        Group = SetupProviderGroup.ApiKey,
        AcceptsApiKey = true,
        OffersContextLengths = true,
        ServiceTiers = new LlmProviderServiceTiers(
            "api.openai.com",
            "Show the service-tier choice in the chat panel and send the chosen tier. OpenAI's own service offers tiers."),
        SetupSteps =
        [
            new SetupStep
            {
                // A blank key is allowed for servers that take none. The step counts as done once
                // the model list loads, not once a key is present. Model selection follows as the
                // shared step.
                Id = "enter-api-key",
                Title = "Enter an API key",
                Instructions =
                    "Paste an API key for the endpoint. An OpenAI API key comes from your OpenAI platform " +
                    "account and is billed separately from a ChatGPT subscription. Leave it blank for a " +
                    "service that takes no key, such as a local model server.",
                CompletionRequirement = "The model list loads from the endpoint.",
                Troubleshooting = "Check the endpoint and the key. A ChatGPT subscription alone is not an OpenAI API key."
            },
            ProviderDefinitions.SelectModel,
        ],
    };
}
