/*
 * Holds the built-in provider definitions used by setup. Each definition pairs a provider ID with
 * its transport and default endpoint, sometimes a default model ID, and an ordered list of setup
 * steps whose text guides the user through connecting. The three API-based providers reuse the
 * shared SelectModel step as their final step. DisplayOrder is 15 for Anthropic, 50 for Apple, 54
 * for Gemini and 90 for the OpenAI-compatible entry.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class ProviderDefinitions
{
    /// <summary>
    /// This field must stay above the properties that use it. Static initializers run in textual
    /// order, so if it were declared after them, OpenAiCompatible, AnthropicApiKey and GeminiApi
    /// would capture null in their step lists.
    /// </summary>
    internal static readonly SetupStep SelectModel = new()
    {
        Id = "select-model",
        Title = "Choose a model",
        Instructions = "Load the models available to this connection and choose the model the application should use.",
        CompletionRequirement = "A model ID must be selected before setup can continue.",
        Troubleshooting = "Reload the provider model list. If the provider does not support discovery, enter a model ID manually."
    };

    /// <summary>
    /// This provider needs no API key. Its DefaultModelId comes from
    /// AppleFoundationModelsConnection, and its select-model step requires exactly that value.
    /// </summary>
    public static LlmProviderDefinition AppleFoundationModels { get; } = new()
    {
        Id = LlmProviderIds.AppleFoundationModels,
        DisplayName = "Apple Foundation Models (On Device)",
        Description = "Use Apple Intelligence's on-device language model on Apple Silicon.",
        Transport = LlmTransport.AppleFoundationModels,
        DefaultEndpoint = BuiltInLlmSecretIds.AppleFoundationModelsHelperEndpoint,
        DefaultModelId = AppleFoundationModelsConnection.DefaultModelId,
        DisplayOrder = 50,
        SetupSteps =
        [
            new SetupStep
            {
                // The first step covers device, OS and helper readiness. The second keeps
                // SelectModel's Id, select-model, but narrows its text to the single local model
                // instead of reusing the shared step.
                Id = "verify-apple",
                Title = "Prepare the on-device model",
                Instructions = "Use an Apple Silicon Mac running macOS 26 or later. Enable Apple Intelligence in System Settings and wait for its model download. Install the Taldenix Apple helper and enter its executable name or absolute path. No API key or account sign-in is required.",
                CompletionRequirement = "The helper and on-device model must report that they are available.",
                Troubleshooting = "Check the helper path, Apple Intelligence eligibility, its enabled setting and model download status."
            },
            new SetupStep
            {
                Id = "select-model",
                Title = "Choose the on-device model",
                Instructions = "Load the locally available Apple system model.",
                CompletionRequirement = $"Select {AppleFoundationModelsConnection.DefaultModelId}.",
                Troubleshooting = "Recheck the helper and Apple Intelligence readiness."
            }
        ]
    };

    /// <summary>
    /// This is the only definition here that sets IsGuidedSetupOption to false. It sets no
    /// DefaultModelId, leaving the choice to the SelectModel step.
    /// </summary>
    public static LlmProviderDefinition OpenAiCompatible { get; } = new()
    {
        Id = LlmProviderIds.OpenAiCompatible,
        DisplayName = "OpenAI-Compatible API",
        Description = "Connect to a service that implements the OpenAI Chat Completions protocol.",
        Transport = LlmTransport.OpenAiCompatibleChat,
        DefaultEndpoint = BuiltInLlmSecretIds.OpenAiCompatibleEndpoint,
        IsGuidedSetupOption = false,
        DisplayOrder = 90,
        SetupSteps =
        [
            new SetupStep
            {
                // The Id enter-api-key also appears in AnthropicApiKey, so the same step Id can
                // occur in more than one provider's steps.
                Id = "enter-api-key",
                Title = "Enter the API credential",
                Instructions = "Enter the credential required by the compatible endpoint. Leave it blank only when the endpoint explicitly permits unauthenticated access.",
                CompletionRequirement = "The configured endpoint must accept the credential or explicitly allow unauthenticated requests.",
                Troubleshooting = "Confirm the endpoint implements OpenAI-compatible Chat Completions and that its model-list route is enabled."
            },
            SelectModel
        ]
    };

    /// <summary>
    /// Like the OpenAI-compatible entry, this sets no DefaultModelId and relies on SelectModel to
    /// pick the model.
    /// </summary>
    public static LlmProviderDefinition AnthropicApiKey { get; } = new()
    {
        Id = LlmProviderIds.AnthropicApiKey,
        DisplayName = "Anthropic API Key",
        Description = "Connect directly to the Anthropic Messages API with usage billed to an Anthropic API account.",
        Transport = LlmTransport.AnthropicMessages,
        DefaultEndpoint = BuiltInLlmSecretIds.AnthropicEndpoint,
        DisplayOrder = 15,
        SetupSteps =
        [
            new SetupStep
            {
                // The step text keeps API-key billing separate from a Claude subscription, since
                // one does not supply the other.
                Id = "enter-api-key",
                Title = "Enter an Anthropic API key",
                Instructions = "Create or copy an Anthropic API key, then paste it here. API usage is separate from a Claude subscription.",
                CompletionRequirement = "The API key must authenticate successfully and allow the model list to be loaded.",
                Troubleshooting = "Confirm the key belongs to an active Anthropic API account with billing enabled. A Claude subscription is not an API key."
            },
            SelectModel
        ]
    };

    /// <summary>
    /// DefaultModelId is taken from GeminiApiAuthenticator.PreferredDefaultModelId rather than
    /// written as a literal here.
    /// </summary>
    public static LlmProviderDefinition GeminiApi { get; } = new()
    {
        Id = LlmProviderIds.GeminiApi,
        DisplayName = "Google AI Studio (Gemini API)",
        Description = "Use Gemini models directly with a Google AI Studio API key.",
        Transport = LlmTransport.GoogleGeminiApi,
        DefaultEndpoint = BuiltInLlmSecretIds.GoogleEndpoint,
        DefaultModelId = GeminiApiAuthenticator.PreferredDefaultModelId,
        DisplayOrder = 54,
        SetupSteps =
        [
            new SetupStep
            {
                // This step uses its own Id, enter-gemini-key, rather than enter-api-key, and its
                // completion text treats a successful model-list load as the check that the key
                // works.
                Id = "enter-gemini-key",
                Title = "Enter a Gemini API key",
                Instructions = "Create an API key in Google AI Studio at https://aistudio.google.com/app/apikey and enter it here. The key is stored only by the host's protected credential store.",
                CompletionRequirement = "An API key is required. Loading the model list confirms that Google accepts the key.",
                Troubleshooting = "Check that the key is active, that the Generative Language API is enabled for its project, and that the project's billing tier allows the selected model."
            },
            SelectModel
        ]
    };
}
