/*
 * Provider sign-in flows: device code or browser code.
 */
namespace Taldenix.Inference.Connect.LLM;

public enum LlmProviderSignInFlow
{
    DeviceCode,
    BrowserCode
}
