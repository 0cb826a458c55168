/*
 * Kinds of provider endpoint: URL, fixed, executable or engine.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmProviderEndpointKind
{
    Url,
    Fixed,
    Executable,
    Engine
}
