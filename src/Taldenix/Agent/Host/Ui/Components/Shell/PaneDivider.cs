/*
 * Resizes one shell pane by pointer drag, arrow keys or double-click reset, forwarding each action
 * to the ShellView. A left-button press captures the pointer and records it in dragging. Moves
 * from that pointer call DragPane with positions relative to the shell, and release or capture
 * loss calls SettlePane once.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

using Taldenix.Agent.Host.Ui.Shell;
namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// One touch target per adjustable edge — the project sidebar, the dock off
/// the plugin panel's inner edge, and the bottom panel atop its column.
/// </summary>
public sealed class PaneDivider : Border
{
    private readonly ShellView shell;
    private IPointer? dragging;

    internal PaneDivider(ShellView shell, ShellPaneSide side)
    {
        this.shell = shell;
        Side = side;
        Focusable = true;
        Background = Brushes.Transparent;
        // The bottom pane resizes vertically; the sidebar and dock resize horizontally.
        Cursor = new Cursor(side == ShellPaneSide.Bottom
            ? StandardCursorType.SizeNorthSouth
            : StandardCursorType.SizeWestEast);
        Classes.Add("shell-pane-divider");
        ToolTip.SetTip(this, "Drag to resize; arrow keys resize; double-click resets");
        AutomationProperties.SetName(this, side switch
        {
            ShellPaneSide.Sidebar => "Resize project sidebar",
            ShellPaneSide.Dock => "Resize plugin panel",
            _ => "Resize bottom panel"
        });
    }

    public ShellPaneSide Side { get; }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A disabled divider or a non-left button leaves the event unhandled.
        if (!IsEnabled
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        e.Handled = true;
        // A double-click resets the pane and starts no drag.
        if (e.ClickCount == 2)
        {
            shell.ResetPane(Side);
            return;
        }
        dragging = e.Pointer;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Only the pointer that began the drag moves the pane.
        if (!ReferenceEquals(e.Pointer, dragging))
        {
            return;
        }
        shell.DragPane(Side, e.GetPosition(shell));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Settle(e.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        Settle(e.Pointer);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!IsEnabled)
        {
            return;
        }

        // For the bottom pane Up grows and Down shrinks; otherwise Right grows and Left shrinks;
        // any other key passes through unhandled.
        var grow = Side == ShellPaneSide.Bottom ? Key.Up : Key.Right;
        var shrink = Side == ShellPaneSide.Bottom ? Key.Down : Key.Left;
        if (e.Key != grow && e.Key != shrink)
        {
            return;
        }

        e.Handled = true;
        // Example: Shift+Left on the dock gives step 64 and sign -1, negated to +64 for StepPane.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 64 : 16;
        var sign = e.Key == grow ? 1 : -1;
        // The dock sits right of its divider, so its panel grows leftwards.
        shell.StepPane(Side, (Side == ShellPaneSide.Dock ? -sign : sign) * step);
    }

    private void Settle(IPointer? pointer)
    {
        // Clearing dragging before releasing capture makes a second call for the same pointer,
        // such as capture loss after release, return early, so SettlePane runs once per drag.
        if (!ReferenceEquals(pointer, dragging))
        {
            return;
        }

        dragging = null;
        pointer.Capture(null);
        shell.SettlePane(Side);
    }
}
