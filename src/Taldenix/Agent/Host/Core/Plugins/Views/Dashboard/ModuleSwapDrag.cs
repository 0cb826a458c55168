/*
 * Adds drag-to-swap between tiles of a control tree using two attached properties: controls with a
 * source can start a drag, and controls with a target module id can accept a drop. Attach puts
 * tunnel handlers on the root that record a left-button press. Once the pointer moves far enough,
 * they start a platform drag carrying the source token. Drag-over and drop handlers accept the
 * drop only over a target whose id matches the dragged module, and a drop passes the token to the
 * caller's callback. The drag state lives in local variables that each Attach call's handlers
 * share.
 */
#pragma warning disable CS0105
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>Editing swap by drag, on the layer beneath the view: sources and targets carry an
/// attached property, and one handler pair moves the drag between them — grabbing anywhere on a
/// source tile starts it, only tiles carrying a target offer a drop. The control tree stays
/// untouched, so detaching is really whole: release the handlers and the classes are
/// unreachable.</summary>
public static class ModuleSwapDrag
{
    public static readonly AttachedProperty<ModuleSwapSource?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Control, ModuleSwapSource?>(
            "Source", typeof(ModuleSwapDrag));

    public static readonly AttachedProperty<string?> TargetProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>(
            "Target", typeof(ModuleSwapDrag));

    /// <summary>
    /// A private string format lets the drag-over and drop handlers recognise their own drags and
    /// ignore other drag data.
    /// </summary>
    private static readonly DataFormat<string> Format =
        DataFormat.CreateStringApplicationFormat("taldenix-module-swap");

    public static ModuleSwapSource? GetSource(Control control) => control.GetValue(SourceProperty);
    public static void SetSource(Control control, ModuleSwapSource? source) => control.SetValue(SourceProperty, source);
    public static string? GetTarget(Control control) => control.GetValue(TargetProperty);
    public static void SetTarget(Control control, string? moduleId) => control.SetValue(TargetProperty, moduleId);

    /// <summary>
    /// Highlight classes put on targets while a drag runs; clear removes both.
    /// </summary>
    private static readonly string[] Marks = ["swap-target-ok", "swap-target-dim"];

    public static void Attach(Control root, Func<string, Task> drop)
    {
        // Removes both highlight classes from every target currently in the tree.
        void clear()
        {
            foreach (var target in Targets(root))
            {
                target.Classes.RemoveAll(Marks);
            }
        }

        // Per-Attach state: the press position, the press event that DoDragDropAsync needs to
        // begin, and the grabbed source, which is non-null only while a drag is running.
        Point? pressed = null;
        PointerPressedEventArgs? press = null;
        ModuleSwapSource? drag = null;

        // Tunnel routing with handledEventsToo still sees presses that a child control such as a
        // button marks as handled.
        root.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            pressed = args.GetPosition(root);
            press = args;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Dropping the press on release means a later move without a fresh press cannot start a
        // drag.
        root.AddHandler(InputElement.PointerReleasedEvent, (_, _) => press = null,
            RoutingStrategies.Tunnel, handledEventsToo: true);

        root.AddHandler(InputElement.PointerMovedEvent, async (_, args) =>
        {
            if (press is null || pressed is not { } start || drag is not null
                || !args.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
            {
                return;
            }
            var at = args.GetPosition(root);
            // The drag starts once either axis reaches 4 units: a press at (10,10) moved to
            // (13,12) does nothing, but moving to (14,10) starts it.
            if (Math.Abs(at.X - start.X) < 4 && Math.Abs(at.Y - start.Y) < 4)
            {
                return;
            }
            // Walks up from the element under the pointer to the nearest control with a source, so
            // grabbing any part of a tile works.
            var source = Ancestor(args.Source as Visual, control => GetSource(control) is not null);
            if (source is null || GetSource(source) is not { } grabbed)
            {
                return;
            }
            var begin = press;
            // Clearing the press and setting drag before the await stops later moves from starting
            // a second drag.
            press = null;
            drag = grabbed;
            source.Classes.Add("swap-dragging");
            foreach (var target in Targets(root))
            {
                // Only targets whose id equals the grabbed module id get the ok mark; all other
                // targets are dimmed.
                target.Classes.Add(GetTarget(target) == grabbed.ModuleId ? "swap-target-ok" : "swap-target-dim");
            }

            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(Format, grabbed.Token));
            try
            {
                await DragDrop.DoDragDropAsync(begin, data, DragDropEffects.Move);
            }
            finally
            {
                // Runs however the drag ends, restoring the source class and the shared state.
                source.Classes.Remove("swap-dragging");
                drag = null;
                clear();
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        DragDrop.SetAllowDrop(root, true);
        root.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            // drag is non-null only for drags begun by this Attach, which is checked alongside the
            // format.
            if (drag is null || !args.DataTransfer.Contains(Format))
            {
                // Not our drag — leave it to whoever else is listening.
                return;
            }
            args.Handled = true;
            // Reports None while the pointer is not over a matching target, so the drop is refused
            // there.
            args.DragEffects = OwnTarget(root, drag, args) is null
                ? DragDropEffects.None : DragDropEffects.Move;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        root.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            if (drag is not { } grabbed || !args.DataTransfer.Contains(Format))
            {
                return;
            }
            args.Handled = true;
            var target = OwnTarget(root, grabbed, args);
            // Highlights are removed before the callback runs; the callback's task is neither
            // awaited nor observed.
            clear();
            if (target is not null)
            {
                _ = drop(grabbed.Token);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>The target under the pointer — only when it points back at the dragged module.</summary>
    private static Control? OwnTarget(Control root, ModuleSwapSource drag,
        DragEventArgs args)
    {
        // Hit-tests at the drop point and walks up to the nearest control that has any target
        // value.
        var control = Ancestor(root.InputHitTest(args.GetPosition(root)) as Visual,
            control => GetTarget(control) is not null);
        return control is not null && GetTarget(control) == drag.ModuleId ? control : null;
    }

    /// <summary>
    /// Lazily filters the current visual tree, so each enumeration sees the targets present at that
    /// moment.
    /// </summary>
    private static IEnumerable<Control> Targets(Control root) =>
        root.GetVisualDescendants().OfType<Control>().Where(control => GetTarget(control) is not null);

    private static Control? Ancestor(Visual? visual, Func<Control, bool> match)
    {
        // The starting visual is itself tested before its parents.
        while (visual is not null)
        {
            if (visual is Control control && match(control))
            {
                return control;
            }
            visual = visual.GetVisualParent();
        }
        return null;
    }
}
