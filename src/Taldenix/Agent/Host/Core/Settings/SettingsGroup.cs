namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// Settings section names. <see cref="SettingsGroup.Taldenix"/> is the built-in
/// Taldenix options section; <see cref="SettingsGroup.Plugins"/> is reserved for
/// plugin-specific settings definitions.
/// </summary>
public enum SettingsGroup
{
    /// <summary>
    /// The built-in options section, kept apart from plugin definitions.
    /// </summary>
    Taldenix,
    /// <summary>
    /// Reserved for plugin-specific settings definitions.
    /// </summary>
    Plugins
}
