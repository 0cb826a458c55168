namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A bundled role and the bundled provider it starts with.</summary>
public sealed record ShippedProfileRole(string Role, string PluginId);

/// <summary>One bundled plugin or extension named by a shipped profile.</summary>
/// <param name="PluginId">The stable identity of a top-level plugin, or the family ID of an extension family reconciled to one effective extension.</param>
/// <param name="Kind">The declaration observed in the plugin or extension family manifest.</param>
/// <param name="Enabled">Whether the shipped profile enables the entry by default.</param>
public sealed record ShippedProfileEntry(
    string PluginId,
    FeatureKind Kind,
    bool Enabled);
