using System.Collections.Immutable;

using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;


namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Attention the UI as a whole owes a routed IAttention.
/// </summary>
public enum Attention
{
    /// <summary>Nothing is owed; the least of the levels, so the most severe is the largest.</summary>
    None,

    /// <summary>Dim: awaiting an input this UI as a whole cannot yet see.</summary>
    Dim,

    /// <summary>
    /// A routed attention is producing output.
    /// </summary>
    Output,

    /// <summary>
    /// The steady signal when every agent needing an input has its UI visible.
    /// </summary>
    RequestSeen,

    /// <summary>
    /// The animated signal that an input is being asked somewhere not visible.
    /// </summary>
    RequestUnseen,
}
