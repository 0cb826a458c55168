using System.Collections.Generic;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Connect-owned host capabilities needed by an agent runtime login.
/// </summary>
/// <param name="Authentication">
/// ACP authentication and credential services.
/// </param>
/// <param name="TerminalFactory">
/// Factory for the Connect-owned daemon-side terminal used to display login instructions.
/// </param>
public sealed record LlmAgentRuntimeLoginServices(
  ILlmAgentRuntimeAuthentication Authentication,
  ILlmAgentRuntimeLoginTerminalFactory TerminalFactory
);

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
/// Connect-owned request for a daemon-side login terminal.
/// </summary>
/// <param name="Terminal">
/// Command line to display.
/// </param>
/// <param name="Title">
/// Safe display title, including diagnostic context for a stateful terminal.
/// </param>
public sealed record LlmAgentRuntimeLoginTerminalRequest(
  LlmAgentRuntimeLoginTerminalCommand Terminal,
  string Title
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
