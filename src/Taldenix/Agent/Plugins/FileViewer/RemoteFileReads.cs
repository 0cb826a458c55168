/*
 * Opens a requested file in the viewer and remembers which viewer the user prefers for each file
 * type. Opening first asks the shared state to load the file, and only on success opens the
 * plugin's "files" right panel for the request's project and session; both outcomes are folded
 * into one result. Preferences live in one user-level setting as a list of "typeKey=viewer"
 * strings. They are read by scanning that list and written by replacing every entry for the type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed record ViewerOpenResult(
    bool Opened,
    string? Diagnostic = null,
    string? Path = null,
    bool Staged = false,
    string? Note = null);

public sealed class ViewerOpener(PluginContext plugin, FileViewerState state)
{
    public async Task<ViewerOpenResult> OpenAsync(
        FileOpenRequest request, Guid? sessionId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var file = await state.OpenAsync(request, cancellationToken).ConfigureAwait(false);
        if (!file.Opened) return new ViewerOpenResult(false, file.Diagnostic ?? "File unavailable.");
        var panel = await plugin.RightPanels.OpenAsync(new PanelInvocation(
            new ContributionKey(plugin.Plugin.Id, "files"),
            new(request.Origin.ProjectId, sessionId)), cancellationToken).ConfigureAwait(false);
        // Any status other than staged or opened reports failure, even though the state has
        // already opened the file.
        return panel.Status switch
        {
            PanelOpenStatus.Staged => new ViewerOpenResult(true, null, file.Path, Staged: true, Note: file.Note),
            PanelOpenStatus.Opened => new ViewerOpenResult(true, null, file.Path, Note: file.Note),
            _ => new ViewerOpenResult(false, panel.Diagnostic ?? "File Viewer panel unavailable.")
        };
    }
}

/// <summary>The user's per-type viewer choice, persisted through the plugin's
/// own storage so it survives switching files and restarts.</summary>
public sealed class ViewerPreferences(IPluginSettings settings)
{
    public const string SettingKey = "viewer.defaults";

    // The key the preference is stored under for one file's type: its
    // lower-cased extension, or "text" for a type without one.
    public static string TypeKey(string path)
    {
        // Example: "Notes.MD" gives ".md", while "Makefile" and "a." give "text".
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return extension is { Length: > 0 } ? extension : "text";
    }

    /// <summary>
    /// "source" and "diff" suit every type, but "preview" suits only Markdown, since &amp;&amp;
    /// binds tighter than ||.
    /// </summary>
    private static bool IsViewer(string value, string typeKey) =>
        value is "source" or "diff" || value == "preview" && (typeKey == ".md" || typeKey == ".markdown");

    public async Task<string?> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var typeKey = TypeKey(path);
        var effective = await settings.GetAsync(SettingsContext.User, cancellationToken)
            .ConfigureAwait(false);
        return Find(effective.Get<IReadOnlyList<string>>(SettingKey), typeKey);
    }

    public async Task SaveAsync(string path, string viewer,
        CancellationToken cancellationToken = default)
    {
        if (!IsViewer(viewer, TypeKey(path)))
            throw new ArgumentException("No eligible viewer.", nameof(viewer));
        await SaveEntryAsync(TypeKey(path), viewer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Entries without '=' or with it first are skipped and invalid values are ignored; the last
    /// valid match wins, so [".md=diff", ".md=bogus", ".md=preview"] gives "preview".
    /// </summary>
    private static string? Find(IReadOnlyList<string> entries, string typeKey)
    {
        string? value = null;
        foreach (var entry in entries)
        {
            var separator = entry.IndexOf('=');
            if (separator > 0
                && string.Equals(entry[..separator], typeKey, StringComparison.Ordinal)
                && IsViewer(entry[(separator + 1)..], typeKey))
                value = entry[(separator + 1)..];
        }
        return value;
    }

    private async Task SaveEntryAsync(string typeKey, string viewer, CancellationToken cancellationToken)
    {
        var values = await settings.GetAsync(SettingsContext.User, cancellationToken)
            .ConfigureAwait(false);
        // The "=" in the prefix keeps ".md" from also removing ".mdx" entries; every earlier entry
        // for the type is dropped before the new one is appended, so each type keeps one.
        var prefix = typeKey + "=";
        var entries = values.Get<IReadOnlyList<string>>(SettingKey)
            .Where(entry => !entry.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        entries.Add(prefix + viewer);
        values.Set<IReadOnlyList<string>>(SettingKey, entries);
        // The whole user-level settings object is saved back.
        await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }
}
