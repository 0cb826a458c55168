/*
 * Builds sorted catalog entries of plugin tool sources from a publication, turns one entry into a
 * view for a given project, and runs the actions those views offer. From calls Entry for each tool
 * source of each generation. View calls Instance both for a group's owner instances and for
 * ungrouped instances. Before invoking, each action method reads a fresh publication snapshot and
 * checks that it still lists the action, so an action from an outdated view returns a failure
 * result instead of running.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace Taldenix.Agent.Host.Core.Plugins;
public static class ToolSourceCatalog
{
  public static ImmutableArray<ToolSourceCatalogEntry> From(PluginPublication publication)
  {
    ArgumentNullException.ThrowIfNull(publication);
    // Entries are sorted by plugin display name ignoring case, then by plugin id ordinally, then
    // by source name ignoring case. For example, plugins named "git" and "Git" compare equal on
    // name and are ordered by id.
    return ImmutableCollectionsMarshal.AsImmutableArray(publication.Generations.Values.SelectMany(generation => generation.ToolSources.Values.Select(source => Entry(generation, source))).OrderBy(entry => entry.PluginName, StringComparer.OrdinalIgnoreCase).ThenBy(entry => entry.PluginId, StringComparer.Ordinal).ThenBy(entry => entry.SourceName, StringComparer.OrdinalIgnoreCase).ToArray());
  }
  static ToolSourceCatalogEntry Entry(PublishedPluginGeneration generation, PublishedPluginToolProducer source)
  {
    // Instances are ordered by SourceKey and each instance's tools by Id, both ordinally. Groups
    // are ordered by display name ignoring case, then by control key. This keeps the output order
    // independent of dictionary order.
    var result = new ToolSourceCatalogEntry(source.PluginId, generation.Settings.Definition.PluginDisplayName, source.Declaration.Id, source.Declaration.DisplayName, source.Declaration.Description, ImmutableCollectionsMarshal.AsImmutableArray(source.Instances.Values.OrderBy(instance => instance.SourceKey, StringComparer.Ordinal).Select(instance => new ToolSourceInstanceEntry(instance.SourceKey, instance.Scope, instance.State, instance.Direct, instance.Diagnostic, ImmutableCollectionsMarshal.AsImmutableArray(instance.Tools.Values.Select(tool => new ToolSourceToolEntry(tool.Definition.Id, tool.Definition.Description)).OrderBy(tool => tool.Id, StringComparer.Ordinal).ToArray()), instance.Actions, instance.DisplayName) { ControlKey = instance.ControlKey, Status = instance.Status }).ToArray())) { Groups = ImmutableCollectionsMarshal.AsImmutableArray(source.Groups.Values.OrderBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(group => group.ControlKey, StringComparer.Ordinal).ToArray()) };
    // ManagedIn is the first settings page of the same generation whose SurfaceId equals the
    // declared surface. It stays null when no surface is declared or no page matches.
    return result with { ManagedIn = source.Declaration.ManagedIn is { } surfaceId ? generation.SettingsPages.FirstOrDefault(page => page.SurfaceId == surfaceId) : null };
  }
  public static ToolSourceView View(ToolSourceCatalogEntry source, ImmutableArray<string> logKeys, ImmutableHashSet<ToolSourceSwitch> disabled, Guid project)
  {
    // A source managed on a settings page only links to that page, with empty groups, instances
    // and logs.
    if (source.ManagedIn is { } surface) return new ToolSourceView(source.PluginId, source.SourceId, source.PluginName, source.SourceName, new ToolSourceManagedPage(surface.DisplayName, surface.TabValue), [], [], []);
    // A group's switch is null when project is the empty Guid; otherwise it is on unless its
    // switch key is in disabled. Owner instances are built with withSwitch false, so their own
    // enabled value is null.
    IReadOnlyList<ToolSourceGroupView> groups = [.. source.GroupsIn(project).Select(group => { var switchKey = ToolSourceSwitch.ForControlKey(source.PluginId, source.SourceId, group.ControlKey, project); var owners = source.OwnersOf(group.ControlKey).ToArray(); return new ToolSourceGroupView(group.ControlKey, group.DisplayName, group.Status.Label, owners.Length, project == default ? null : !disabled.Contains(switchKey), [.. group.Actions.Select(action => new ToolSourceActionView(action.Label, action.CommandId))], [.. owners.Select(instance => Instance(source, instance, false, disabled, project))], group.Status.Tone, group.Summary, group.Details); })];
    IReadOnlyList<ToolSourceInstanceView> instances = [.. source.Ungrouped.Select(instance => Instance(source, instance, true, disabled, project))];
    // Keeps only the log keys that match no instance's SourceKey. For example, keys [a, b] with
    // one instance "a" leave [b].
    IReadOnlyList<string> logs = [.. logKeys.Where(key => !source.Instances.Any(instance => instance.SourceKey == key))];
    return new ToolSourceView(source.PluginId, source.SourceId, source.PluginName, source.SourceName, null, groups, instances, logs);
  }
  static ToolSourceInstanceView Instance(ToolSourceCatalogEntry source, ToolSourceInstanceEntry instance, bool withSwitch, ImmutableHashSet<ToolSourceSwitch> disabled, Guid project)
  {
    var switchKey = ToolSourceSwitch.For(source.PluginId, source.SourceId, instance.SourceKey, instance.ControlKey, project);
    // The display name falls back to SourceKey and the status label to the State name. Enabled is
    // null unless withSwitch is true and project is non-empty; it is then true when the switch key
    // is absent from disabled.
    return new ToolSourceInstanceView(instance.SourceKey, instance.DisplayName ?? instance.SourceKey, instance.Scope.Kind.ToString(), instance.Status?.Label ?? instance.State.ToString(), instance.Direct, withSwitch && project != Guid.Empty ? !disabled.Contains(switchKey) : null, [.. instance.Tools.Select(tool => new ToolSourceToolView(tool.Id, tool.Description))], [.. instance.Actions.Select(action => new ToolSourceActionView(action.Label, action.CommandId))], instance.Diagnostic, instance.State, instance.Status?.Tone, instance.ControlKey);
  }
  public static async Task<CommandResult> InvokeActionAsync(PluginPublicationState publication, ToolSourceActionRef requested, Guid? projectId, CancellationToken cancellationToken = default)
  {
    if (!(await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).Generations.TryGetValue(requested.PluginId, out var generation) || !generation.ToolSources.TryGetValue(requested.SourceId, out var source)) return new(false, "This source action is no longer available.");
    // A request that has a control key is matched only against groups, and here only by CommandId.
    // If the group or command is gone, it does not fall back to an instance, because the instance
    // branch requires ControlKey to be null.
    if (requested.ControlKey is { } controlKey && source.Groups.TryGetValue(controlKey, out var group) && group.Actions.FirstOrDefault(action => action.CommandId == requested.CommandId) is { } groupAction) return await InvokeGroupActionAsync(publication, requested.PluginId, requested.SourceId, controlKey, groupAction, projectId, cancellationToken).ConfigureAwait(false);
    if (requested.ControlKey is null && requested.SourceKey is { } sourceKey && source.Instances.TryGetValue(sourceKey, out var instance) && instance.Actions.FirstOrDefault(action => action.CommandId == requested.CommandId) is { } action)
      return await InvokeActionAsync(publication, requested.PluginId, requested.SourceId, sourceKey, action, projectId, cancellationToken).ConfigureAwait(false);
    return new(false, "This source action is no longer available.");
  }
  public static async Task<CommandResult> InvokeActionAsync(PluginPublicationState publication, string pluginId, string sourceId, string sourceKey, ToolSourceAction requested, Guid? projectId, CancellationToken cancellationToken = default)
  {
    // An action matches only when its command id, label and raw JSON argument text are all equal.
    // Arguments that differ only in whitespace or property order therefore do not match.
    if (!(await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).Generations.TryGetValue(pluginId, out var generation) || !generation.ToolSources.TryGetValue(sourceId, out var source) || !source.Instances.TryGetValue(sourceKey, out var instance) || !instance.Actions.Any(action => action.CommandId == requested.CommandId && action.Label == requested.Label && action.Arguments.GetRawText() == requested.Arguments.GetRawText())) return new(false, "This source action is no longer available.");
    // The scope owner id is passed only for platform-scoped instances; every other scope passes
    // null.
    return await PluginCommands.InvokePublishedAsync(publication, new CommandInvocation(new ContributionKey(pluginId, requested.CommandId), projectId, instance.Scope.Kind == ToolSourceScopeKind.Platform ? instance.Scope.OwnerId : null, requested.Arguments), cancellationToken).ConfigureAwait(false);
  }
  public static async Task<CommandResult> InvokeGroupActionAsync(PluginPublicationState publication, string pluginId, string sourceId, string controlKey, ToolSourceAction requested, Guid? projectId, CancellationToken cancellationToken = default)
  {
    if (!(await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).Generations.TryGetValue(pluginId, out var generation) || !generation.ToolSources.TryGetValue(sourceId, out var source) || !source.Groups.TryGetValue(controlKey, out var group) || !group.Actions.Any(action => action.CommandId == requested.CommandId && action.Label == requested.Label && action.Arguments.GetRawText() == requested.Arguments.GetRawText())) return new(false, "This source action is no longer available.");
    // Group actions always pass a null scope owner id.
    return await PluginCommands.InvokePublishedAsync(publication, new CommandInvocation(new ContributionKey(pluginId, requested.CommandId), projectId, null, requested.Arguments), cancellationToken).ConfigureAwait(false);
  }
}
