/*
 * Lists the plugin profiles saved on a remote Harness and lets the user apply, create, edit or
 * delete them. LoadAsync fetches the list and rebuilds Body, with Apply, Edit and Delete buttons
 * on each row. ApplyAsync and EditAsync reload the list when they finish. EditAsync fetches the
 * plugin catalog and builds one Row per family. It compares a text snapshot of the form to detect
 * unsaved changes, and on save it sends either a create or an update request.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteProfilesView : RemoteOwnerView
{
    public RemoteProfilesView(RemoteServices services, IPluginUi ui) : base(services, ui) { }

    protected override async Task LoadAsync()
    {
        var profiles = await RequestAsync<RemoteProfiles>("profiles.list", RemoteEmpty.Value, "profiles").ConfigureAwait(true);
        // A null result returns before Body is cleared, so the previously shown list stays.
        if (profiles is null) return;
        Body.Children.Clear();
        foreach (var profile in profiles.Profiles)
        {
            var text = RemoteLayout.Lines(
                profile.Name + (profile.Shipped is null ? string.Empty : " · from " + profile.Shipped),
                [$"{profile.Entries.Count} plugins · {profile.Roles.Count} core roles"]);
            Body.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(text,
                PanelParts.RowButton("Apply", () => ApplyAsync(profile)),
                PanelParts.RowButton("Edit", () => EditAsync(profile)),
                PanelParts.RowButton("Delete", () => DeleteAsync(profile))), text));
        }
        // The note appears only for an empty list, while the New profile button is appended in
        // every case.
        if (profiles.Profiles.Count == 0) Body.Children.Add(PanelParts.Note("No plugin profile is saved."));
        Body.Children.Add(RemoteLayout.Buttons(PanelParts.TextButton("New profile", "secondary", () => EditAsync(null))));
    }

    private async Task ApplyAsync(RemoteProfile profile)
    {
        var applied = await RequestAsync<RemoteProfileApplied>("profiles.apply", new RemoteProfileRef(profile.Id, profile.Revision), "profiles.applied").ConfigureAwait(true);
        if (applied is null) return;
        // The list is reloaded before the outcome is reported, so it shows the state after the
        // apply.
        await LoadAsync().ConfigureAwait(true);
        // Each entry with a diagnostic adds a line such as "x: Failed reason", and each skipped
        // role adds a line saying no provider serves it.
        var problems = applied.Entries.Where(entry => entry.Diagnostic is not null)
                                      .Select(entry => $"{entry.Requested.Id}: {entry.Outcome} {entry.Diagnostic}")
                                      .Concat(applied.SkippedRoles.Select(role => role + ": no provider serves it"))
                                      .ToArray();
        // A toast is used only for a clean apply. Otherwise a message starts with one opening
        // line, where Cancelled outranks RolledBack, followed by the problem lines.
        if (!applied.Cancelled && !applied.RolledBack && problems.Length == 0)
        {
            Services.Toast(profile.Name + " is applied.");
            return;
        }
        var opening = applied.Cancelled ? "The apply was cancelled."
                    : applied.RolledBack ? "The apply was rolled back." : profile.Name + " is applied.";
        Say(string.Join(Environment.NewLine, (IEnumerable<string>)[opening, .. problems]));
    }

    private async Task DeleteAsync(RemoteProfile profile)
    {
        // Nothing is sent unless the user confirms.
        if (!await Ui.ConfirmAsync(new ConfirmationRequest("Delete profile", "Delete the profile " + profile.Name + " from that Harness?", "Delete", true)).ConfigureAwait(true)) return;
        await ChangeAsync("profiles.delete", new RemoteProfileRef(profile.Id, profile.Revision)).ConfigureAwait(true);
    }

    private async Task EditAsync(RemoteProfile? profile)
    {
        var catalog = await RequestAsync<RemotePluginCatalog>("plugins.read", RemoteEmpty.Value, "plugins").ConfigureAwait(true);
        // Without the catalog no rows can be built, so no sheet is shown.
        if (catalog is null) return;
        var message = Forms.Text(string.Empty, ["muted"]);
        var name = new TextBox { Text = profile?.Name };
        Avalonia.Automation.AutomationProperties.SetName(name, "Profile name");
        // A family matches an existing entry only when both its Id and its Kind agree. For a new
        // profile, every row starts with no entry.
        var rows = catalog.Families.Select(family => new Row(family,
            profile?.Entries.FirstOrDefault(entry => entry.Id == family.PluginId && entry.Kind == family.Kind))).ToList();
        var list = Forms.Stack(4, [.. rows.Select(row => row.View())]);
        // Shown joins the name and every row's state. The guard treats any difference from the
        // opening snapshot as an unsaved change, so a toggle that is undone counts as no change.
        string Shown() => string.Join('\n', [name.Text ?? string.Empty, .. rows.Select(row => row.Shown)]);
        var opened = Shown();
        var guard = new RemoteDiscardGuard(Ui, "profile", () => Shown() != opened);
        // SaveAsync and the Cancel button capture sheet before ShowSheetAsync assigns it, hence
        // the null checks.
        ISheet? sheet = null;
        async Task SaveAsync()
        {
            // A blank name keeps the sheet open and shows the message instead.
            if (string.IsNullOrWhiteSpace(name.Text)) { message.Text = "A profile needs a name."; return; }
            var entries = rows.Where(row => row.Included).Select(row => row.Entry()).ToArray();
            try
            {
                // An update sends a null name when the trimmed name is unchanged. Its removal keys
                // are the rows that started included and are now unchecked.
                if (profile is null) await Control.RequestAsync<RemoteProfile>("profiles.create", new RemoteProfileCreate(name.Text.Trim(), entries), "profile", CancellationToken.None).ConfigureAwait(true);
                else await Control.RequestAsync<RemoteProfile>("profiles.update", new RemoteProfileUpdate(
                    profile.Id, profile.Revision, name.Text.Trim() == profile.Name ? null : name.Text.Trim(), entries,
                    rows.Where(row => row.WasIncluded && !row.Included).Select(row => new RemoteProfileEntryKey(row.Family.Kind, row.Family.PluginId)).ToArray()), "profile", CancellationToken.None).ConfigureAwait(true);
                sheet?.Complete();
            }
            catch (Exception failure) when (failure is RemoteErrorException or RemoteUnavailableException or TimeoutException) { message.Text = failure is RemoteErrorException problem ? problem.Shown : failure.Message; }
        }
        var save = Forms.Button("Save", "primary", SaveAsync);
        sheet = await Ui.ShowSheetAsync(new SheetRequest(profile is null ? "New profile" : profile.Name,
            Forms.Stack(8, [message, Forms.Field("Name", name), new ScrollViewer { Content = list, MaxHeight = 480 }]),
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Children = { Forms.Button("Cancel", "ghost", () => sheet?.RequestDismiss()), save } },
            CanDismiss: guard.CanDismiss) { Size = DialogSize.Medium }).ConfigureAwait(true);
        // The guard receives the sheet only once it exists.
        guard.Sheet = sheet;
        await sheet.Completion.ConfigureAwait(true);
        // The list reloads after the sheet completes, whether or not anything was saved.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Holds the editor state for one catalog family: whether it is included, whether it is on, and
    /// the chosen version key.
    /// </summary>
    private sealed class Row
    {
        private readonly CheckBox included;
        private readonly CheckBox enabled;
        /// <summary>
        /// Holds "bundled" or a "version|source" key, and the select callback updates it.
        /// </summary>
        private string version;
        public Row(RemotePluginFamily family, RemoteProfileEntry? entry)
        {
            included = new CheckBox { Content = family.Name, IsChecked = entry is not null };
            // Families not yet in the profile start switched on.
            enabled = new CheckBox { Content = "On", IsChecked = entry?.RequestedEnabled ?? true };
            version = entry?.Selection is { Mode: "Explicit" } selected ? selected.Version + "|" + selected.SourceLocation : "bundled";
            Family = family; WasIncluded = entry is not null;
        }
        public RemotePluginFamily Family { get; }
        public bool WasIncluded { get; }
        public bool Included => included.IsChecked == true;
        public string Shown => $"{Included}|{enabled.IsChecked == true}|{version}";
        /// <summary>
        /// The options are the bundled default plus installed candidates only, keyed in the same
        /// format as version.
        /// </summary>
        public WrapPanel View() => Forms.Row(included, enabled, Forms.Select([new("bundled", "The bundled version"),
            .. Family.Candidates.Where(candidate => candidate.Installed).Select(candidate => new System.ValueTuple<string, string>(candidate.Candidate.Version + "|" + candidate.Candidate.SourceLocation, candidate.Candidate.Version))], version, chosen => version = chosen));
        public RemoteProfileEntry Entry()
        {
            // With a limit of 2, "1.2|a|b" yields version "1.2" and source "a|b". "bundled"
            // contains no bar, so it maps to BundledDefault.
            var split = version.Split('|', 2);
            var selection = split.Length == 2 ? new RemoteCandidateSelection("Explicit", split[0], split[1]) : new RemoteCandidateSelection("BundledDefault", null, null);
            return new RemoteProfileEntry(Family.Kind, Family.PluginId, enabled.IsChecked == true, selection);
        }
    }
}
