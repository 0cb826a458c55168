/*
 * Immutable record binding a dependency id and version to a generation Guid.
 */
namespace Taldenix.Agent.Plugin;

public sealed record PluginDependencyBinding(
    string Id,
    string Version,
    Guid GenerationId);
