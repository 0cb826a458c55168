/*
 * Edits one plugin feature profile in a modal sheet, keeping the working copy in the shared view
 * state's ProfileEditor draft rather than in fields. Each user action goes through Change, which
 * rewrites that draft through views.Update. The subscription in Owners then leads to ReadAsync
 * taking a Shown snapshot, and Render brings the controls, the entry rows and the child entry
 * editor in line with it. The entry editor is opened only from Render, and its result comes back
 * through EntryClosedAsync. Saving, cancelling and confirmed discards end in AnswerAsync, which
 * closes the sheet and reports to the closed callback.
 */
using System.Collections.Immutable;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>Lazy owner for the standalone profile sheet and its independent entry child.</summary>
public sealed class PluginProfileEditor : Watching<PluginProfileEditor.Shown>
{
    private readonly ModalLayer layer;
    private readonly IPluginManager manager;
    private readonly PluginManagementViews views;
    private readonly IReadOnlyList<PluginFamilySnapshot> families;
    /// <summary>
    /// Receives true after a successful save and false after a cancel or a confirmed discard.
    /// </summary>
    private readonly Func<bool, Task> closed;
    /// <summary>
    /// Rows are keyed by entry key. When an entry with the same key changes, only the summary text
    /// in the row's first child is rewritten, so the Edit and Remove buttons keep the key they
    /// captured.
    /// </summary>
    private readonly KeyedViews<ProfileEntryKey, ProfileEntry, WrapPanel> rows;
    private readonly TextBox name = new();
    private readonly Button save;
    private readonly TextBlock none = Forms.Text("No entries. Omitted families remain unchanged when this profile is applied.");
    private readonly StackPanel entries = Forms.Stack(4);
    private readonly TextBlock error = Forms.Text(string.Empty, "error");
    private Sheet? sheet;
    private PluginProfileEntryEditor? entryEditor;
    /// <summary>
    /// busy disables saving while a save runs. asking stops a second discard dialog while
    /// ConfirmDiscard stays true across renders. answered lets the closing sequence run at most
    /// once.
    /// </summary>
    private bool busy, asking, answered, syncing;

    private PluginProfileEditor(ModalLayer layer, IPluginManager manager, PluginManagementViews views, IReadOnlyList<PluginFamilySnapshot> families, Func<bool, Task> closed)
    {
        this.layer = layer; this.manager = manager; this.views = views; this.families = families; this.closed = closed;
        rows = new KeyedViews<ProfileEntryKey, ProfileEntry, WrapPanel>(static entry => entry.Key, Row, static (row, entry) =>
        {
            ((TextBlock)((Panel)row).Children[0]).Text = Describe(entry);
        });
        name.TextChanged += (_, _) =>
        {
            // TextChanged is raised after the change is posted, so Render's write-back arrives here
            // too, as a text equal to the draft's name; any other edit, even one back to the
            // original text, marks the draft dirty.
            if (!syncing && (name.Text ?? string.Empty) != Draft.Name)
                Change(draft => draft with
                {
                    Name = name.Text ?? string.Empty,
                    Dirty = true
                });
        };
        save = Forms.Button("Save profile", "primary", SaveAsync);
        error.IsVisible = false;
        Button add = Forms.Button("Add entry", "secondary", () => Change(draft => draft with { EntryEditor = ProfileEntryDraft.For(null) }));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        Content = Forms.Stack(10,
            Forms.Field("Profile name", name),
            Forms.Heading("Entries", 3),
            none,
            entries,
            add,
            error);
    }

    /// <summary>
    /// Falls back to an empty draft when the state holds none; Change leaves the state untouched in
    /// that case.
    /// </summary>
    private ProfileDraft Draft => views.State.ProfileEditor ?? new ProfileDraft();

    /// <summary>Opens the lockable profile sheet with runtime family identity.</summary>
    public static PluginProfileEditor Open(ModalLayer layer, IPluginManager manager, PluginManagementViews views,
        IReadOnlyList<PluginFamilySnapshot> families, Func<bool, Task> closed)
    {
        PluginProfileEditor editor = new(layer, manager, views, families, closed);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Forms.Button("Cancel", "secondary", editor.DismissAsync));
        actions.Children.Add(editor.save);
        // The title depends on whether the draft has an Original profile. CanDismiss routes
        // outside dismissals through GuardDismiss so that a dirty draft asks before closing.
        editor.sheet = new Sheet(layer, editor.Draft.Original is null ? "New profile" : "Edit profile", editor,
            null, null, actions, "sheet", "profile-editor")
        {
            CanDismiss = editor.GuardDismiss,
            Dismissed = () => editor.closed(false)
        };
        editor.sheet.Show();
        return editor;
    }

    /// <summary>Closes every profile surface owned by this editor.</summary>
    public void Close()
    {
        // Set before closing so that a later AnswerAsync returns early and the closed callback is
        // not invoked.
        answered = true;
        entryEditor?.Close();
        sheet!.Answered();
        sheet.Close();
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(views.SubscribeChangesAsync)];

    /// <summary>Reads draft and entry-child identity for one render snapshot.</summary>
    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        ProfileDraft draft = Draft;
        // Savable is false while a save is running or while the draft is unchanged.
        return Task.FromResult(new Shown(draft.Name, draft.Original is null, !busy && draft.Dirty,
            new ShownList<ProfileEntry>(draft.Entries), draft.EntryEditor is not null, draft.EntryEditor?.Original,
            draft.ConfirmDiscard));
    }

    /// <summary>Applies profile entries and lazily opens or closes the entry editor.</summary>
    protected override void Render(Shown previous, Shown current)
    {
        if (name.Text != current.Name)
        {
            // Setting the text raises TextChanged; the handler takes a text equal to the draft's
            // name for that echo, so it neither writes the name back nor marks the draft dirty.
            syncing = true;
            name.Text = current.Name;
            syncing = false;
        }

        save.Content = current.Creates ? "Create profile" : "Save profile";
        save.IsEnabled = current.Savable;
        none.IsVisible = current.Entries.Count == 0;
        rows.Apply(entries.Children, current.Entries);
        if (current.EntryEditorOpen && entryEditor is null)
        {
            // The child editor must not reuse a key already in the profile, except the key of the
            // entry being edited. For entries A, B and C with B being edited, the used keys are A
            // and C.
            List<ProfileEntryKey> used = new();
            used.AddRange(current.Entries.Where(item => current.Editing is null || item.Key != current.Editing.Key).Select(item => item.Key));
            IReadOnlyList<ProfileEntryKey> usedKeys = used;
            entryEditor = PluginProfileEntryEditor.Open(layer, views, families, usedKeys, EntryClosedAsync);
        }
        else if (!current.EntryEditorOpen && entryEditor is not null)
        {
            entryEditor.Close(); entryEditor = null;
        }
        // The dialog is started without awaiting it; asking keeps later renders from opening
        // another one.
        if (current.ConfirmDiscard && !asking) { asking = true; AskDiscardAsync(); }
    }

    private WrapPanel Row(ProfileEntry entry)
    {
        TextBlock summary = Forms.Text(Describe(entry));
        ProfileEntryKey key = entry.Key;
        // The entry is looked up by key when the button is clicked, so the editor opens its latest
        // version. If the entry is no longer present, the draft is returned unchanged.
        Button edit = Forms.Button("Edit", "ghost", () => Change(value =>
            ((ProfileEntry?)value.Entries.FirstOrDefault(item => item.Key == key)) is { } current
                ? value with { EntryEditor = ProfileEntryDraft.For(current) }
                : value), ButtonSize.Compact);
        AutomationProperties.SetName(edit, $"Edit {key.Id}");
        Button remove = Forms.Button("Remove", "ghost", () => Change(value =>
        {
            return value with { Entries = value.Entries.RemoveAll(item => item.Key == key), Dirty = true };
        }), ButtonSize.Compact);
        AutomationProperties.SetName(remove, $"Remove {key.Id}");
        return Forms.Row(summary, edit, remove);
    }

    private static string Describe(ProfileEntry entry) =>
        $"{entry.Key.Kind}: {entry.Key.Id} · {(entry.RequestedEnabled ? "enabled" : "disabled")}";

    private void Change(Func<ProfileDraft, ProfileDraft> change)
    {
        // Changes apply only while the state holds a profile draft.
        views.Update(state => state.ProfileEditor is { } current ? state with { ProfileEditor = change(current) } : state);
    }
    private void ShowError(string? message)
    {
        error.Text = message ?? string.Empty;
        error.IsVisible = message is not null;
    }

    private Task EntryClosedAsync(ProfileEntry? entry)
    {
        // The child has closed itself, so the reference is dropped before Render could call Close
        // on it again.
        entryEditor = null;
        // A null entry means the child was cancelled; only the EntryEditor draft is cleared.
        if (entry is null) { Change(draft => draft with { EntryEditor = null }); return Task.CompletedTask; }
        ProfileDraft draft = Draft;
        ProfileEntry? editing = draft.EntryEditor?.Original;
        // Position of the entry being edited, or -1 when a new entry is being added.
        int index = editing is null ? -1 : draft.Entries.IndexOf(draft.Entries.FirstOrDefault(item => item.Key == editing.Key));
        // The duplicate check skips the edited position. When editing the entry at index 2, a
        // result whose key matches the entry at index 0 is rejected, the child closes, and the
        // entries stay as they were.
        if (draft.Entries.Where((_, position) => position != index).Any(item => item.Key == entry.Key))
        {
            ShowError("This profile already has an entry for that feature.");
            Change(value => value with { EntryEditor = null });
            return Task.CompletedTask;
        }
        ShowError(null);
        // A new entry is appended; an edited one replaces its old position, keeping the order.
        Change(value => value with
        {
            Entries = index < 0 ? value.Entries.Add(entry) : value.Entries.SetItem(index, entry),
            Dirty = true,
            EntryEditor = null
        });
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        ProfileDraft draft = Draft;
        // A blank or whitespace-only name is reported without calling the manager.
        if (string.IsNullOrWhiteSpace(draft.Name)) { ShowError("Enter a profile name."); return; }
        // Refresh is called before the first await so that the save button is already disabled
        // during the call.
        busy = true; ShowError(null); Refresh();
        try
        {
            FeatureProfile? existing = draft.Original;
            if (existing is null)
                await manager.CreateProfileAsync(new ProfileCreate(draft.Name.Trim(),
                    draft.Entries.AsSpan().ToArray()));
            else await manager.UpdateProfileAsync(new ProfileUpdate(existing.Id, existing.Revision)
            {
                Name = draft.Name.Trim(),
                Upserts = draft.Entries.Where(item => !existing.Entries.Contains(item)).ToArray(),
                Removals = existing.Entries.Where(item => draft.Entries.All(current => current.Key != item.Key)).Select(item => item.Key).ToArray()
            });
            // Only reached when the create or update call did not throw.
            await AnswerAsync(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ShowError(exception.Message);
        }
        finally
        {
            // Runs after failures too, so the save button is enabled again after an error.
            busy = false;
            Refresh();
        }
    }
    private bool GuardDismiss()
    {
        // A clean draft closes at once. A dirty one sets ConfirmDiscard, which Render turns into
        // the confirmation dialog, and the close is refused for now.
        if (!Draft.Dirty) return true;
        Change(draft => draft with { ConfirmDiscard = true });
        return false;
    }
    private Task DismissAsync() => GuardDismiss() ? AnswerAsync(false) : Task.CompletedTask;
    private async Task AskDiscardAsync()
    {
        (bool discard, _) = await ConfirmDialog.AskAsync(layer, "Discard profile changes",
            "Close this editor and discard unsaved changes?", confirmation: "Discard", destructive: true);
        asking = false;
        // ConfirmDiscard is cleared whatever the answer, so a later dismissal can ask again.
        Change(draft => draft with { ConfirmDiscard = false });
        if (discard) await AnswerAsync(false);
    }
    private async Task AnswerAsync(bool saved)
    {
        // Save success, a confirmed discard, Cancel and Close can overlap; the flag lets only the
        // first one close the sheet and call the callback.
        if (answered) return;
        answered = true;
        sheet!.Answered();
        sheet.Close();
        await closed(saved);
    }

    /// <summary>Stable profile editor snapshot.</summary>
    public sealed record Shown(string Name, bool Creates, bool Savable, ShownList<ProfileEntry> Entries,
        bool EntryEditorOpen, ProfileEntry? Editing, bool ConfirmDiscard);
}
