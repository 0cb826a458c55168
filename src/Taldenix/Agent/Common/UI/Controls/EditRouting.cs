using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Linq;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Routes the platform's Copy, Cut, Paste, Delete, Select All, Undo and Redo at whatever text has
/// the keyboard, so every page's menu command, button and keyboard shortcut is the one an editor in
/// it obeys. An editor is a text box with a caret the user types into, and a transcript a user
/// selects out of, so both sit together in the same window's routes.
/// </summary>
/// <remarks>
/// Editing is served by two control types: <see cref="TextBox"/> owns a private text buffer, so what
/// it does to its own selection is copied to the clipboard by hand, while a
/// <see cref="SelectableTextBlock"/> hands that same selection to whichever of a window's visuals
/// offers selection and takes it back when asked, so it is only ever copied from, through the same
/// bridge into the same clipboard service.
/// </remarks>
public static class EditRouting
{
    /// <summary>
    /// Runs a clipboard or text command on the control that owns the keyboard, and reports whether a
    /// text control had the keyboard at all.
    /// </summary>
    /// <remarks>
    /// Undo, Redo and Delete have no cross-provider implementation, so they act only on an actual
    /// <see cref="TextBox"/>: sent to any other target they are reported unhandled. Copy, Cut, Paste
    /// and Select All go to the nearest control on the ancestor path that answers the contract,
    /// falling back to a selected transcript, and are reported handled once that control accepts them.
    /// </remarks>
    public static bool Run(TopLevel window, EditCommand command)
    {
        // A null window is a caller error, so it throws instead of reporting the command
        // unhandled.
        ArgumentNullException.ThrowIfNull(window);

        IInputElement? focused = window.FocusManager?.GetFocusedElement();
        // A focused text box takes every command, including Undo, Redo and Delete, and always
        // counts as handled, even when it has nothing to act on.
        if (focused is TextBox box)
        {
            RunOn(box, command);
            return true;
        }

        Visual? visual = focused as Visual;
        if (visual is not null)
        {
            IEditCommandTarget? target = TargetOf(visual);
            if (target is not null)
            {
                // Only Copy and Select All are asked of a plain target; Cut and Paste also need it
                // to be an editable target, and anything else falls through to the false below.
                switch (command)
                {
                    case EditCommand.Copy:
                        target.Copy();
                        return true;
                    case EditCommand.SelectAll:
                        target.SelectAll();
                        return true;
                    case EditCommand.Cut when target is ITextEditTarget editable:
                        editable.Cut();
                        return true;
                    case EditCommand.Paste when target is ITextEditTarget editable:
                        editable.Paste();
                        return true;
                }

                // A target that declines the command ends the walk, so a transcript selection
                // elsewhere in the window cannot answer in its place.
                return false;
            }
        }

        if (command == EditCommand.Copy)
        {
            // Copy with no focused target falls back to whichever scope the window has text
            // selected in, wherever focus sits.
            TextSelectionScope? selected = TextSelection.CurrentScope(window);
            if (selected is null)
            {
                return false;
            }

            selected.Copy();
            return true;
        }

        if (command == EditCommand.SelectAll)
        {
            // Select All first prefers a selection scope that encloses the focused element itself.
            TextSelectionScope? content = visual?.GetSelfAndVisualAncestors().OfType<TextSelectionScope>().FirstOrDefault();
            if (content is not null)
            {
                content.SelectAll();
                return true;
            }

            TextSelectionScope? selected = TextSelection.CurrentScope(window);
            // A selected scope outside the open dialog is left alone, so Select All cannot reach
            // into content hidden behind a modal.
            if (selected is not null && FocusedLayer(window).IsVisualAncestorOf(selected))
            {
                selected.SelectAll();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the nearest clipboard and selection target on a focused element's own ancestors,
    /// innermost first: the control that was actually given the command by having the keyboard.
    /// </summary>
    /// <remarks>
    /// A text box is skipped so its platform edit commands handle it themselves. A selection scope
    /// is left to the selected text at the foot of the walk, so that focus moving onto a button
    /// cannot carry Copy away from an area the user selected.
    /// </remarks>
    internal static IEditCommandTarget? TargetOf(Visual visual)
    {
        // Selection scopes are skipped here so that Run's fallback handles them by what is
        // selected rather than by where focus sits.
        return visual.GetSelfAndVisualAncestors()
            .OfType<IEditCommandTarget>()
            .FirstOrDefault(found => found is not TextSelectionScope);
    }

    internal static PlatformHotkeyConfiguration? Keys => Application.Current?.PlatformSettings?.HotkeyConfiguration;

    internal static void Install()
    {
        // Tunnelling sees the key before any control on the path, so the text box and target
        // checks in KeyDown run before a child could mark the event handled.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(KeyDown, RoutingStrategies.Tunnel);
        // These handlers take over the clipboard write for every text box and selectable block in
        // any window.
        TextBox.CopyingToClipboardEvent.AddClassHandler<TopLevel>((_, e) => CopyFromBox(e, cut: false));
        TextBox.CuttingToClipboardEvent.AddClassHandler<TopLevel>((_, e) => CopyFromBox(e, cut: true));
        SelectableTextBlock.CopyingToClipboardEvent.AddClassHandler<TopLevel>(CopyFromBlock);
    }

    static void RunOn(TextBox box, EditCommand command)
    {
        switch (command)
        {
            case EditCommand.Undo:
                box.Undo();
                break;
            case EditCommand.Redo:
                box.Redo();
                break;
            case EditCommand.Cut:
                box.Cut();
                break;
            case EditCommand.Copy:
                box.Copy();
                break;
            case EditCommand.Paste:
                box.Paste();
                break;
            case EditCommand.Delete:
                // Delete removes only the selection; with nothing selected it changes nothing.
                box.SelectedText = string.Empty;
                break;
            case EditCommand.SelectAll:
                box.SelectAll();
                break;
        }
    }

    /// <summary>
    /// The visual a command's text should be asked for: the topmost modal layer when a dialog is open,
    /// otherwise the window itself.
    /// </summary>
    static Visual FocusedLayer(TopLevel window)
    {
        // Falls back to the window itself when there is no modal layer, or when the layer has no
        // dialog open.
        return window.GetVisualDescendants().OfType<ModalLayer>().FirstOrDefault()?.TopDialog ?? (Visual)window;
    }

    /// <summary>
    /// Handles a text-editing shortcut for every text entry, under the platform's own key gestures for it.
    /// </summary>
    /// <remarks>
    /// A <see cref="TextBox"/> is left out deliberately: its own platform key binding runs the same
    /// command and marks the event handled first, so doing it here too would paste and mutate twice.
    /// </remarks>
    static void KeyDown(TopLevel window, KeyEventArgs e)
    {
        // Without platform hotkey settings no gesture can be matched, so the key is left to other
        // handlers.
        if (e.Handled || Keys is not { } keys)
        {
            return;
        }

        EditCommand command;
        if (keys.Copy.Any(gesture => gesture.Matches(e)))
        {
            command = EditCommand.Copy;
        }
        else if (keys.SelectAll.Any(gesture => gesture.Matches(e)))
        {
            command = EditCommand.SelectAll;
        }
        else
        {
            return;
        }

        // Focus inside a text box or a non-scope target is left alone, because that control's own
        // bindings already run the command, and running it here as well would do it twice.
        if (window.FocusManager?.GetFocusedElement() is Visual focused &&
            focused.GetSelfAndVisualAncestors().Any(element =>
                (element is TextBox) ||
                (element is IEditCommandTarget target && target is not TextSelectionScope)))
        {
            return;
        }

        Run(window, command);
        // The key is marked handled even when Run found nothing, so the gesture does not reach any
        // other handler.
        e.Handled = true;
    }

    /// <summary>
    /// Copies from a selected text box to the clipboard, and empties the selection when the command
    /// was Cut, always owning the clipboard handshake so the framework's own copy never doubles.
    /// </summary>
    static void CopyFromBox(RoutedEventArgs e, bool cut)
    {
        if (e.Source is not TextBox box)
        {
            return;
        }

        // The event is marked handled before the password check, so a masked box's text never
        // reaches the framework's own copy either.
        e.Handled = true;
        if (box.PasswordChar != default)
        {
            return;
        }

        // The copy is not awaited, so the handler returns while the clipboard write is still under
        // way.
        _ = CopyAsync(box, box.SelectedText, cut);
    }

    static async Task CopyAsync(TextBox box, string? text, bool cut)
    {
        // The selection is cleared only after the clipboard accepts the text, so a Cut that fails
        // to copy loses nothing.
        if (await TextCopy.RequestAsync(box, text) && cut)
        {
            box.SelectedText = string.Empty;
        }
    }

    /// <summary>
    /// Hands a block's own selected text to the scope the window has selected across, and falls back
    /// to the block only when nothing has been selected across at all.
    /// </summary>
    static void CopyFromBlock(TopLevel window, RoutedEventArgs e)
    {
        if (e.Source is not SelectableTextBlock block)
        {
            return;
        }

        e.Handled = true;
        // A selection across the window wins over the block's own selection, so one Copy takes the
        // whole range the user selected.
        if (TextSelection.CurrentScope(window) is { } scope)
        {
            scope.Copy();
            return;
        }

        _ = TextCopy.RequestAsync(block, block.SelectedText);
    }
}
