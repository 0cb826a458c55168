/*
 * Shows a document in a modal sheet, either read-only or editable with a save callback, and
 * returns a task that completes when the sheet closes. In each method, the close, save or dismiss
 * paths all complete the same TaskCompletionSource, and TrySetResult makes a repeated completion
 * harmless. The editor detects changes by comparing the current text with the original. Cancelling
 * or dismissing with changes asks for confirmation first, and a save that throws an IO or access
 * error keeps the sheet open.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// Sheets for showing a document read-only, or for editing one and handing the text to a save
/// callback. Closing the editor with unsaved changes asks before they are discarded.
/// </summary>
public static class BaseDocumentEditor
{
    public static Task ViewAsync(ModalLayer layer, string title, string text)
    {
        // Continuations run asynchronously, so awaiting callers do not resume inside the button or
        // dismiss handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var viewing = new TextBox { Text = text, IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 520 };
        viewing.Classes.Add("code");
        AutomationProperties.SetName(viewing, title);

        // Declared before the button so the click lambda can capture it. It is assigned before
        // Show, so the sheet exists by the time a click can happen.
        Sheet? sheet = null;
        var close = Forms.Button("Close", "secondary",
            () => { sheet!.Answered(); sheet.Close(); closed.TrySetResult(); });
        close.HorizontalAlignment = HorizontalAlignment.Right;
        sheet = new Sheet(layer, title, viewing, description: null, footer: close, kind: "sheet", targetName: "base-document-editor")
        {
            Dismissed = () => { closed.TrySetResult(); return Task.CompletedTask; }
        };
        sheet.Show();
        return closed.Task;
    }

    public static Task EditAsync(ModalLayer layer, string title, string note, string text, Func<string, Task> save)
    {
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var editor = new TextBox { Text = text, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 520 };

        // Compares against the original text, so typing and then restoring the original counts as
        // unchanged; a null Text counts as empty.
        bool Changed() => (editor.Text ?? string.Empty) != text;

        editor.Classes.Add("code");
        AutomationProperties.SetName(editor, title);

        Sheet? sheet = null;
        var actions = new List<Button>();
        async Task AskToCloseAsync()
        {
            // Only the first item of the answer is checked. When it is true the sheet closes;
            // otherwise the editor stays open with its text intact.
            var answer = await ConfirmDialog.AskAsync(layer, "Discard your changes?", "Your unsaved changes will be lost.", null, "Discard", true);
            if (answer.Item1) Finish();
        }
        void Finish() { sheet!.Answered(); sheet.Close(); closed.TrySetResult(); }

        // Both buttons are disabled while the action runs, so Save cannot be pressed twice. IO and
        // access errors return without finishing, leaving the sheet open for another try. Other
        // exceptions propagate and also leave it open, and Finish runs only after the action
        // succeeds.
        async Task Invoke(Func<Task> action)
        {
            foreach (var item in actions) item.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return;
            }
            finally { foreach (var item in actions) item.IsEnabled = true; }
            Finish();
        }

        var cancel = Forms.Button("Cancel", "secondary", () =>
        {
            if (Changed()) return AskToCloseAsync();
            Finish();
            return Task.CompletedTask;
        });
        var saveButton = Forms.Button("Save", "primary", () => Invoke(() => save(editor.Text ?? string.Empty)));
        actions.Add(cancel); actions.Add(saveButton);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(cancel); footer.Children.Add(saveButton);

        sheet = new Sheet(layer, title, editor, description: note, footer: footer, kind: "sheet", targetName: "base-document-editor")
        {
            CanDismiss = () => !Changed() || (AskToCloseAsync(), false).Item2,
            Dismissed = () => { closed.TrySetResult(); return Task.CompletedTask; }
        };
        sheet.Show();
        return closed.Task;
    }
}
