using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>One searchable settings entry and the section it lives under.</summary>
public sealed record SettingsSearchEntry(string SectionId, string Label, string Help, string Anchor);

/// <summary>
/// Finds a search string's settings entries — every setting, secret, and account across the
/// section list, each with the section it lives under.
/// </summary>
public sealed class SettingsSearch(IReadOnlyList<SettingsSearchEntry> entries)
{
    private readonly IReadOnlyList<SettingsSearchEntry> entries = entries;

    /// <summary>Entries matching the text, in section order; empty for blank text.</summary>
    public IReadOnlyList<SettingsSearchEntry> Find(string text)
    {
        // Surrounding whitespace is ignored, so a query of only spaces counts as blank.
        System.String query = text.Trim();
        if (query.Length is 0)
        {
            return [];
        }
        List<SettingsSearchEntry> found = [];
        // Label and help are both matched case-insensitively under the current culture; the result
        // keeps the stored entry order.
        found.AddRange(this.entries.Where(
            entry => entry.Label.Contains(query, System.StringComparison.CurrentCultureIgnoreCase) ||
                entry.Help.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)));
        return found;
    }

    /// <summary>Reads the section list's searchable entries, each tagged with its section.</summary>
    internal static async Task<SettingsSearch> ReadAsync(
        ShellContext shell,
        PluginPublication publication,
        IReadOnlyList<SettingsSection> sections,
        CancellationToken cancellationToken)
    {
        // Only entries whose section appears in the given list are kept; the ordinal set makes ids
        // match exactly.
        HashSet<System.String> present = sections.Select(section => section.Id).ToHashSet(System.StringComparer.Ordinal);
        List<SettingsSearchEntry> found = [];
        var secrets = shell.Get<DeclaredSecrets>();
        var read = await shell.Get<ISettingsProvider>().ReadSectionsAsync(cancellationToken);
        foreach (var box in read)
        {
            var section = box.Definition;
            if (section.PluginId == "agent-ds.core")
            {
                // Core's settings are found under each page whose groups hold them.
                foreach (var page in sections)
                {
                    // Control groups are skipped, and a core key shown on several pages yields one
                    // entry per page.
                    foreach (System.String key in SettingsLayout.CoreGroupsFor(page.Id).Where(group => !group.Control).SelectMany(group => group.Keys))
                    {
                        var setting = section.Settings.FirstOrDefault(candidate => candidate.Key == key);
                        // A layout key with no matching core setting adds nothing.
                        if (setting is not null)
                        {
                            found.Add(new SettingsSearchEntry(page.Id, setting.DisplayName, setting.ShortDescription, key));
                        }
                    }
                }
                continue;
            }
            // A plugin's settings, secrets, and accounts live on its first settings page, or
            // on the plugin's own section when it has none.
            publication.Generations.TryGetValue(section.PluginId, out var generation);
            // For example, plugin "x" with no settings pages maps to section "plugin:x".
            var sectionId = generation is not null && generation.SettingsPages.Length > 0
                ? generation.SettingsPages[0].TabValue
                : "plugin:" + section.PluginId;
            // A plugin whose target section is not in the list contributes no entries, not even
            // its secrets.
            if (!present.Contains(sectionId))
            {
                continue;
            }
            found.AddRange(section.Settings.Select(
                setting => new SettingsSearchEntry(sectionId, setting.DisplayName, setting.ShortDescription, setting.Key)));
            found.AddRange(
                (await secrets.ListAsync(section.PluginId, cancellationToken)).Select(
                    secret => new SettingsSearchEntry(sectionId, secret.DisplayName, secret.ShortDescription, secret.Key)));
            // Accounts come only from a generation, so a plugin without one contributes settings
            // and secrets only.
            if (generation is not null)
            {
                found.AddRange(
                    generation.Accounts.Select(
                        account => new SettingsSearchEntry(sectionId, account.DisplayName, account.ShortDescription, account.Key)));
            }
        }
        // Fixed entries are added last, after all core and plugin entries, under the same section
        // filter.
        found.AddRange(CoreLayout.FixedEntries.Where(entry => present.Contains(entry.SectionId)));
        return new SettingsSearch(found);
    }
}
