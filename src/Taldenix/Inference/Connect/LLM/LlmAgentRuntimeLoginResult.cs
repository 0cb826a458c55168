using System.Collections.Generic;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A user-selected interactive ACP login entry.
/// </summary>
public sealed record LlmAgentLoginSelectionItem(
  string Id,
  string Label,
  string? Description,
  string? Details,
  IReadOnlyDictionary<string, string?>? Configuration,
  LlmAgentLoginSelectionItemSource Source,
  bool IsProtocolOwned
);

/// <summary>
/// The daemon's Connect-owned terminal command.
/// </summary>
/// <param name="FileName">
/// Executable name or path.
/// </param>
/// <param name="Arguments">
/// Arguments passed verbatim without shell interpretation.
/// </param>
public sealed record LlmAgentRuntimeLoginTerminalCommand(
  string FileName,
  IReadOnlyList<string> Arguments
);

/// <summary>
/// Provider-owned host services used by an <see cref="ILlmAgentRuntimeFactory"/>
/// during an explicit login transaction.
/// </summary>
public interface ILlmAgentRuntimeLoginHost
{
  /// <summary>
  /// Creates a host-scoped ACP authentication service.
  /// </summary>
  ILlmAgentRuntimeAuthentication CreateAuthentication();

  /// <summary>
  /// Creates a terminal-window launcher owned by this login host.
  /// </summary>
  ILlmAgentRuntimeLoginTerminalFactory CreateTerminalFactory();
}

/// <summary>Where a login selection item came from: an ACP agent method, a terminal login or an external one.</summary>
public enum LlmAgentLoginSelectionItemSource
{
  Agent,
  Terminal,
  External,
}
