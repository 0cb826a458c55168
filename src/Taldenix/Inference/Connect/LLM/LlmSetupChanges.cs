using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// The plugin-edit case. Configuration and secret are optional on the incoming payload —
    /// either may be absent even when the other is present.
    /// </summary>
    public sealed record LlmSetupChanges(
        SetupConfigurationIdentity Identity,
        LlmSetupConfiguration? Configuration,
        SetupSecretEdit? Credential,
        bool RequiresReauthentication,
        bool RequiresRetest
    );
}
