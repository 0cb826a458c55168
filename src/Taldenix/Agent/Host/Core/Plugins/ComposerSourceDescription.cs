namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>What the composer knows about one namespace.</summary>
public sealed record ComposerSourceDescription(string NamespaceId, string PluginId, string DisplayName);

/// <summary>A namespace manifest that could not be read.</summary>
public sealed class ComposerSourceException(string message, Exception? inner = null) : Exception(message, inner);
