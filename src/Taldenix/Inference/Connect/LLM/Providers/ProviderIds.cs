namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>Ids of the provider definitions that live in Connect itself.</summary>
internal static class LlmProviderIds
{
    internal const string AppleFoundationModels = "apple-foundation-models";
    internal const string OpenAiCompatible = "openai-compatible";
    internal const string AnthropicApiKey = "anthropic-api-key";
    internal const string GeminiApi = "gemini-api-key";
}

/// <summary>Default endpoints of those providers; a connection's BaseUrl overrides each.</summary>
internal static class BuiltInLlmSecretIds
{
    internal const string AppleFoundationModelsHelperEndpoint = "taldenix-apple-helper";
    internal const string OpenAiCompatibleEndpoint = "http://localhost:8080/v1";
    internal const string AnthropicEndpoint = "https://api.anthropic.com/v1";
    internal const string GoogleEndpoint = "https://generativelanguage.googleapis.com/v1beta";
}

internal static class AppleFoundationModelsConnection
{
    /// <summary>The one on-device system model the helper serves.</summary>
    internal const string DefaultModelId = "apple-system-model";
}

internal static class GeminiApiAuthenticator
{
    internal const string PreferredDefaultModelId = "gemini-2.5-flash";
}
