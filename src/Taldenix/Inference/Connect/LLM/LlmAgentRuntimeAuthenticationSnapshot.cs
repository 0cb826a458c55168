/*
 * Records describing the outcome of an agent runtime login attempt and any staged state or
 * follow-up data it carries.
 */
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAgentStagedLoginState(
  IReadOnlyList<string> RelativePaths
);

/// <summary>
/// Only Authenticated is required; every other member defaults to null, so a result carries just
/// the follow-up data that applies.
/// </summary>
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
