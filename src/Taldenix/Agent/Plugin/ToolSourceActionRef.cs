/*
 * Record locating a command id under a plugin, source, source key and control key.
 */
namespace Taldenix.Agent.Plugin;

public sealed record ToolSourceActionRef(
    string PluginId,
    string SourceId,
    string SourceKey,
    string ControlKey,
    string CommandId);
