/*
 * Immutable record holding a plugin's id, name, version and description as strings.
 */
namespace Taldenix.Agent.Plugin;

public sealed record PluginDescriptor(
    string Id,
    string Name,
    string Version,
    string Description);
