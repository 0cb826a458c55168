/*
 * Kinds of observed agent content, and whether an observation appends to or replaces earlier
 * content.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentContentObservationKind
{
    UserMessage,
    AssistantMessage,
    Reasoning
}

public enum LlmAgentContentObservationMode
{
    Append,
    Replace
}
