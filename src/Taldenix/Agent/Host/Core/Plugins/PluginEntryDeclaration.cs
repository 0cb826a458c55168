namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Where a plugin's contribution types live.</summary>
public sealed record PluginEntryDeclaration(string Assembly, string Type);
