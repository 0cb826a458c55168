/*
 * Describes one ACP authentication method: its id, kind and source. It can also carry an optional
 * contract and agent, terminal or external details.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpAuthenticationMethod(
  string Id,
  string? Description,
  LlmAcpAuthenticationMethodKind Kind,
  LlmAcpAuthenticationMethodSource Source,
  LlmAuthenticationProviderContract? Contract = null,
  LlmAcpAgentAuthentication? Agent = null,
  LlmAcpTerminalAuthentication? Terminal = null,
  LlmAcpExternalAuthentication? External = null
);
