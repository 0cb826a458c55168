/*
 * Sandbox levels for an agent, from read-only to full access.
 */
using Taldenix.Inference.Common.LLM;
using System.Collections.Immutable;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentSandboxMode
{
    ReadOnly,
    WorkspaceWrite,
    DangerFullAccess
}
