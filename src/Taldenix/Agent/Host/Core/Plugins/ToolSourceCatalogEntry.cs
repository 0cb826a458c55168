using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A tool source published by a plugin, with its instances. <see cref="GroupsIn"/> keeps the
/// groups scoped to a project or left unscoped. <see cref="OwnersOf"/> is keyed by
/// control key, not by group.
/// </summary>
public sealed record ToolSourceCatalogEntry(
    string PluginId,
    string PluginName,
    string SourceId,
    string SourceName,
    string? Description,
    ImmutableArray<ToolSourceInstanceEntry> Instances)
{
    /// <summary>The outer frame the plugin draws a source's instances in, when it declares one.</summary>
    public ImmutableArray<ToolSourceGroupSnapshot> Groups { get; init; } = [];

    /// <summary>
    /// The plugin settings page the source's header control opens at, when the plugin published one.
    /// </summary>
    public PluginSettingsPageSurface? ManagedIn { get; init; }

    /// <summary>
    /// A group with no project id shows up for every project. A scoped group shows up only for its
    /// own project.
    /// </summary>
    public IEnumerable<ToolSourceGroupSnapshot> GroupsIn(Guid projectId)
        => Groups.Where(group => group.ProjectId is null || group.ProjectId == projectId);

    /// <summary>
    /// Matches ordinally, so instances with a null control key never match a non-null key.
    /// </summary>
    public IEnumerable<ToolSourceInstanceEntry> OwnersOf(string controlKey)
        => Instances.Where(instance => instance.ControlKey == controlKey);

    /// <summary>Instances under no declared group frame.</summary>
    public IEnumerable<ToolSourceInstanceEntry> Ungrouped
        => Instances.Where(instance => instance.ControlKey is not { } key
            || !Groups.Any(group => group.ControlKey == key));
}
