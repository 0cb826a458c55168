/*
 * Pairs a Copilot runtime account owner with the source of that account.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCopilotRuntimeAccount(
  LlmAccountOwnerBinding Owner,
  LlmCopilotRuntimeAccountSource Source
);
