namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A retired plugin generation that was not released within the collection window.</summary>
public sealed record RetainedGeneration(string PluginId, string Version, Guid GenerationId, DateTimeOffset RetiredAt);
