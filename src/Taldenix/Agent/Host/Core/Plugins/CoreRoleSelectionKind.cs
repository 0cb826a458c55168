using Taldenix.Agent.Plugin;


namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Which source a core role selection uses.
/// </summary>
public enum CoreRoleSelectionKind
{
    /// <summary>
    /// Start the bundled core.
    /// </summary>
    Bundled,

    /// <summary>
    /// Start the exact selected core source.
    /// </summary>
    Explicit,
}
