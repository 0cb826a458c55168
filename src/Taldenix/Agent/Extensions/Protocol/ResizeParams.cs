using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Resize the terminal handle's pseudoconsole.</summary>
/// <param name="HandleId">The terminal handle identifier.</param>
/// <param name="Size">The new terminal dimensions.</param>
public sealed record ResizeParams(Guid HandleId, TerminalSize Size);
