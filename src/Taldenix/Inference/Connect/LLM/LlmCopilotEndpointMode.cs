/*
 * Whether Copilot runs its own executable or uses an existing loopback server.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmCopilotEndpointMode
{
    OwnedExecutable,
    ExistingLoopbackServer
}
