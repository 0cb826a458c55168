/*
 * Marks terminal-based ACP authentication; the record carries no data.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpTerminalAuthentication;
