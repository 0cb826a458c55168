using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// One entry in the settings navigation tree.
/// </summary>
/// <param name="Id">Navigation identifier; plugin pages use <c>plugin:&lt;pluginId&gt;</c>.</param>
/// <param name="Label">What the navigation list shows.</param>
/// <param name="Group">The tree this node belongs to.</param>
/// <param name="Parent">The section this page belongs under.</param>
public sealed record SettingsSection(string Id, string Label, SettingsGroup Group, string? Parent = null);

/// <summary>
/// One titled group of settings within a hosted section, with the keys it owns. These are display
/// titles only and take no part in any value or publication.
/// </summary>
public sealed record CoreGroup(string Title, IReadOnlyList<string> Keys, bool Control = false);

/// <summary>
/// The one settings tree the surface shows: core sections first, plugin sections after them.
/// </summary>
public static class SettingsLayout
{
    /// <summary>
    /// Used by BuildAsync and ForPlugin to form and recognise plugin:&lt;pluginId&gt; entries, so
    /// both must agree on this exact text.
    /// </summary>
    public const string PluginPrefix = "plugin:";

    /// <summary>The navigation identifier of Settings → About.</summary>
    public const string AboutId = "about";
    public const string ModelsId = "models";
    public const string PluginsId = "plugins";

    /// <summary>
    /// How the hosted core sections group their keys: titles for the groupings
    /// (<c>Theme</c>, <c>Blocked actions</c>, and so on) and the setting keys each one holds.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<CoreGroup>> Groups =
        new(StringComparer.Ordinal)
        {
            ["appearance"] =
            [
                new CoreGroup("Theme", ["theme-id"], Control: true),
                new CoreGroup("Text", ["appearance.typography"], Control: true),
            ],
            [ModelsId] = [new CoreGroup("Defaults", ["inference.embedding",
                "inference.model-refresh-minutes"], Control: true)],
            ["agent"] = [
                new CoreGroup("Conversation context", ["context.response-reserve-tokens",
                    "context.compaction-target-percent", "context.tool-result-max-chars",
                    "resources.runtime-output-retention-bytes"]),
                new CoreGroup("Limits", ["agent.max-tool-rounds",
                    "prompts.timeout-seconds"])],
            ["security"] = [
                new CoreGroup("Taldenix account", ["broker.url"], Control: true),
                new CoreGroup("Blocked actions", ["sandbox.deny-rules"], Control: true),
                new CoreGroup("Sessions can also read", ["sandbox.readable-paths"], Control: true),
                new CoreGroup("Sessions can also change", ["sandbox.writable-paths"], Control: true)],
            ["storage"] = [
                new CoreGroup("Your data", ["data-store.location",
                    "attachments.folder", "tensor.model-store"]),
                new CoreGroup("Working files", ["default-temp-location",
                    "worktrees.root", "native-drivers-location"]),
                new CoreGroup("Installed add-ons", ["plugins.root", "extensions.root"])],
            [PluginsId] = [new CoreGroup("Profiles", ["plugins.profiles"], Control: true),
                new CoreGroup("Open file links with", ["plugins.file-opener"], Control: true)],
            ["advanced"] = [
                new CoreGroup("Updates", ["upgrades.ask-for-host-upgrade",
                    "upgrades.ask-for-core-upgrade", "work-stop.force-after-seconds"]),
                new CoreGroup("Plugins and extensions", ["plugins.automatic-fallback",
                    "plugins.retirement-timeout-seconds", "extensions.startup-timeout-seconds",
                    "extensions.python-path"]),
                new CoreGroup("Diagnostics", ["diagnostics.log-level", "plugins.event-log-level"])],
            ["advanced/tool-sources"] = [
                new CoreGroup("Tool sources", ["tool-sources.disabled"], Control: true),
            ],
            ["advanced/apple-helper"] = [new CoreGroup("Apple on-device helper",
                ["apple-helper-location"])],
        };

    /// <summary>The groups a hosted core section renders, or none when it has no titled grouping.</summary>
    public static IReadOnlyList<CoreGroup> CoreGroupsFor(string sectionId) =>
        Groups.TryGetValue(sectionId, out IReadOnlyList<CoreGroup>? groups) ? groups : [];

    /// <summary>The heading a group's content sits under.</summary>
    public static string GroupLabel(SettingsGroup group) =>
        group is SettingsGroup.Taldenix ? "Taldenix" : "Plugins";

    /// <summary>
    /// Every entry of the settings window, in order — the single list the navigation is built from.
    /// </summary>
    /// <remarks>
    /// Some core sections appear only when the host publishes the matching core service. A plugin
    /// contributes its published settings pages, or otherwise one entry when it declares settings,
    /// secrets or accounts. Plugin entries are sorted by label.
    /// </remarks>
    public static async Task<IReadOnlyList<SettingsSection>> BuildAsync(PluginPublication publication,
        IReadOnlyList<PreparedSettings> prepared, DeclaredSecrets secrets, bool administrator, bool about,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(secrets);

        // Core sections are added in the order the navigation shows them, with each child placed
        // directly after its parent or its parent's earlier children. Plugin entries always follow
        // every core section.
        List<SettingsSection> sections = [];
        if (HasCoreService(publication, "core.themes"))
            sections.Add(new("appearance", "Appearance", SettingsGroup.Taldenix));
        if (HasCoreService(publication, "core.inference"))
            sections.Add(new(ModelsId, "Models and connections", SettingsGroup.Taldenix));
        sections.Add(new("agent", "Agent", SettingsGroup.Taldenix));
        sections.Add(new("security", "Security and privacy", SettingsGroup.Taldenix));
        if (administrator)
            sections.Add(new("security/auth-server", "Manage auth server", SettingsGroup.Taldenix,
                Parent: "security"));
        sections.Add(new("storage", "Storage", SettingsGroup.Taldenix));
        // The same service gates both Plugins and Message bus topics, so a host without plugin
        // management loses both.
        if (HasCoreService(publication, "core.plugin-management"))
            sections.Add(new(PluginsId, "Plugins", SettingsGroup.Taldenix));
        sections.Add(new("advanced", "Advanced", SettingsGroup.Taldenix));
        if (HasCoreService(publication, "core.tools"))
            sections.Add(new("advanced/tool-sources", "Tool sources",
                SettingsGroup.Taldenix, Parent: "advanced"));
        sections.Add(new("advanced/usage", "Model usage by plugin",
            SettingsGroup.Taldenix, Parent: "advanced"));
        if (HasCoreService(publication, "core.plugin-management"))
            sections.Add(new("advanced/topics", "Message bus topics",
                SettingsGroup.Taldenix, Parent: "advanced"));
        sections.Add(new("advanced/apple-helper", "Apple on-device helper",
            SettingsGroup.Taldenix, Parent: "advanced"));
        if (about)
            sections.Add(new(AboutId, "About", SettingsGroup.Taldenix));

        List<SettingsSection> plugins = [];
        foreach (PreparedSettings section in prepared)
        {
            string pluginId = section.Definition.PluginId;
            // This plugin is skipped so that it never appears as a plugin page of its own.
            if (pluginId == "agent-ds.core")
                continue;
            // A plugin with no published generation can still get an entry from its declared
            // settings or secrets, though not from accounts.
            publication.Generations.TryGetValue(pluginId, out PublishedPluginGeneration? generation);
            // Published pages replace the single plugin:<id> entry. A plugin that has pages
            // therefore never gets the prefixed entry, and its page identifiers are used as they
            // stand.
            if (generation is { SettingsPages.IsEmpty: false })
            {
                plugins.AddRange(generation.SettingsPages.Select(static page =>
                    new SettingsSection(page.TabValue, page.DisplayName, SettingsGroup.Plugins)));
                continue;
            }

            // Entries that are only groupings do not count as content. A definition made up
            // entirely of groups falls through to the secrets check.
            bool hasContent = section.Definition.Settings.Any(static setting =>
                setting.Type is not SettingValueType.Group);
            if (!hasContent)
            {
                // The secrets lookup runs only when no value-bearing setting exists, so it is done
                // at most once per plugin and only when it can change the outcome.
                ImmutableArray<SecretDeclaration> declarations =
                    await secrets.ListAsync(pluginId, cancellationToken).ConfigureAwait(false);
                hasContent = !declarations.IsEmpty;
            }
            if (hasContent || generation is { Accounts.IsEmpty: false })
                plugins.Add(new($"{PluginPrefix}{pluginId}", section.Definition.PluginDisplayName, SettingsGroup.Plugins));
        }
        // Labels are compared without regard to case. The ordinal tiebreak on Id keeps the order
        // stable when two plugins share a display name.
        sections.AddRange(plugins.OrderBy(static section => section.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static section => section.Id, StringComparer.Ordinal));
        return sections;
    }

    /// <summary>The navigation identifier of the section a plugin's settings belong under.</summary>
    public static string? ForPlugin(IReadOnlyList<SettingsSection> sections, PluginPublication publication,
        string pluginId)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(publication);
        publication.Generations.TryGetValue(pluginId, out PublishedPluginGeneration? generation);
        // This matches either the prefixed entry or any of the plugin's published page
        // identifiers, so it returns the first page when a plugin has several. It returns null
        // when the plugin has no entry, for example one with no content or the skipped core
        // plugin.
        return sections.FirstOrDefault(section => section.Group == SettingsGroup.Plugins
            && (section.Id == $"{PluginPrefix}{pluginId}"
                || (generation?.SettingsPages.Any(page => page.TabValue == section.Id) ?? false)))?.Id;
    }

    /// <summary>
    /// Only the presence of a provider for the role is checked, not its value.
    /// </summary>
    private static bool HasCoreService(PluginPublication publication, string role) =>
        publication.CoreServiceProviders.ContainsKey(role);
}
