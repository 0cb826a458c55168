/*
 * Contract for displaying a device code during authentication.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAuthPrompt
{
    Task ShowDeviceCodeAsync(
        LlmDeviceCode code,
        CancellationToken cancellationToken = default);
}
