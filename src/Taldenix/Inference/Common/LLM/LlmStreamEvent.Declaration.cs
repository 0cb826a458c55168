namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// The base event record for user-facing LLM streaming completions.
/// </summary>
public abstract partial record LlmStreamEvent
{
}
