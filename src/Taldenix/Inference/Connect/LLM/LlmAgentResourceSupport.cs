/*
 * Record pairing output, stop and terminal support levels with an optional diagnostic.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAgentResourceSupport(LlmOperationSupport Output, LlmOperationSupport Stop, LlmOperationSupport Terminal, string? Diagnostic = null);
