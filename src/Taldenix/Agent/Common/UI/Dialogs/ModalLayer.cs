using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>
/// The layer that holds open modal dialogs above the window.
/// </summary>
/// <remarks>
/// Each dialog sits on a backdrop; a press on the backdrop dismisses the dialog as its cancel answer.
/// The backdrop only acts when it is the press's own _SOURCE_ -- a press on a dialog's control never
/// marks its ancestors, so selecting dialog text or pressing a button cannot dismiss.
/// </remarks>
public sealed class ModalLayer : Panel
{
    /// <summary>
    /// Kept in opening order: the last entry is the topmost dialog, which Escape and TopDialog act
    /// on.
    /// </summary>
    private readonly List<(Border Backdrop, IModal Dialog)> open = [];

    public ModalLayer()
    {
        // The empty layer lets pointer input through to the window; it only catches input while a
        // dialog is open.
        IsHitTestVisible = false;
        Classes.Add("modal-layer");
    }

    /// <summary>Open a modal dialog; its view is centred over the window.</summary>
    public void Show(IModal dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        if (TopLevel.GetTopLevel(this) is { } window)
        {
            // Any text selection in the window is cleared before the dialog takes over the input.
            TextSelection.ClearWindow(window);
        }
        var backdrop = new Border { Padding = new Thickness(dialog.FillsWindow ? 0 : 24) };
        backdrop.Classes.Add("modal-backdrop");
        backdrop.PointerPressed += (_, args) =>
        {
            // Only a press whose source is the backdrop itself dismisses; presses inside the
            // dialog carry their own control as source.
            if (ReferenceEquals(args.Source, backdrop))
            {
                dialog.RequestDismiss();
            }
        };
        var content = dialog.View;
        content.HorizontalAlignment = dialog.FillsWindow
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Center;
        content.VerticalAlignment = dialog.FillsWindow
            ? VerticalAlignment.Stretch
            : VerticalAlignment.Center;
        backdrop.Child = new TextSelectionScope { Child = content };
        // Focus goes to the dialog once it is in the tree, so the keyboard reaches it.
        content.AttachedToVisualTree += (_, _) => content?.Focus();
        open.Add((backdrop, dialog));
        Children.Add(backdrop);
        IsHitTestVisible = true;
    }

    /// <summary>
    /// Limit each dialog's width to what the layer and its margins leave it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var (backdrop, dialog) in open)
        {
            // A dialog that fills the window supplies its own margin, so no width limit is applied
            // to it.
            if (dialog.FillsWindow)
            {
                continue;
            }
            var content = dialog.View;
            // For example, a 900-wide layer with 24 padding and 16 content margin on each side
            // leaves 900 - 48 - 32 = 820; Math.Max keeps a narrow window from producing a negative
            // width.
            double available = availableSize.Width - backdrop.Padding.Left - backdrop.Padding.Right
                - content.Margin.Left - content.Margin.Right;
            content.MaxWidth = Math.Max(0, available);
        }
        return base.MeasureOverride(availableSize);
    }

    /// <summary>The backdrop of the dialog showing above all others, or none when none are open.</summary>
    internal Control? TopDialog => open.Count > 0 ? open[^1].Backdrop : null;

    /// <summary>Close a dialog; other dialogs, and the window itself, stay open.</summary>
    public void Close(IModal dialog)
    {
        // A dialog that was never opened, or was already closed, is ignored, so closing twice is
        // harmless.
        int index = open.FindIndex(entry => ReferenceEquals(entry.Dialog, dialog));
        if (index < 0)
        {
            return;
        }
        Children.Remove(open[index].Backdrop);
        open.RemoveAt(index);
        // Hit testing is switched off again only when the last dialog closes.
        IsHitTestVisible = open.Count > 0;
    }

    /// <summary>
    /// Taken out of the window with the shell that showed them, the open dialogs close: the layer
    /// outlives the shell, and a dialog left open (the settings sheet at quit) would keep the shell
    /// and every plugin surface mounted in it.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        foreach (var (_, dialog) in open.ToArray()) Close(dialog);
    }

    /// <summary>
    /// Route the Escape key to the topmost dialog as if its cancel answer had been given.
    /// </summary>
    public void Attach(TopLevel window) => window.AddHandler(
        InputElement.KeyDownEvent,
        (_, args) =>
        {
            // Tunnel routing lets this handler see Escape before focused controls inside the
            // dialog can handle it.
            if (args.Key != Key.Escape || open.Count == 0)
            {
                return;
            }
            var (_, dialog) = open[^1];
            dialog.RequestDismiss();
            args.Handled = true;
        },
        RoutingStrategies.Tunnel);
}

/// <summary>
/// An open modal: its view, and the dismissal a backdrop press or the Escape key performs, which is
/// this modal's presentation of a cancel answer having been given.
/// </summary>
public interface IModal
{
    /// <summary>The dialog's own view.</summary>
    Control View { get; }

    /// <summary>Give this dialog its cancel answer, as if the user had asked to be rid of it.</summary>
    void RequestDismiss();

    /// <summary>True for a dialog whose view owns the whole window and supplies its own margin.</summary>
    bool FillsWindow => false;
}
