namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Decides, from one generation's manifest, whether it may use host administration (plugins,
/// themes, accounts, host upgrades). Core-role providers may; any other plugin must declare the
/// <see cref="Capability"/> capability.
/// </summary>
public sealed class PluginAdministrationGate
{
    /// <summary>The manifest capability that asks for host administration.</summary>
    public const string Capability = "administration";

    private readonly string pluginId;

    public PluginAdministrationGate(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        pluginId = manifest.Id;
        Allowed = !manifest.Roles.IsDefaultOrEmpty
            || manifest.Capabilities.Contains(Capability, StringComparer.Ordinal);
    }

    public bool Allowed { get; }

    /// <summary>Throws unless this generation may administer the host.</summary>
    public void Require()
    {
        if (!Allowed)
            throw new UnauthorizedAccessException($"Plugin {pluginId} does not declare the '{Capability}' capability.");
    }
}
