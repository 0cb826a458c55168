/*
 * Builds and runs a modal sheet for editing one stored connection or one tensor-engine model.
 * EditAsync constructs the sheet, shows it, loads a draft through the DraftSlot, and then waits on
 * the closed task, which only CloseAsync completes. OpenAsync picks the engine or connection
 * editor according to the stored record, and Render builds one of two layouts: ConnectionTabs with
 * a details section, or a token row with an InferenceSettingsEditor. Save hands off to whichever
 * editor exists, and that editor's CommitCompleted event leads to CommittedAsync. Each closing
 * path ends in CloseAsync, and the finished flag lets its teardown run only once.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.UI.Settings;
using Taldenix.Inference.UI.Settings.Avalonia;
using Serilog;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>
/// The Providers "Edit connection" sheet. It is one column: the connection name, then either the
/// connection settings and its details section, or an engine's token row and settings. Below it is
/// the sheet's action row (Sign out, Remove connection on the left; Cancel, Save on the right).
/// </summary>
public sealed class EditConnectionSheet
{
    private readonly ModalLayer layer;
    private readonly ConnectionService service;
    private readonly ITensorEngines engines;
    private readonly IConnectionDetailsProvider details;
    private readonly SettingsInteractionHost host;
    private readonly NotificationRouter notifications;
    private readonly Sheet sheet;
    private readonly Button save;
    private readonly Button signOut;
    private readonly Button remove;
    private readonly ContentControl body = new();
    private readonly TextBlock message = Forms.Text(string.Empty, "attach-error");
    /// <summary>
    /// Only CloseAsync completes this, and EditAsync awaits it, so the caller resumes after
    /// teardown. RunContinuationsAsynchronously keeps the awaiting code from running inline inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the open draft; UpdateSave and Dirty both read its Current value.
    /// </summary>
    private readonly DraftSlot slot = new();
    private readonly string connectionId;
    private readonly string name;
    private ConnectionTabs? tabs;
    private InferenceSettingsEditor? editor;
    /// <summary>
    /// Render takes a baseline of the name and worker limit, and Dirty compares against it. These
    /// fields are edited outside the editor's own state. savedWorkers stays null for engine drafts,
    /// which matches the null that draft.Connection?.WorkerLimit gives them.
    /// </summary>
    private string savedName = string.Empty;
    private string? savedWorkers;
    /// <summary>
    /// True when the draft has no Connection. It decides both the removal wording and whether
    /// engines or service performs the removal.
    /// </summary>
    private bool engine;
    /// <summary>
    /// Set by the first CloseAsync. OpenAsync also checks it, so it shows no error on a sheet that
    /// was closed while loading.
    /// </summary>
    private bool finished;

    private EditConnectionSheet(ShellContext shell, ConnectionService service, ITensorEngines engines,
        IConnectionDetailsProvider details, string connectionId, string name, SetupIcon icon)
    {
        layer = shell.Get<ModalLayer>();
        this.service = service;
        this.engines = engines;
        this.details = details;
        this.connectionId = connectionId;
        this.name = name;
        notifications = shell.Get<NotificationRouter>();
        host = new SettingsInteractionHost(shell.Get<IExternalBrowser>(), shell.Get<IFolderReveal>(), shell.Get<IClipboardService>());
        message.IsVisible = false;
        save = Forms.Button("Save", "primary", SaveAsync, default, false);
        signOut = Forms.Button("Sign out", "ghost", SignOutAsync);
        signOut.IsVisible = false; // shown only while the open draft has a session
        remove = Forms.Button("Remove connection", "destructive", RemoveAsync);
        remove.IsVisible = false; // shown once the open draft resolves
        DockPanel view = new();
        StackPanel removal = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        removal.Children.Add(signOut);
        removal.Children.Add(remove);
        DockPanel.SetDock(removal, Avalonia.Controls.Dock.Left);
        view.Children.Add(removal);
        view.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { Forms.Button("Cancel", "secondary", Cancel), save },
        });
        // CanDismiss blocks dismissal while changes are unsaved. Dismissed routes a plain
        // dismissal into the same CloseAsync teardown.
        sheet = new Sheet(layer, name, Forms.Stack(16, body, message), null, ConnectionFields.Icon(icon, 24), view,
            "sheet provider-editor", "provider-editor", null, DialogSize.Large)
        {
            CanDismiss = GuardDismiss,
            Dismissed = CloseAsync,
        };
    }

    /// <summary>Shows the sheet and runs until it is dismissed or closed after a save, removal, or sign-out.</summary>
    public static async Task EditAsync(ShellContext shell, ConnectionService service, ITensorEngines engines,
        IConnectionDetailsProvider details, string connectionId, string name, SetupIcon icon)
    {
        EditConnectionSheet sheet = new(shell, service, engines, details, connectionId, name, icon);
        sheet.sheet.Show();
        // The draft loads after Show, so the sheet is already visible while loading; the body
        // stays empty until Render runs.
        await sheet.OpenAsync();
        await sheet.closed.Task;
    }

    private async Task OpenAsync()
    {
        ShowMessage(null);
        ConnectionDraft? draft;
        try
        {
            draft = await slot.OpenAsync(async () =>
            {
                // A stored record with a TensorEngine is edited through engines. Anything else,
                // including a null stored record, goes through service.
                TensorEngineRecord? tensor = (await service.GetStoredAsync(connectionId))?.TensorEngine;
                return tensor != null
                    ? ConnectionDraft.Of(await engines.EditSettingsAsync(connectionId))
                    : ConnectionDraft.Of(await service.EditSettingsAsync(connectionId));
            });
        }
        catch (Exception exception) when (DraftSlot.OpenFailure(exception))
        {
            string cause = ExceptionLogText.Cause(exception);
            Log.Error("Provider settings opening failed {Cause}", cause);
            // Clearing the body leaves no editor, so State is null and Save stays disabled.
            Render(null);
            if (!finished)
            {
                ShowMessage("Close this dialog and reopen the connection after correcting its configuration. Opening its settings failed " + cause);
            }
            return;
        }
        // A null draft from the slot is left unrendered, and the body keeps its previous content.
        if (draft != null)
        {
            Render(draft);
        }
    }

    private void Render(ConnectionDraft? draft)
    {
        // Both references are cleared first, so State reflects only the editor built in this pass.
        tabs = null;
        editor = null;
        if (draft == null)
        {
            body.Content = null;
            signOut.IsVisible = false;
            remove.IsVisible = false;
            UpdateSave();
            return;
        }
        // The baseline is reset on every render, so after sign-out reopens the draft, Dirty
        // compares against the fresh values.
        savedName = draft.Name.Value;
        savedWorkers = draft.Connection?.WorkerLimit.Value;
        signOut.IsVisible = draft.Connection?.CanSignOut ?? false;
        engine = draft.Connection == null;
        remove.Content = engine ? "Remove model" : "Remove connection";
        remove.IsVisible = true;
        StackPanel column = Forms.Stack(16, ConnectionFields.Name(draft.Name, UpdateSave));
        if (draft.Connection is { } connection)
        {
            ConnectionTabs connectionTabs = new(connection.Settings, connection.Manager, host)
            {
                MoreOptionsContent = ConnectionFields.Workers(connection.WorkerLimit, UpdateSave),
            };
            connectionTabs.StateChanged += (_, _) => UpdateSave();
            // The commit outcome is handled fire-and-forget. Saving is reported here, not through
            // SaveAsync's return.
            connectionTabs.CommitCompleted += (_, result) => _ = CommittedAsync(result);
            tabs = connectionTabs;
            column.Children.Add(connectionTabs);
            column.Children.Add(new ConnectionDetailsSection(details, connectionId));
        }
        else
        {
            column.Children.Add(new HuggingFaceTokenRow(engines));
            // The editor's own Save button and heading are hidden because the sheet's action row
            // supplies Save.
            InferenceSettingsEditor setup = new(
                draft.Settings,
                draft.Manager,
                host)
            {
                ShowSaveButton = false,
                ShowHeading = false,
                ShowActionEffects = false,
            };
            setup.StateChanged += (_, _) => UpdateSave();
            setup.CommitCompleted += (_, result) => _ = CommittedAsync(result);
            editor = setup;
            column.Children.Add(setup);
        }
        body.Content = column;
        UpdateSave();
    }

    private SetupEditorState? State => tabs?.State ?? editor?.State;

    /// <summary>
    /// Save is enabled only when the editor reports CanSave and a current draft exists with valid
    /// host fields. With no draft it stays disabled.
    /// </summary>
    private void UpdateSave() => save.IsEnabled = (State?.CanSave ?? false) && slot.Current is { HostFieldsInvalid: false };

    private void ShowMessage(string? text)
    {
        message.Text = text;
        message.IsVisible = text != null;
    }

    /// <summary>
    /// This only starts the save; closing or a message follows from the editor's CommitCompleted
    /// event.
    /// </summary>
    private async Task SaveAsync()
    {
        if (tabs != null)
        {
            await tabs.SaveAsync();
        }
        else if (editor != null)
        {
            await editor.SaveAsync();
        }
    }

    // A committed save closes the sheet; otherwise a duplicate name or a save of unknown outcome
    // is shown and the sheet stays open.
    private async Task CommittedAsync(SetupCommitResult result)
    {
        if (result.State == SetupCommitState.Committed)
        {
            sheet.Answered();
            await CloseAsync();
            return;
        }
        // A duplicate-name issue takes precedence over the uncertain-outcome message. Any other
        // non-committed result leaves the message unchanged.
        SetupIssue? duplicate = result.Issues?.FirstOrDefault(issue => issue.Code == "duplicate-name");
        if (duplicate != null)
        {
            ShowMessage(duplicate.Message);
        }
        else if (result.State == SetupCommitState.Uncertain)
        {
            ShowMessage("The save may not have completed. Close and reopen this connection to see what was stored.");
        }
    }

    private async Task SignOutAsync()
    {
        try
        {
            await service.SignOutAsync(connectionId);
            // Reopening re-renders from the new draft, which also re-evaluates whether Sign out is
            // shown.
            await OpenAsync();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            ShowMessage(exception.Message);
        }
    }

    private async Task RemoveAsync()
    {
        // Item1 carries the confirmation, and declining leaves the sheet open and unchanged.
        if (!(await ConfirmDialog.AskAsync(layer, "Remove " + name + "?",
            engine
                ? "The model is removed from this computer's list. Its downloaded files stay; to free their space, use Delete download first. Sessions that use it pick another model the next time they open."
                : "The connection and its saved sign-in are removed from this computer. Sessions that use it pick another model the next time they open.",
            null, "Remove", destructive: true)).Item1)
        {
            return;
        }
        try
        {
            if (engine)
            {
                await engines.RemoveAsync(connectionId);
            }
            else
            {
                await service.RemoveAsync(connectionId);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            ShowMessage(exception.Message);
            return;
        }
        // The toast is sent only after the sheet has closed.
        sheet.Answered();
        await CloseAsync();
        await notifications.NotifyAsync(new ToastNotification("Removed " + name, string.Empty));
    }

    /// <summary>
    /// Dirty is false when no draft is open. Otherwise it is true when the editor reports unsaved
    /// changes or the name or worker limit differs from the baseline. For example, renaming "Local"
    /// to "Local 2" makes it dirty even when the editor state reports nothing.
    /// </summary>
    private bool Dirty
    {
        get
        {
            ConnectionDraft? draft = slot.Current;
            if (draft == null)
            {
                return false;
            }
            return (State?.HasUnsavedChanges ?? false) || draft.Name.Value != savedName
                || draft.Connection?.WorkerLimit.Value != savedWorkers;
        }
    }

    /// <summary>
    /// Returning false cancels this dismissal. The discard prompt runs without being awaited, and
    /// the sheet closes only if the user confirms.
    /// </summary>
    private bool GuardDismiss()
    {
        if (!Dirty)
        {
            return true;
        }
        _ = AskDiscardAsync();
        return false;
    }

    private async Task AskDiscardAsync()
    {
        if (!(await ConfirmDialog.AskAsync(layer, "Discard connection changes?", "Your unsaved changes to this connection will be lost.", null, "Discard", destructive: true)).Item1)
        {
            return;
        }
        sheet.Answered();
        await CloseAsync();
    }

    /// <summary>
    /// Cancel goes through RequestDismiss, so the unsaved-changes guard applies to it too.
    /// </summary>
    private void Cancel() => sheet.RequestDismiss();

    private async Task CloseAsync()
    {
        if (finished)
        {
            return; // Only the first close tears the sheet down.
        }
        finished = true;
        // The slot is finished before the sheet is closed and before waiters on closed are
        // released.
        await slot.FinishAsync();
        sheet.Close();
        closed.TrySetResult();
    }
}
