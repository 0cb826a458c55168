/*
 * How provider authentication is checked: by listing models or through an external tool.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmProviderAuthenticationCheck
{
    ModelList,
    ExternalTool
}
