namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Enable refused because the plugin's role is already held; the user-fixable case.</summary>
public sealed class PluginRoleHeldException(
    string pluginName, string holderName, string role)
    : InvalidOperationException(
        $"{pluginName} cannot be turned on: {holderName} already holds the {role} role. Turn {holderName} off first.");
