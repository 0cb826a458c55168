/*
 * Chooses which row control each core setting gets, and supplies search entries for the fixed
 * controls of each settings section. Row checks a setting's key first against a table of path
 * settings, then against a table of preset choices, and otherwise falls back to the general
 * SettingRow. Each path entry carries a resolver that reads the current path through services from
 * the shell, and it runs only when the PathRow invokes it with a cancellation token. The two file
 * settings read their raw stored string, and a blank value counts as unset. Search entries are
 * built once into a static list, and each is anchored by its label.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// Rows for the core settings that need more than the plain editor (folder and file pickers,
/// preset choices), and the search entries for the fixed controls of each section.
/// </summary>
public static class CoreLayout
{
    /// <summary>
    /// Empty text for the data store location; the other folder entries pass null here.
    /// </summary>
    private const string DataStoreDefault = "In each project, and ~/.agent-ds/data-store";

    /// <summary>
    /// Keys match exactly and case-sensitively. Each folder entry reads its value through a
    /// dedicated service and passes true for Measured. The two file entries read the stored string
    /// through StoredAsync, pass false, and carry their own empty text.
    /// </summary>
    private static readonly Dictionary<string, CorePath> Paths = new(StringComparer.Ordinal)
    {
        ["data-store.location"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<DataStoreLocations>().ReadRootAsync(token), true, DataStoreDefault),
        ["attachments.folder"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<CoreSettings>().ReadAttachmentsFolderAsync(token), true, null),
        ["tensor.model-store"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<CoreSettings>().ReadTensorModelStoreAsync(token), true, null),
        ["default-temp-location"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<CoreSettings>().ReadDefaultTempLocationAsync(token), true, null),
        ["worktrees.root"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<CoreSettings>().ReadWorktreesRootAsync(token), true, null),
        ["native-drivers-location"] = new CorePath(PathKind.Folder,
            async (shell, token) => await shell.Get<CoreSettings>().ReadNativeDriversLocationAsync(token), true, null),
        ["plugins.root"] = new CorePath(PathKind.Folder,
            async (shell, token) => (await shell.Get<PluginHostOptions>().ReadUserRootsAsync(token)).Plugins, true, null),
        ["extensions.root"] = new CorePath(PathKind.Folder,
            async (shell, token) => (await shell.Get<PluginHostOptions>().ReadUserRootsAsync(token)).Extensions, true, null),
        ["extensions.python-path"] = new CorePath(PathKind.File,
            (shell, token) => StoredAsync(shell, "extensions.python-path", token), false, "Not set"),
        ["apple-helper-location"] = new CorePath(PathKind.File,
            (shell, token) => StoredAsync(shell, "apple-helper-location", token), false, "Built-in copy"),
    };

    /// <summary>
    /// Each list pairs a stored value with its label in ascending order. For the prompt timeout, 0
    /// means waiting until answered and the other values are seconds, so 300 shows as "5 minutes";
    /// the refresh values are minutes, so 1440 is a day.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<(long Value, string Label)>> Presets = new(StringComparer.Ordinal)
    {
        ["prompts.timeout-seconds"] =
        [
            (0, "Until answered"), (60, "1 minute"), (300, "5 minutes"), (900, "15 minutes"), (3600, "1 hour")
        ],
        ["inference.model-refresh-minutes"] =
        [
            (15, "Every 15 minutes"), (60, "Every hour"), (360, "Every 6 hours"), (1440, "Every day"), (10080, "Every week")
        ],
    };

    /// <summary>
    /// Every entry has an empty third field and an anchor of "fixed:" plus its label. For example,
    /// "Sign out" in the security section gets the anchor "fixed:Sign out", so the same label in
    /// two sections would share an anchor.
    /// </summary>
    public static IReadOnlyList<SettingsSearchEntry> FixedEntries { get; } =
    [
        .. Fixed("appearance", "Theme", "Import theme", "Interface font", "Code font", "Heading font", "Text size", "Reset to theme defaults"),
        .. Fixed("models", "Add connection", "Connections", "Models on this computer", "Search by meaning uses", "Refresh model lists", "GPU drivers"),
        .. Fixed("agent", "Taldenix guidance", "Session facts", "Your instructions"),
        .. Fixed("security", "Taldenix account", "Sign-in server", "Sign out", "Encryption", "Back up key", "Turn off encryption",
                 "Blocked actions", "Sessions can also read", "Sessions can also change"),
        .. Fixed("plugins", "Install from file", "Profiles", "Open file links with"),
        .. Fixed("advanced", "Log files", "Tool sources", "Model usage by plugin", "Message bus topics", "Apple on-device helper"),
    ];

    /// <summary>
    /// Returns null for keys without presets, and Row relies on that null to fall through to the
    /// general row.
    /// </summary>
    public static IReadOnlyList<(long Value, string Label)>? PresetsFor(string key) => Presets.GetValueOrDefault(key);

    public static string Anchor(string label) => "fixed:" + label;

    internal static Control Row(SettingDefinition definition, IPluginSettings store, ShellContext shell)
    {
        // Path settings are checked before presets, so a key listed in both tables would get a
        // PathRow.
        if (Paths.TryGetValue(definition.Key, out var path))
        {
            // The shell is captured here, so the PathRow supplies only a token when it resolves.
            // Only the data store location also receives the DataStoreLocations service.
            return new PathRow(definition, store, path.Kind, token => path.Resolve(shell, token), path.Measured, shell)
            {
                EmptyText = path.EmptyText,
                DataStore = definition.Key == "data-store.location" ? shell.Get<DataStoreLocations>() : null
            };
        }

        var presets = PresetsFor(definition.Key);
        if (presets != null)
            return new PresetRow(definition, store, presets);

        return new SettingRow(definition, store, shell);
    }

    private static IEnumerable<SettingsSearchEntry> Fixed(string sectionId, params string[] labels) =>
        labels.Select(label => new SettingsSearchEntry(sectionId, label, string.Empty, Anchor(label)));

    /// <summary>
    /// Reads the current core settings on every call, with no caching. A missing, null or
    /// whitespace-only value becomes null, so "  " yields null and the row shows its empty text.
    /// </summary>
    private static async Task<string?> StoredAsync(ShellContext shell, string key, CancellationToken cancellationToken)
    {
        var value = ((await shell.Get<CoreSettings>().GetAsync(cancellationToken)).Get<string>(key) ?? string.Empty).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Measured is true for every folder entry and false for both file entries.
    /// </summary>
    private sealed record CorePath(PathKind Kind, Func<ShellContext, CancellationToken, Task<string?>> Resolve,
                                   bool Measured, string? EmptyText);
}
