namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Reasoning text paired with the engine's best-effort summary flag.
/// </summary>
internal sealed record LlmReasoningText(string Text, bool IsSummary);
