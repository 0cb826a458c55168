/*
 * Lists the saved feature profiles, and turns requests placed in the shared view state into
 * confirmation dialogs, manager calls and a profile editor overlay. InitializeAsync loads the
 * profiles once. ReadAsync combines the local fields with views.State into one Shown snapshot, and
 * Render updates the controls from it. Row buttons and the New profile button only write requests
 * into the view state, and Render acts on them. RunAsync wraps each confirmed operation: it sets
 * the busy flag, captures the error, reloads the profiles and refreshes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>Profile inventory, apply, delete, and editor launch controls.</summary>
public sealed class PluginProfilesPanel : Watching<PluginProfilesPanel.Shown>
{
    private readonly IPluginManager manager;
    private readonly PluginManagementViews views;
    private readonly ModalLayer layer;
    private readonly Button create;
    private readonly TextBlock none = Forms.Text("No profiles saved.");
    private readonly StackPanel list = Forms.Stack(0);
    /// <summary>
    /// Keyed by profile id, so a row's ProfileView is kept across renders and updated in place
    /// instead of being rebuilt.
    /// </summary>
    private readonly KeyedViews<Guid, ProfileShown, ProfileView> boxes;
    private readonly ContentControl results = new();
    private readonly TextBlock error = Forms.Text(string.Empty, "error");
    private IReadOnlyList<FeatureProfile> profiles = Array.Empty<FeatureProfile>();
    /// <summary>
    /// Last apply result. It is cleared when a new apply starts but kept through deletes.
    /// </summary>
    private ProfileApplyResult? application;
    private string failure = string.Empty;
    private bool busy;
    /// <summary>
    /// The pending profile whose dialog is already running. Render compares by reference, so
    /// repeated renders with the same request do not open a second dialog.
    /// </summary>
    private FeatureProfile? asking;
    /// <summary>
    /// Non-null while an editor opened by this panel is showing. Render uses it to open or close
    /// the editor only on a state change.
    /// </summary>
    private PluginProfileEditor? editor;

    /// <summary>Current enumerated families used for selection editors.</summary>
    public PluginCatalogSnapshot Catalog { get; set; } = new(
        0,
        false,
        false,
        System.Collections.Immutable.ImmutableArray<PluginFamilySnapshot>.Empty,
        System.Collections.Immutable.ImmutableArray<PluginDiscoveryProblem>.Empty,
        null);

    /// <summary>Initializes the panel.</summary>
    public PluginProfilesPanel(
        IPluginManager manager,
        PluginManagementViews views,
        ModalLayer layer)
    {
        this.manager = manager;
        this.views = views;
        this.layer = layer;
        boxes = new KeyedViews<Guid, ProfileShown, ProfileView>(
            item => item.Profile.Id,
            item => new(views, item),
            (box, item) => box.Show(item));
        // Stores a draft made from no existing profile. Render then sees ProfileEditor set and
        // opens the editor.
        create = Forms.Button("New profile", "secondary", () => views.Update(state =>
            state with { ProfileEditor = ProfileDraft.For(null) }));
        create.HorizontalAlignment = HorizontalAlignment.Right;
        StackPanel root = Forms.Stack(8, create, error, none, list, results);
        AutomationProperties.SetName(root, "Plugin profiles");
        Content = root;
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(views.SubscribeChangesAsync)];

    /// <summary>Loads the saved profile inventory once.</summary>
    protected override Task InitializeAsync(CancellationToken cancellationToken) => LoadProfilesAsync();

    /// <summary>Combines profile, apply, and editor state.</summary>
    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        PluginManagementViewState state = views.State;
        // Sorts by name ignoring case, with Id breaking ties so equal names keep a stable order.
        // If both PendingApply and PendingDelete are set, the apply request is chosen. The delete
        // request can only show up once PendingApply has been cleared.
        return Task.FromResult(new Shown(busy, failure, new(profiles.OrderBy(static item => item.Name, StringComparer.OrdinalIgnoreCase).ThenBy(static item => item.Id).Select(item => new ProfileShown(item, busy))), application, state.PendingApply ?? state.PendingDelete, state.PendingApply is not null, state.ProfileEditor is not null));
    }

    /// <summary>Renders profiles and opens one requested confirmation.</summary>
    protected override void Render(Shown? previous, Shown current)
    {
        create.IsEnabled = !current.Busy;
        error.Text = current.Error;
        error.IsVisible = current.Error.Length > 0;
        none.IsVisible = current.Profiles.Count == 0;
        boxes.Apply(list.Children, current.Profiles);
        // Rebuilds the results panel only when the apply result instance changes. Renders that
        // only toggle busy leave it alone.
        if (previous is null || !ReferenceEquals(previous.Applied, current.Applied))
        {
            results.Content = current.Applied is null ? null : Results(current.Applied);
        }

        if (current.Pending is not null && !ReferenceEquals(current.Pending, asking))
        {
            asking = current.Pending;
            if (current.PendingApply)
            {
                // The task is not awaited, so Render returns while the dialog is open. asking
                // blocks a second dialog until the first one finishes.
                _ = ApplyAsync(current.Pending);
            }
            else
            {
                _ = DeleteAsync(current.Pending);
            }
        }

        // Opens the editor once when the state asks for it. If the state flag is cleared while the
        // editor is open, it is closed here.
        if (current.EditorOpen && editor is null)
        {
            editor = PluginProfileEditor.Open(
                layer,
                manager,
                views,
                Catalog.Families,
                EditorClosedAsync);
        }
        else if (!current.EditorOpen && editor is not null)
        {
            editor.Close();
            editor = null;
        }
    }

    /// <summary>Profile application view.</summary>
    public sealed record Shown(
        bool Busy,
        string Error,
        ShownList<ProfileShown> Profiles,
        ProfileApplyResult? Applied,
        FeatureProfile? Pending,
        bool PendingApply,
        bool EditorOpen);

    /// <summary>One profile and whether actions are blocked.</summary>
    public sealed record ProfileShown(FeatureProfile Profile, bool Busy);

    /// <summary>
    /// One profile row. It shows name, revision, entries and Edit/Apply/Delete buttons that post
    /// requests into the view state.
    /// </summary>
    private sealed class ProfileView : Border
    {
        private readonly TextBlock name = new() { FontWeight = FontWeight.SemiBold };
        private readonly TextBlock revision = Forms.Text(string.Empty, "muted");
        private readonly StackPanel entries = Forms.Stack(2);
        private readonly Button[] buttons;
        /// <summary>
        /// Mutable because the button lambdas read this field. After Show swaps in a new instance,
        /// the buttons act on the newest profile.
        /// </summary>
        private FeatureProfile profile;

        public ProfileView(PluginManagementViews views, ProfileShown shown)
        {
            profile = shown.Profile;
            buttons = new Button[]
            {
                Forms.Button("Edit", "secondary", () => views.Update(state =>
                    state with { ProfileEditor = ProfileDraft.For(profile) }), ButtonSize.Small),
                Forms.Button("Apply", "secondary", () => views.Update(state =>
                    state with { PendingApply = profile }), ButtonSize.Small),
                Forms.Button("Delete", "destructive", () => views.Update(state =>
                    state with { PendingDelete = profile }), ButtonSize.Small)
            };
            Child = Forms.Stack(6, Forms.Row(name, revision), entries, Forms.Row(buttons));
            Classes.Add("plugin-profile");
            Fill();
            Show(shown);
        }

        public void Show(ProfileShown shown)
        {
            // Rebuilds the text only for a new profile instance. The busy flag is applied to the
            // buttons on every call.
            if (!ReferenceEquals(shown.Profile, profile))
            {
                profile = shown.Profile;
                Fill();
            }

            foreach (Button button in buttons)
            {
                button.IsEnabled = !shown.Busy;
            }
        }

        private void Fill()
        {
            name.Text = profile.Name;
            // A profile at revision 3 with two entries shows "Revision 3 · 2 entries".
            revision.Text = $"Revision {profile.Revision} · {profile.Entries.Count} entries";
            entries.Children.Clear();
            foreach (ProfileEntry entry in profile.Entries)
            {
                entries.Children.Add(Forms.Text(
                    $"{entry.Key.Kind}: {entry.Key.Id} · {(entry.RequestedEnabled ? "enabled" : "disabled")} · {SelectionLabel(entry.Selection)}"));
            }
        }
    }

    /// <summary>
    /// Builds the result panel in this order: a cancellation notice, skipped core roles, then one
    /// line per entry with its diagnostic below it.
    /// </summary>
    private static StackPanel Results(ProfileApplyResult applied)
    {
        StackPanel panel = Forms.Stack(4, Forms.Heading("Profile application results", 3));
        AutomationProperties.SetName(panel, "Profile application results");
        if (applied.Cancelled)
        {
            panel.Children.Add(Forms.Text("Application was cancelled. Completed entries remain applied."));
        }

        foreach (string role in applied.SkippedRoles)
        {
            panel.Children.Add(Forms.Text($"Core role: {role} · Skipped · no provider serves the role"));
        }

        foreach (ProfileEntryResult entry in applied.Entries)
        {
            string result = $"{entry.Requested.Key.Kind}: {entry.Requested.Key.Id} · {entry.Outcome} · " +
                $"requested {(entry.Requested.RequestedEnabled ? "enabled" : "disabled")} · {SelectionLabel(entry.Requested.Selection)}" +
                (entry.ActualFeature is null ? null : $" · actual {entry.ActualFeature.EffectiveState}");
            panel.Children.Add(Forms.Text(result));
            if (entry.Diagnostic is not null)
            {
                panel.Children.Add(Forms.Text(entry.Diagnostic, "muted"));
            }
        }

        return panel;
    }

    /// <summary>
    /// Bundled-default selections get a fixed label. Any other mode shows its version and source
    /// location.
    /// </summary>
    private static string SelectionLabel(CandidateSelection selection) =>
        selection.Mode == CandidateSelectionMode.BundledDefault
            ? "bundled default"
            : $"{selection.Version} from {selection.SourceLocation}";

    private async Task EditorClosedAsync(bool saved)
    {
        // Cleared before the state update, so Render does not take the close branch and call Close
        // on an editor that has already closed.
        editor = null;
        views.Update(state => state with { ProfileEditor = null });
        if (saved)
        {
            // Reloads only after a save. A cancelled editor leaves the list as it is.
            await LoadProfilesAsync();
        }

        Refresh();
    }

    private async Task LoadProfilesAsync()
    {
        try
        {
            // On failure the previous list is kept and only the message is stored. Cancellation is
            // not caught. Callers refresh the view themselves.
            profiles = await manager.ListProfilesAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failure = exception.Message;
        }
    }

    private async Task ApplyAsync(FeatureProfile profile)
    {
        (bool confirmed, bool _) = await ConfirmDialog.AskAsync(
            layer,
            "Apply profile",
            $"Apply {profile.Name} revision {profile.Revision}? Entries apply in order; partial success is retained.",
            confirmation: "Apply",
            cancelLabel: "Cancel");
        // Clears both markers right after the dialog closes, whatever the answer. A later request
        // for the same profile can then open a new dialog.
        asking = null;
        views.Update(state => state with { PendingApply = null });
        if (!confirmed)
        {
            return;
        }

        // Passes the id and revision the user confirmed. Old results are cleared so they are not
        // shown while the new apply runs.
        await RunAsync(async () => application = await manager.ApplyProfileAsync(profile.Id, profile.Revision), clearResults: true);
    }

    private async Task DeleteAsync(FeatureProfile profile)
    {
        (bool confirmed, bool _) = await ConfirmDialog.AskAsync(
            layer,
            "Delete profile",
            $"Delete {profile.Name} revision {profile.Revision}?",
            confirmation: "Delete",
            destructive: true,
            cancelLabel: "Cancel");
        asking = null;
        views.Update(state => state with { PendingDelete = null });
        if (!confirmed)
        {
            return;
        }

        // clearResults is false, so the last apply results stay visible after a delete.
        await RunAsync(() => manager.DeleteProfileAsync(profile.Id, profile.Revision), clearResults: false);
    }

    private async Task RunAsync(Func<Task> action, bool clearResults)
    {
        // Render disables New profile and every row's buttons while this flag is set.
        busy = true;
        failure = string.Empty;
        if (clearResults)
        {
            application = null;
        }

        // Refreshes before awaiting, so the busy state and cleared error show while the operation
        // runs.
        Refresh();
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failure = exception.Message;
        }
        finally
        {
            busy = false;
            // Reloads even after a failure so the list follows the manager's current inventory. If
            // the reload fails, its message replaces the operation's.
            await LoadProfilesAsync();
            Refresh();
        }
    }
}
