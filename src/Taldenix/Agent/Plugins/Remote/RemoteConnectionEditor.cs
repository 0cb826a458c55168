/*
 * Edits one connection draft held by the Harness in a modal sheet, sending every change as a
 * request and redrawing from the draft each reply or change event brings back. ShowAsync
 * subscribes to draft changes, opens the sheet and waits for it to complete; its finally block
 * unsubscribes, stops tracking and asks the Harness to close the draft. Render rebuilds the body
 * from the current draft: a pending interaction first, then one control per field, then the
 * remaining action buttons. Field edits go through SetAsync, actions through RunAsync and saving
 * through SaveAsync, and each failure is shown in one message line instead of closing the sheet.
 * While an interaction is pending, Save and the other actions are disabled.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls; using Taldenix.Agent.Common.UI.Dialogs; using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote; using Taldenix.Agent.Sdk;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Operator editing of one connection draft: the typed control shapes, plus the
/// account interaction's links, codes and actions once the Harness asks for them.
/// </summary>
sealed class RemoteConnectionEditor
{
    /// <summary>
    /// Set as the SecretEdit, with a null Value, of every secret cell in a group's editing copy
    /// until the operator edits that cell.
    /// </summary>
    private const string KeepSecret = "keep";

    private readonly RemoteControl control;
    private readonly IExternalBrowser browser;
    /// <summary>
    /// Cleared and refilled on every Render, while the message line above it persists across
    /// renders.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 8 };
    private readonly TextBlock message = Text(string.Empty, "muted");
    /// <summary>
    /// Replaced by each SetAsync reply and by change events with the same id; its DraftId is named
    /// in every request.
    /// </summary>
    private RemoteConnectionDraft draft;
    private ISheet? sheet;
    /// <summary>
    /// Assigned in ShowAsync before the first Render, which is why Render checks it for null.
    /// </summary>
    private Button save = null!;
    /// <summary>
    /// Becomes true only after a field change succeeds; the discard guard reads it through its
    /// lambda.
    /// </summary>
    private bool edited;
    /// <summary>
    /// Set only by SaveAsync; ShowAsync returns it, so a dismissed sheet yields false.
    /// </summary>
    private bool saved;

    public RemoteConnectionEditor(RemoteControl control, IExternalBrowser browser, RemoteConnectionDraft first)
    {
        this.control = control;
        this.browser = browser;
        draft = first;
    }

    /// <summary>Asks, and stays open, shows a last error, until it saves or the operator cancels.</summary>
    public async Task<bool> ShowAsync(IPluginUi ui)
    {
        // Passing a lambda lets the guard see the value edited has when a dismissal is attempted,
        // not its value now.
        var guard = new RemoteDiscardGuard(ui, "connection", () => edited);

        // Own this draft while the sheet is open, so its changes reach this editor.
        control.TrackDraft(draft.DraftId);
        control.DraftChanged += OnDraftChanged;
        // Must exist before Render runs, because Render sets its IsEnabled.
        save = Button("Save", "primary", SaveAsync);
        Render();
        // The sheet is null until ShowSheetAsync returns, so an earlier click does nothing.
        var cancel = Button("Cancel", "ghost", () => sheet?.RequestDismiss());
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, save },
        };
        try
        {
            sheet = await ui.ShowSheetAsync(new SheetRequest(
                Title: "Connection",
                Content: Stack(8, message, body),
                Footer: buttons,
                CanDismiss: guard.CanDismiss) { Size = DialogSize.Medium }).ConfigureAwait(true);
            // The guard can only be given the sheet once it exists.
            guard.Sheet = sheet;
            // Completes when SaveAsync calls Complete or the sheet is dismissed.
            await sheet.Completion.ConfigureAwait(true);
            return saved;
        }
        finally
        {
            // Runs after a save, a cancel, or an exception thrown while showing the sheet.
            control.DraftChanged -= OnDraftChanged;

            // Closing the sheet closes the draft with the Harness, saved or not.
            control.TrackDraft(null);
            try
            {
                // The reply is ignored; a RemoteErrorException from this close is not caught and
                // leaves ShowAsync.
                _ = await control.SendRequestAsync(
                    "connection.close", new RemoteConnectionDraftRef(draft.DraftId)).ConfigureAwait(true);
            }
            catch (Exception e) when (e is RemoteUnavailableException or TimeoutException)
            {
                // The Harness cannot be reached; there is nothing more to close.
            }
        }
    }

    /// <summary>
    /// Posts to the UI thread so Render and Show touch controls only there.
    /// </summary>
    private void OnDraftChanged(RemoteConnectionDraft changed)
        => Dispatcher.UIThread.Post(() =>
        {
            // The current draft is kept, so the body stays as last rendered beneath the message.
            if (changed is null)
            {
                // The draft was discarded; tell the operator to open it again.
                Show("The connection draft is gone. Open it again.");
            }
            else if (changed.DraftId == draft.DraftId)
            {
                draft = changed;
                Render();
            }
        });

    private void Render()
    {
        body.Children.Clear();
        var interaction = draft.Interaction;
        if (interaction is not null)
        {
            body.Children.Add(Interaction(interaction));
        }

        foreach (var field in draft.Fields)
        {
            // A group field gets the whole row editor; any other field sends its single value and
            // secret edit under its own name.
            body.Children.Add(field.Kind == "group" ? Group(field) : Field(field, (value, edit) => SetAsync(field.Name, value, edit, null)));
        }

        // Account actions live with the interaction's own buttons while one is
        // showing; otherwise they are listed with the fields they ask for, and
        // no action can run over a step that is already open.
        string[] stepActions = [interaction?.ContinueActionId, interaction?.CancelActionId, interaction?.RecheckActionId];
        // For example, with ContinueActionId "a" and actions "a" and "b", only "b" gets a button
        // here, and it is disabled while "a" is pending.
        var actions = draft.Actions
            .Where(action => !stepActions.Contains(action.ActionId))
            .Select(action =>
            {
                var button = Button(action.Label, "ghost", () => RunAsync(action.ActionId));
                button.IsEnabled = interaction is null;
                return (Control)button;
            })
            .ToArray();
        if (actions.Length > 0)
        {
            body.Children.Add(Row(actions));
        }

        if (save is not null)
        {
            // Save stays off until no interaction is pending.
            save.IsEnabled = interaction is null;
        }
    }

    private static Control Field(RemoteConnectionField field, Action<string?, string?> changed)
    {
        switch (field.Kind)
        {
            // Values travel as the strings "true" and "false"; any other stored value shows as
            // unchecked.
            case "boolean":
            {
                var toggle = new ToggleSwitch
                {
                    IsChecked = field.Value == "true",
                    OnContent = field.Label,
                    OffContent = field.Label,
                };
                // Every toggle flip sends a change at once.
                toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true ? "true" : "false", null);
                return toggle;
            }

            case "choice":
            {
                // The Harness owns the option set; an empty list stays disabled
                // until the account has been reached.
                var chosen = field.Choices ?? [];
                var options = new List<(string Label, string Value)>();
                // Each option's label and value are the same string.
                options.AddRange(chosen.Select(choice => (choice, choice)));
                var select = Select(options, field.Value, value => changed(value, null));
                select.IsEnabled = chosen.Count > 0;
                return chosen.Count > 0
                    ? Forms.Field(field.Label, select)
                    : Forms.Field(field.Label, Stack(4, select, Text("Sign in first; the options list once the account is reached.")));
            }

            default:
            {
                var secret = field.Kind == "secret";
                // A secret box starts empty, so a stored secret is never placed in it; the
                // character '\0' turns off masking for plain fields.
                var box = new TextBox { Text = secret ? null : field.Value, PasswordChar = secret ? '•' : '\0' };
                // "Set" marks that a secret is stored without showing it.
                box.PlaceholderText = secret && field.Value is not null ? "Set" : null;
                // Gives the box an accessible name, since its label is a separate control.
                box.SetValue(global::Avalonia.Automation.AutomationProperties.NameProperty, field.Label);

                // A secret is replaced when something is typed and kept while
                // the box is left empty.
                box.LostFocus += (_, _) =>
                {
                    // An empty secret box means keep, so no request is sent.
                    if (secret && string.IsNullOrEmpty(box.Text))
                    {
                        return;
                    }

                    // Unchanged plain text sends nothing.
                    if (!secret && box.Text == field.Value)
                    {
                        return;
                    }

                    // Typed secret text is sent with "replace"; plain text is sent with no secret
                    // edit.
                    changed(box.Text, secret ? "replace" : null);
                };
                return Forms.Field(field.Label, box);
            }
        }
    }

    private StackPanel Group(RemoteConnectionField field)
    {
        // With no rows, only the label and the Add row button are shown.
        var rows = field.Rows ?? [];

        // One editing copy, committed in one Harness round trip per change.
        var values = rows
            .Select(row => row.Select(cell => cell.Kind == "secret"
                ? new RemoteConnectionFieldValue(cell.Name, null, KeepSecret, null)
                : new RemoteConnectionFieldValue(cell.Name, cell.Value, null, null)).ToList())
            .ToList();

        var panel = Stack(6, Text(field.Label, "label"));
        for (var index = 0; index < rows.Count; index++)
        {
            // Copies the loop indices so each closure keeps its own row and cell.
            var row = index;
            var cells = Stack(4);
            for (var position = 0; position < rows[row].Count; position++)
            {
                var cell = position;
                cells.Children.Add(Field(rows[row][cell], (value, edit) =>
                {
                    // The ?? keeps a cell's earlier SecretEdit when the edit brings none; a secret
                    // cell flips from "keep" to "replace" once typed in, and every change sends
                    // the whole copy.
                    values[row][cell] = values[row][cell] with { Value = value, SecretEdit = edit ?? values[row][cell].SecretEdit };
                    _ = SetAsync(field.Name, null, null, values);
                }));
            }

            cells.Children.Add(Button("Remove row", "ghost", () =>
            {
                // Sends a new list without this row and leaves the copy unchanged; removing row 1
                // of rows 0, 1, 2 sends rows 0 and 2.
                var remaining = values.Where((_, at) => at != row).ToList();
                return SetAsync(field.Name, null, null, remaining);
            }, ButtonSize.ExtraSmall));
            panel.Children.Add(ListRow(cells));
        }

        var add = Button("Add row", "secondary", () =>
        {
            // The empty row is added to the copy itself, so if the request fails it remains and
            // goes along with the next change to this group.
            values.Add([]);
            return SetAsync(field.Name, null, null, values);
        }, ButtonSize.Small);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(add);
        return panel;
    }

    private Control Interaction(RemoteInteraction interaction)
    {
        var panel = Stack(6, Text(interaction.Text));
        if (interaction.Code is { } code)
        {
            // Read-only, so the operator can select and copy the code but not change it.
            panel.Children.Add(new TextBox { Text = code, IsReadOnly = true });
        }

        // Only absolute https addresses get an open button; any other link is left out.
        if (Uri.TryCreate(interaction.Uri, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps)
        {
            panel.Children.Add(Button("Open the sign-in page", "ghost", () => browser.OpenAsync(address)));
        }

        if (interaction.CallbackField is { } field)
        {
            var entered = new TextBox { PlaceholderText = "The code the sign-in page shows" };
            // The entered code goes to the Harness as the value of the field the interaction
            // names.
            panel.Children.Add(Row(entered, Button("Use code", "ghost", () => SetAsync(field, entered.Text, null, null))));
        }

        var buttons = new List<Control>();
        if (interaction.ContinueActionId is { } next)
        {
            buttons.Add(Button("Continue", "primary", () => RunAsync(next)));
        }

        if (interaction.RecheckActionId is { } recheck)
        {
            buttons.Add(Button("Check again", "ghost", () => RunAsync(recheck)));
        }

        if (interaction.CancelActionId is { } cancel)
        {
            buttons.Add(Button("Cancel sign-in", "ghost", () => RunAsync(cancel)));
        }
        if (buttons.Count > 0)
        {
            panel.Children.Add(Row(buttons.ToArray()));
        }

        // Save is disabled while this interaction is pending.
        if (interaction.ContinueActionId is not null)
        {
            panel.Children.Add(Text("When the sign-in page says you are signed in, choose Continue. Save is available after that."));
        }
        return ListRow(panel);
    }

    private async Task SetAsync(string name, string? value, string? secretEdit, IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? rows)
    {
        try
        {
            // Sends either one value or the whole group rows and waits for a reply of kind
            // "connection.draft".
            var changed = await control.RequestAsync<RemoteConnectionDraft>(
                "connection.field", new RemoteConnectionFieldSet(draft.DraftId, name, value, secretEdit, rows),
                "connection.draft").ConfigureAwait(true);
            this.draft = changed;
            // Marked only after success, so a failed edit does not make the discard guard ask.
            edited = true;
            // A successful change clears any earlier error.
            Show(null);
            Render();
        }
        catch (Exception e) when (e is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            // A Harness error shows its Shown text; an unreachable Harness or a timeout shows the
            // exception message.
            Show(e is RemoteErrorException host ? host.Shown : e.Message);
        }
    }

    private async Task RunAsync(string actionId)
    {
        try
        {
            var reply = await control.SendRequestAsync(
                "connection.action", new RemoteConnectionActionRun(draft.DraftId, actionId)).ConfigureAwait(true);
            // The draft is not rendered here; the change event redraws it later.
            _ = reply.Expect("ok");

            // The draft comes back when the step settles; until then, progress.
            Show("Waiting for that Harness…");
        }
        catch (Exception e) when (e is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            Show(e is RemoteErrorException host ? host.Shown : e.Message);
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            var reply = await control.SendRequestAsync("connection.save", new RemoteConnectionDraftRef(draft.DraftId)).ConfigureAwait(true);
            _ = reply.Expect("ok");
            saved = true;
            // Completing the sheet lets ShowAsync return true and close the draft.
            sheet?.Complete();
        }
        catch (Exception e) when (e is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            Show(e is RemoteErrorException host ? host.Shown : e.Message);
        }
    }

    private void Show(string? text)
    {
        // Null clears and hides the message line.
        message.Text = text ?? string.Empty;
        message.IsVisible = text is not null;
    }
}
