namespace Taldenix.Agent.Sdk;

/// <summary>
/// One plugin's complete settings declaration.
/// </summary>
/// <param name="PluginId">Stable plugin id (e.g. "search").</param>
/// <param name="PluginDisplayName">Operator-facing name, e.g. "Search".</param>
/// <param name="Settings">The declared settings.</param>
public sealed record PluginSettingsDefinition(
    string PluginId,
    string PluginDisplayName,
    IReadOnlyList<SettingDefinition> Settings);
