/*
 * Pairs an external ACP authentication strategy with optional environment entries.
 */
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpExternalAuthentication(
  LlmAcpExternalAuthenticationStrategy Strategy,
  IReadOnlyList<string>? Environment = null
);
