using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The <c>core.tools</c> role: its id, the bundled plugin that fills it, and its contract.
/// </summary>
public static class ToolsRole
{
    /// <summary>The bundled plugin that fills the slot by default.</summary>
    public const string BundledPluginId = "com.dortevel.agent.tools";

    /// <summary>The role id; the capability that grants it.</summary>
    public const string Id = "core.tools";

    /// <summary>The bundled tools plugin's package directory name: <c>tools-&lt;version&gt;</c>.</summary>
    public static string PackageDirectory(string version) => $"tools-{version}";

    /// <summary>The contract surface, version 1.0.</summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ICoreTools));
}
