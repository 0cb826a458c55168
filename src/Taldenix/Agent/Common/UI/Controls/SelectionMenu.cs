/*
 * Builds three context menus that are created once and shared between controls, so none of them
 * holds a fixed target. Each Opening handler finds the control the menu was opened on and stores
 * what it resolved in variables that the click handlers capture. It also refreshes shortcut labels
 * and sets which items are enabled, and clicks then act on whatever the last opening found. The
 * text menu prefers an EditRouting target and falls back to selection scopes, the editing menu
 * prefers an enclosing TextBox over an ITextEditTarget, and the terminal menu uses the nearest
 * TerminalView.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using TerminalView = Taldenix.Agent.Common.UI.Terminal.TerminalView;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Shared context menus: a selection-only menu for selectable text, an editing menu for
/// text boxes and editable views, and a menu for the terminal view.
/// </summary>
public static class SelectionMenu
{
    // Each menu is created on first use and shared afterwards.
    private static MenuFlyout? text, textBox, terminal;

    public static MenuFlyout Text => text ??= CreateText();

    public static MenuFlyout TextBox => textBox ??= CreateTextBox();

    public static MenuFlyout Terminal => terminal ??= CreateTerminal();

    private static MenuFlyout CreateText()
    {
        var copy = new MenuItem { Header = "Copy" };
        var selectAll = new MenuItem { Header = "Select All" };
        MenuFlyout? menu = null;
        // Set on each opening and read by the click handlers, so a click acts on the control the
        // menu was last opened for.
        IEditCommandTarget? target = null;
        TopLevel? host = null;
        var nearest = default(TextSelectionScope);
        menu = new MenuFlyout { Items = { copy, selectAll } };
        menu.Opening += (_, _) =>
        {
            var c = menu.Target;
            target = c is null ? null : EditRouting.TargetOf(c);
            host = c is null ? null : TopLevel.GetTopLevel(c);
            // Select All uses this nearest scope at or above the clicked control, while Copy asks
            // the window for its current scope, so the two can act on different scopes.
            nearest = c?.GetSelfAndVisualAncestors().OfType<TextSelectionScope>().FirstOrDefault();
            var keys = EditRouting.Keys;
            // Only the first bound gesture is shown; with no bindings or an empty list the item
            // shows none.
            copy.InputGesture = keys?.Copy.FirstOrDefault();
            selectAll.InputGesture = keys?.SelectAll.FirstOrDefault();
            // Without an edit target, Copy is enabled only when the window reports a current
            // selection scope.
            copy.IsEnabled = target is null ? host is not null && TextSelection.CurrentScope(host) is not null : target.CanCopy;
            selectAll.IsEnabled = target is not null || nearest is not null;
        };
        copy.Click += (_, _) =>
        {
            if (target is not null) target.Copy();
            else if (host is not null) TextSelection.CurrentScope(host)?.Copy();
        };
        selectAll.Click += (_, _) =>
        {
            if (target is not null) target.SelectAll();
            else nearest?.SelectAll();
        };
        return menu;
    }

    private static MenuFlyout CreateTextBox()
    {
        var cut = new MenuItem { Header = "Cut" };
        var copy = new MenuItem { Header = "Copy" };
        var paste = new MenuItem { Header = "Paste" };
        var selectAll = new MenuItem { Header = "Select All" };
        MenuFlyout? menu = null;
        TextBox? box = null;
        ITextEditTarget? editable = null;
        menu = new MenuFlyout { Items = { cut, copy, paste, selectAll } };
        menu.Opening += (_, _) =>
        {
            var c = menu.Target;
            // Searching ancestors lets a click on a part inside a TextBox still resolve to the box
            // itself.
            box = c?.GetSelfAndVisualAncestors().OfType<TextBox>().FirstOrDefault();
            // Only the clicked control itself is checked for ITextEditTarget, and only when no
            // TextBox encloses it.
            editable = box is null ? c as ITextEditTarget : null;
            // Gestures are read on each opening, so rebinds show immediately
            var keys = EditRouting.Keys;
            cut.InputGesture = keys?.Cut.FirstOrDefault();
            copy.InputGesture = keys?.Copy.FirstOrDefault();
            paste.InputGesture = keys?.Paste.FirstOrDefault();
            selectAll.InputGesture = keys?.SelectAll.FirstOrDefault();
            // Enabled states come from the TextBox when present, otherwise from the editable
            // target; password boxes never allow cut or copy.
            bool sensitive = box is not null && box.PasswordChar != default;
            // For example, a password box with selected text gets Cut and Copy disabled while
            // Paste still follows CanPaste; with neither a box nor an editable target, every item
            // is disabled.
            cut.IsEnabled = !sensitive && (box?.CanCut ?? editable?.CanCut ?? false);
            copy.IsEnabled = !sensitive && (box?.CanCopy ?? editable?.CanCopy ?? false);
            paste.IsEnabled = box?.CanPaste ?? editable?.CanPaste ?? false;
            selectAll.IsEnabled = box is not null || editable is not null;
        };
        cut.Click += (_, _) => { if (box is not null) box.Cut(); else editable?.Cut(); };
        copy.Click += (_, _) => { if (box is not null) box.Copy(); else editable?.Copy(); };
        paste.Click += (_, _) => { if (box is not null) box.Paste(); else editable?.Paste(); };
        selectAll.Click += (_, _) => { if (box is not null) box.SelectAll(); else editable?.SelectAll(); };
        return menu;
    }

    private static MenuFlyout CreateTerminal()
    {
        var copy = new MenuItem { Header = "Copy" };
        var paste = new MenuItem { Header = "Paste" };
        var selectAll = new MenuItem { Header = "Select All" };
        var menu = new MenuFlyout { Items = { copy, paste, selectAll } };
        TerminalView? view = null;
        menu.Opening += (_, _) =>
        {
            view = menu.Target?.GetSelfAndVisualAncestors()
                .OfType<TerminalView>()
                .FirstOrDefault();
            copy.InputGesture = view?.Keys.Copy;
            paste.InputGesture = view?.Keys.Paste;
            selectAll.InputGesture = view?.Keys.SelectAll;
            // Comparing with true turns a missing view into a disabled item.
            copy.IsEnabled = view?.CanCopy == true;
            // Paste and Select All need only a TerminalView, whatever it holds.
            paste.IsEnabled = selectAll.IsEnabled = view is not null;
        };
        copy.Click += (_, _) => view?.Copy();
        paste.Click += (_, _) => view?.Paste();
        selectAll.Click += (_, _) => view?.SelectAll();
        return menu;
    }
}
