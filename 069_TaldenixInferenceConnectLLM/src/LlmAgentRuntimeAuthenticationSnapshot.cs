using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// The timeout is in seconds; the default 1800 is 30 minutes.
/// </summary>
public sealed record LlmAgentRuntimeLoginOptions(
  bool AllowTerminalWindowLogin = false,
  int TerminalWindowLoginTimeoutSeconds = 1800
)
{
  /// <summary>
  /// Both fields go into the fingerprint, so changing either yields a different value.
  /// </summary>
  public string Fingerprint => $"terminal={this.AllowTerminalWindowLogin};timeout={this.TerminalWindowLoginTimeoutSeconds}";
}

public sealed record LlmAgentStagedLoginState(
  IReadOnlyList<string> RelativePaths
);

public sealed record LlmAgentRuntimeLoginResult(
  bool Authenticated,
  LlmAgentStagedLoginState? StagedState = null,
  LlmAgentRuntimeLoginOptions? Options = null,
  string? Prompt = null,
  IReadOnlyDictionary<string, string?>? Configuration = null,
  IReadOnlyList<LlmAgentLoginSelectionItem>? SelectionItems = null,
  LlmAgentRuntimeLoginTerminalRequest? TerminalRequest = null,
  LlmAgentRuntimeLoginOptions? PendingOptions = null
);
