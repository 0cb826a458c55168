namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// A plugin's settings definition paired with its resolved values.
/// </summary>
public sealed record PreparedSettings(
    Taldenix.Agent.Sdk.PluginSettingsDefinition Definition,
    IHostSettings Values);
