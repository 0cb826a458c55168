/*
 * Runs a modal sheet for adding or editing one profile entry: its feature kind and id, the
 * requested enabled flag, and a candidate selection that is either the bundled default or an exact
 * version and source. The draft is not held in the control but in the shared views state
 * (ProfileEditor.EntryEditor). Control events change it through Edit, and Render pushes each new
 * draft back into the controls. Save validates the draft and hands a ProfileEntry to the closed
 * callback, while cancel or discard hands null. Closing a dirty draft sets ConfirmDiscard, which
 * Render turns into a confirmation dialog.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Core.Plugins.Views;

public sealed class PluginProfileEntryEditor : Common.UI.Controls.Watching<ProfileEntryDraft> {
    private readonly ModalLayer layer;
    private readonly PluginManagementViews views;
    private readonly IReadOnlyList<PluginFamilySnapshot> families;
    private readonly IReadOnlyList<ProfileEntryKey> existingKeys;
    /// <summary>
    /// Receives the saved entry, or null when the editor is cancelled, discarded or dismissed.
    /// </summary>
    private readonly Func<ProfileEntry?, Task> closed;
    /// <summary>
    /// Holds the kind and feature pickers for a new entry, or a fixed text naming the feature of an
    /// existing one.
    /// </summary>
    private readonly ContentControl feature = new();
    private readonly ComboBox kind;
    private readonly ComboBox featureChoice = new() { PlaceholderText = "Choose by name" };
    private readonly TextBlock featureLabel;
    private readonly StackPanel featureField;
    private readonly CheckBox enabled = new() { Content = "Requested enabled" };
    private readonly ComboBox selection;
    private readonly ContentControl sources = new();
    private readonly StackPanel exact;
    private readonly TextBox version = new();
    private readonly TextBox source = new();
    private readonly TextBlock error = Forms.Text(string.Empty, "error");
    private readonly Button save;
    private Sheet? sheet;
    /// <summary>
    /// syncing mutes Edit while Render assigns control values, asking keeps a second discard dialog
    /// from opening, and answered lets the sheet be answered and closed only once.
    /// </summary>
    private bool syncing, asking, answered;

    private PluginProfileEntryEditor(
        ModalLayer layer,
        PluginManagementViews views,
        IReadOnlyList<PluginFamilySnapshot> families,
        IReadOnlyList<ProfileEntryKey> existingKeys,
        Func<ProfileEntry?, Task> closed) {
        this.layer = layer;
        this.views = views;
        this.families = families;
        this.existingKeys = existingKeys;
        this.closed = closed;
        enabled.IsCheckedChanged += (_, _) => Edit(draft => draft with { Enabled = enabled.IsChecked == true, Dirty = true });
        // TextChanged is raised after the change is posted, so Render's write-back arrives here too,
        // as a text equal to the draft's; only a different text is an edit.
        version.TextChanged += (_, _) => { if ((version.Text ?? string.Empty) != Draft.Version) Edit(draft => draft with { Version = version.Text ?? string.Empty, Dirty = true }); };
        source.TextChanged += (_, _) => { if ((source.Text ?? string.Empty) != Draft.Source) Edit(draft => draft with { Source = source.Text ?? string.Empty, Dirty = true }); };
        save = Forms.Button("Save entry", "primary", SaveAsync);
        error.IsVisible = false;
        // Changing kind clears Id, because the chosen feature belonged to the list for the other
        // kind.
        kind = Forms.Select([("Plugin", "Plugin"), ("Extension", "Extension")], null, value => Edit(current => current with {
            Kind = value, Id = string.Empty, Dirty = true }));
        featureChoice.SelectionChanged += (_, _) => {
            // A cleared selection (null item) or an item without a string tag makes no edit.
            if (featureChoice.SelectedItem is ComboBoxItem { Tag: string value })
                Edit(current => current with { Id = value, Dirty = true });
        };
        var translatedFeature = Forms.Field(string.Empty, featureChoice);
        // The field's first child is taken as its label, so Render can retitle it per kind.
        featureLabel = (TextBlock)translatedFeature.Children[0];
        selection = Forms.Select([("BundledDefault", "Bundled default"), ("Explicit", "Exact version and source")],
            null, value => Edit(current => current with { SelectionMode = value, Dirty = true }));
        exact = Forms.Stack(10, sources, Forms.Field("Version", version), Forms.Field("Source location", source));
        Content = Forms.Stack(10, feature, enabled, Forms.Field("Selection", selection), exact, error);
        // Built once but placed into feature only when Render sees a draft without an Original.
        featureField = Forms.Stack(10, Forms.Field("Feature kind", kind), translatedFeature);
    }

    /// <summary>
    /// Falls back to a fresh default draft when the state has no entry editor; Edit then changes
    /// nothing.
    /// </summary>
    private ProfileEntryDraft Draft => views.State.ProfileEditor?.EntryEditor ?? new();

    public static PluginProfileEntryEditor Open(
        ModalLayer layer,
        PluginManagementViews views,
        IReadOnlyList<PluginFamilySnapshot> families,
        IReadOnlyList<ProfileEntryKey> existingKeys,
        Func<ProfileEntry?, Task> closed) {
        var editor = new PluginProfileEntryEditor(layer, views, families, existingKeys, closed);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Forms.Button("Cancel", "secondary", editor.CloseAsync));
        buttons.Children.Add(editor.save);
        editor.sheet = new Sheet(layer, editor.Draft.Original is null ? "Add profile entry" : "Edit profile entry",
            editor, null, null, buttons, "sheet", "profile-entry-editor", null, DialogSize.Medium) {
            CanDismiss = editor.GuardDismiss, Dismissed = () => editor.closed(null) };
        editor.sheet.Show();
        return editor;
    }

    public void Close() {
        // Setting answered first makes any later AnswerAsync return early; the closed callback is
        // not called from here.
        answered = true;
        sheet!.Answered();
        sheet.Close();
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(views.SubscribeChangesAsync)];

    protected override Task<ProfileEntryDraft> ReadAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Draft);

    protected override void Render(ProfileEntryDraft? previous, ProfileEntryDraft current) {
        var draft = current;
        // While syncing is set, control events raised by assigning values below are ignored by
        // Edit (the text boxes' later TextChanged matches the draft), so rendering the draft never
        // writes back into state or marks it dirty.
        syncing = true;
        try {
            if (draft.Original is null) {
                feature.Content = featureField;
                Choose(kind, draft.Kind);
                // The option list is rebuilt only on the first render or when the kind changes.
                // Extension families are then listed by name, ignoring case, and equal names are
                // ordered by plugin id.
                if (previous is null || previous.Kind != draft.Kind) {
                    featureLabel.Text = draft.Kind == "Plugin" ? "Plugin" : "Extension";
                    featureChoice.Items.Clear();
                    foreach (var (pluginId, name) in families
                        .Where(family => family.Kind.ToString() == draft.Kind)
                        .Select(family => (family.PluginId, Name: PluginFamilyName.Of(family)))
                        .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.PluginId, StringComparer.Ordinal))
                        featureChoice.Items.Add(new ComboBoxItem { Content = name, Tag = pluginId });
                }

                // After a kind change the Id is empty, so unless an item's tag is empty no item
                // matches and the selection is cleared.
                Choose(featureChoice, draft.Id);
            } else if (previous?.Original != draft.Original) {
                // An existing entry's kind and id cannot be changed here, so they are shown only
                // as text, rebuilt when Original changes.
                feature.Content = Forms.Text($"{draft.Original.Key.Kind}: {NameOf(draft.Original.Key.Id)}");
            }

            enabled.IsChecked = draft.Enabled;
            // Assigning only on a difference avoids resetting the text box while the user is
            // typing in it.
            if (version.Text != draft.Version)
                version.Text = draft.Version;
            if (source.Text != draft.Source)
                source.Text = draft.Source;
            Choose(selection, draft.SelectionMode);
        }
        finally {
            syncing = false;
        }

        // Version and source fields stay in the draft when hidden; SaveAsync ignores them for a
        // bundled default.
        exact.IsVisible = draft.SelectionMode == "Explicit";
        if (previous is null || previous.Id != draft.Id)
            ShowSources(draft.Id);
        save.Content = draft.Original is null ? "Add entry" : "Save entry";
        // asking stays set until the dialog returns, so renders that still see ConfirmDiscard do
        // not open another dialog.
        if (draft.ConfirmDiscard && !asking) {
            asking = true;
            _ = AskDiscardAsync();
        }
    }

    private static void Choose(ComboBox box, string value) {
        // Yields null when no tag matches, which clears the box. The Equals check avoids raising
        // SelectionChanged for an unchanged item.
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(each => each.Tag as string == value);
        if (!Equals(box.SelectedItem, item))
            box.SelectedItem = item;
    }

    private void ShowSources(string id) {
        // Only installed candidates of the selected family are offered; with none, the shortcut
        // list is removed.
        var candidates = families.Where(item => item.PluginId == id).SelectMany(item => item.Candidates)
            .Where(item => item.Installed).Select(item => item.Candidate).ToArray();
        if (candidates.Length == 0) {
            sources.Content = null;
            return;
        }

        var stack = Forms.Stack(4, Forms.Text("Installed sources"));
        foreach (var candidate in candidates) {
            // Clicking fills both version and source from that candidate but leaves the selection
            // mode as it is.
            var button = Forms.Button(candidate.Version + " · " + candidate.SourceLocation, "secondary",
                () => Edit(current => current with {
                    Version = candidate.Version, Source = candidate.SourceLocation, Dirty = true
                }), ButtonSize.Small);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(button);
        }
        sources.Content = new ScrollViewer { Content = stack, MaxHeight = 128 };
    }

    /// <summary>
    /// Falls back to the raw id when no family matches.
    /// </summary>
    private string NameOf(string id) => families.FirstOrDefault(family => family.PluginId == id) is { } found
        ? PluginFamilyName.Of(found) : id;

    private void Edit(Func<ProfileEntryDraft, ProfileEntryDraft> change) {
        if (syncing)
            return;
        // The change is applied only when both the profile editor and its entry editor exist;
        // otherwise the state is returned as is.
        views.Update(state => state.ProfileEditor is { EntryEditor: { } current } editor
            ? state with { ProfileEditor = editor with { EntryEditor = change(current) } }
            : state);
    }

    private void ShowError(string message) {
        error.Text = message;
        error.IsVisible = true;
    }

    private async Task SaveAsync() {
        var draft = Draft;
        // Checks run in order: a feature must be chosen, an exact selection needs both fields, and
        // the key must be new. The first failure is shown and stops the save.
        if (string.IsNullOrWhiteSpace(draft.Id)) {
            ShowError(draft.Kind == "Plugin" ? "Choose a plugin." : "Choose an extension.");
            return;
        }

        var exact = draft.SelectionMode == "Explicit";
        if (exact && (string.IsNullOrWhiteSpace(draft.Version) || string.IsNullOrWhiteSpace(draft.Source))) {
            ShowError("An exact selection requires both version and source location.");
            return;
        }

        // Kind is parsed back into FeatureKind, and the id is trimmed before the duplicate check
        // against existingKeys.
        var key = new ProfileEntryKey(Enum.Parse<FeatureKind>(draft.Kind), draft.Id.Trim());
        if (existingKeys.Contains(key)) {
            ShowError("This profile already has an entry for that feature.");
            return;
        }

        // A bundled default carries no version or source, even if some were typed while Explicit
        // was chosen.
        var selection = exact
            ? new CandidateSelection(CandidateSelectionMode.Explicit, draft.Version, draft.Source)
            : new CandidateSelection(CandidateSelectionMode.BundledDefault, null, null);
        await AnswerAsync(new ProfileEntry(key, draft.Enabled, selection));
    }

    /// <summary>
    /// A clean draft may close at once. A dirty one only raises ConfirmDiscard, and the close is
    /// refused until the dialog answers.
    /// </summary>
    private bool GuardDismiss() {
        if (!Draft.Dirty)
            return true;
        Edit(draft => draft with { ConfirmDiscard = true });
        return false;
    }

    private Task CloseAsync() => GuardDismiss() ? AnswerAsync(null) : Task.CompletedTask;

    private async Task AskDiscardAsync() {
        var (confirmed, _) = await ConfirmDialog.AskAsync(
            layer, "Discard entry changes", "Close this editor and discard unsaved changes?", null,
            "Discard", true, null, null, "Cancel");
        // Both flags are reset before acting, so a later close attempt can ask again after the
        // dialog is cancelled.
        asking = false;
        Edit(draft => draft with { ConfirmDiscard = false });
        if (confirmed)
            await AnswerAsync(null);
    }

    private async Task AnswerAsync(ProfileEntry? entry) {
        // Guards against a double call, such as Save and a confirmed discard, so closed runs at
        // most once.
        if (answered)
            return;
        answered = true;
        sheet!.Answered();
        sheet.Close();
        await closed(entry);
    }

}
