/*
 * Asks for the reason a task is blocked through a narrow sheet with one text box and Cancel and
 * Block buttons. Block stays disabled until the box holds non-blank text. The sheet is shown, and
 * then the method waits on its completion. Enter or Block stores the trimmed text and completes
 * the sheet, while Cancel disposes it. The stored text is returned only when the completion result
 * is true, and null otherwise.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

namespace Taldenix.Todo;

/// <summary>The one-field sheet for what stands in the way of a block.</summary>
internal static class BlockReasonSheet
{
    /// <summary>Shows the sheet and returns the answer, trimmed — <see langword="null"/> on cancel.</summary>
    internal static async Task<string?> AskAsync(IPluginUi ui, TodoItem task, CancellationToken cancellationToken)
    {
        var box = new TextBox { PlaceholderText = "Reason" };
        AutomationProperties.SetName(box, "Block reason");

        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("secondary");
        // Starts disabled because the box starts empty; the TextChanged handler turns it on once
        // trimmed text is non-empty.
        var block = new Button { Content = "Block", IsEnabled = false };
        block.Classes.Add("primary");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(block);

        // Shared with the Close and Cancel closures; it stays null until ShowSheetAsync returns,
        // so input arriving before then is ignored.
        ISheet? sheet = null;
        string? answer = null;

        void Close()
        {
            // Whitespace-only text such as "   " trims to length 0 and leaves the sheet open.
            if ((box.Text?.Trim() ?? string.Empty).Length == 0 || sheet is null) return;
            answer = box.Text?.Trim() ?? string.Empty;
            sheet.Complete();
        }

        box.TextChanged += (_, _) => block.IsEnabled = (box.Text?.Trim() ?? string.Empty).Length > 0;
        // Handled is set so the Enter key press goes no further than this box.
        box.KeyDown += (_, args) => { if (args.Key == Key.Enter) { args.Handled = true; Close(); } };
        block.Click += (_, _) => Close();
        cancel.Click += async (_, _) => { if (sheet is not null) await sheet.DisposeAsync().ConfigureAwait(true); };

        sheet = await ui.ShowSheetAsync(new SheetRequest(
            "Block task", box, buttons, task.Text, () => (box.Text?.Trim() ?? string.Empty).Length == 0) { Size = DialogSize.Narrow }, cancellationToken).ConfigureAwait(true);
        // Focus is given only after the sheet is shown, so typing lands in the box.
        box.Focus();
        return await sheet.Completion.ConfigureAwait(true) ? answer : null;
    }
}
