namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Reads which request settings a 400 refusal names as unsupported, from the error's param, or
/// from its code or message when the param is missing.
/// </summary>
internal static class LlmUnsupportedSetting
{
    internal static LlmRefusedSettings Read(string? code, string? param, string? message)
    {
        // Only a refusal of an unsupported value or parameter counts; other 400s name nothing.
        if (!(Contains(code, "unsupported") || Contains(message, "not supported") || Contains(message, "unsupported")))
            return LlmRefusedSettings.None;
        var refused = LlmRefusedSettings.None;
        if (Contains(param, "temperature") || param is null && Contains(message, "temperature"))
            refused |= LlmRefusedSettings.Temperature;
        if (Contains(param, "reasoning") || param is null && Contains(message, "reasoning"))
            refused |= LlmRefusedSettings.Reasoning;
        return refused;
    }

    private static bool Contains(string? text, string value) =>
        text?.Contains(value, StringComparison.OrdinalIgnoreCase) == true;
}
