/*
 * Holds optional requirements for agent-run ACP authentication: required environment entries,
 * method arguments and environment values.
 */
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpAgentAuthentication(
  IReadOnlyList<string>? RequiredEnvironment = null,
  IReadOnlyList<LlmAcpAuthMethodArgument>? MethodArguments = null,
  IReadOnlyDictionary<string, string?>? Environment = null
);
