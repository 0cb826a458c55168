/*
 * Configures how an ACP agent process is launched: command, arguments, environment, directory,
 * timeouts, tool relay, account owner and authentication.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpConfiguration(
  string Command,
  IReadOnlyList<string>? Arguments = null,
  IReadOnlyDictionary<string, string?>? Environment = null,
  string? WorkingDirectory = null,
  TimeSpan? StartupTimeout = null,
  TimeSpan? AuthenticationTimeout = null,
  LlmAcpToolRelayConfiguration? ToolRelay = null,
  LlmAccountOwnerBinding? AccountOwner = null,
  LlmAcpAuthenticationConfiguration? Authentication = null
)
{
  /// <summary>
  /// A null, empty or whitespace command turns the configuration off.
  /// </summary>
  public bool IsEnabled => !string.IsNullOrWhiteSpace(this.Command);
}
