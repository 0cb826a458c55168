/*
 * Defines immutable records describing plugins and settings pages for the admin side.
 */
namespace Taldenix.Agent.Plugin;

/// <summary>Browser redaction projection for plugin rows.</summary>
public sealed record AdminPlugin(string PluginId, string Name, string Version, bool Enabled, bool Core);

/// <summary>
/// A page can nest under another through ParentId and can also list plugins or connections.
/// </summary>
public sealed record AdminSettingsPage(string PageId, string Name, string Category, string? ParentId, bool ListsPlugins, bool ListsConnections, IReadOnlyList<AdminSettingsGroup> Groups);
