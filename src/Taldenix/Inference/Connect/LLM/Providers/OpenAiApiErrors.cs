using Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The shape rules for reading this provider's failure responses.
/// </summary>
namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// A failure counts as context overflow on the Responses code, on the exceed_context_size_error
/// type, or on the message text alone.
/// </summary>
internal static class OpenAiApiErrors
{
    /// <summary>The shape rules for this provider's error envelopes.</summary>
    public static ProviderErrorReading Reading { get; } = new(error =>
        LlmContextOverflow.Responses(error.Code)
        || error.Type == "exceed_context_size_error"
        || LlmContextOverflow.Chat(null, error.Message))
    {
        RefusedSettings = error => LlmUnsupportedSetting.Read(error.Code, error.Param, error.Message),
    };
}
