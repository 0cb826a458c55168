/*
 * Defines the mode and kind values that classify an agent content observation.
 */
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentContentObservationMode
{
    Replacement = 0,
    InitialContent = 1,
    FreshReasoning = 2
}

public enum LlmAgentContentObservationKind
{
    Content = 0,
    Reasoning = 1
}
