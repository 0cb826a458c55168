/*
 * Selects whether ACP authentication runs through the agent or a terminal.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAcpAuthenticationFlow
{
    Agent,
    Terminal
}
