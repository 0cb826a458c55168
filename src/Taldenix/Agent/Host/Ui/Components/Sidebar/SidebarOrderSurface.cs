using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// The drag-and-drop over the sidebar rows. The drag sits on the root rather than on
/// each row, being the one place pointer moves and a press and release all reach; a row
/// says what it is on itself, as the attached <see cref="SourceProperty">Source</see> and
/// <see cref="ProjectBlockProperty">ProjectBlock</see> properties, the latter naming the
/// project or personal block a row card sits in.
/// </summary>
public static class SidebarOrderSurface
{
    /// <summary>What a row is for dragging; set on it where it is built or rebuilt.</summary>
    public static readonly AttachedProperty<SidebarOrderItem?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Control, SidebarOrderItem?>("Source", typeof(SidebarOrderSurface));

    /// <summary>
    /// What group a row card belongs to: a card carries the id of the project or personal
    /// block it sits in, so that a project dragged across the blocks lands on whichever
    /// card is underneath it.
    /// </summary>
    public static readonly AttachedProperty<Guid?> ProjectBlockProperty =
        AvaloniaProperty.RegisterAttached<Control, Guid?>("ProjectBlock", typeof(SidebarOrderSurface));

    /// <summary>
    /// What a drag carries; read off the data transfer as well as checked against the
    /// drag this surface started, so a drag another window or another application started
    /// is not mistaken for a reorder.
    /// </summary>
    private static readonly DataFormat<string> Format =
        DataFormat.CreateStringApplicationFormat("taldenix-sidebar-order");

    /// <summary>
    /// The three ways of marking a drop landing: before the row, after it, or onto it.
    /// Replacing instead of accumulating, so a drop that moved between the two halves of
    /// a row lights the opposite mark alone.
    /// </summary>
    private static readonly string[] Marks = ["order-drop-before", "order-drop-after", "order-drop-top"];

    public static SidebarOrderItem? GetSource(Control control) => control.GetValue(SourceProperty);

    public static void SetSource(Control control, SidebarOrderItem? item) => control.SetValue(SourceProperty, item);

    public static Guid? GetProjectBlock(Control control) => control.GetValue(ProjectBlockProperty);

    public static void SetProjectBlock(Control control, Guid? projectId) => control.SetValue(ProjectBlockProperty, projectId);

    /// <summary>Wires the drag onto the given root.</summary>
    public static void Attach(Control root, ISessionsView sessions, ISessionCommands commands,
        NotificationRouter notifications)
    {
        SidebarOrderItem? drag = null;
        Control? marked = null;
        Point? pressed = null;
        PointerPressedEventArgs? press = null;

        void Clear()
        {
            // RemoveAll takes off all three marks at once, whichever of them is set.
            marked?.Classes.RemoveAll(Marks);
            marked = null;
        }

        void OnPressed(object? sender, PointerPressedEventArgs args)
        {
            pressed = args.GetPosition(root);
            press = args;
        }

        void OnReleased(object? sender, PointerReleasedEventArgs args)
        {
            // A release before the move threshold discards the press, so a later move with no new
            // press never starts a drag.
            press = null;
        }

        async void OnMoved(object? sender, PointerEventArgs args)
        {
            // There is nothing to start without a live press. The drag field is non-null from the
            // start of a drag until its finally block runs, so no drag starts while another is
            // still open.
            if (press is null || pressed is not { } origin || drag is not null)
                return;

            if (!args.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
                return;

            var position = args.GetPosition(root);
            // The drag only starts once the pointer has moved 4 units or more from the press on
            // either axis, in root coordinates. A move of 3 right and 3 down from the press stays
            // a click.
            if (Math.Abs(position.X - origin.X) < 4 && Math.Abs(position.Y - origin.Y) < 4)
                return;

            if (SourceOf(args.Source as Visual) is not { } source)
                return;

            if (SidebarOrderSurface.GetSource(source) is not { } item)
                return;

            // The press is used up here, so the same press never starts a second drag.
            var started = press;
            press = null;

            drag = item;
            source.Classes.Add("order-dragging");
            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(Format, item.Id.ToString()));
            try
            {
                // This await lasts until the drop or cancel ends the drag. The finally block below
                // then always takes the dragging class and any mark off, and frees the surface for
                // the next drag.
                await DragDrop.DoDragDropAsync(started, data, DragDropEffects.Move);
            }
            finally
            {
                source.Classes.Remove("order-dragging");
                drag = null;
                Clear();
            }
        }

        void OnDragOver(object? sender, DragEventArgs args)
        {
            // Both checks must pass. A drag without the format comes from elsewhere, and a drag
            // with the format but no drag of our own is not this surface's.
            if (drag is null || !args.DataTransfer.Contains(Format))
                return;

            args.Handled = true;

            var place = LandingOf(root, drag, args);
            if (place is null) // nothing of the same group under the pointer: the drag says no, and any mark comes off
            {
                Clear();
                args.DragEffects = DragDropEffects.None;
                return;
            }

            args.DragEffects = DragDropEffects.Move;

            // A mark is cleared only when the pointer crosses onto another element. Moving within
            // the same row swaps its mark in place below.
            if (!ReferenceEquals(marked, place.Element))
                Clear();

            marked = place.Element;
            // The mark class comes from the placement's name, so Before, After and Top give
            // "order-drop-before", "order-drop-after" and "order-drop-top". These must stay equal
            // to the entries in Marks, or the loop below sets no mark at all.
            var placementMark = $"order-drop-{place.Placement.ToString().ToLowerInvariant()}";
            foreach (var mark in Marks)
                marked.Classes.Set(mark, mark == placementMark);
        }

        void OnDragLeave(object? sender, DragEventArgs args) => Clear();

        void OnDrop(object? sender, DragEventArgs args)
        {
            if (drag is not { } item || !args.DataTransfer.Contains(Format))
                return;

            args.Handled = true;

            var place = LandingOf(root, item, args);
            // The mark comes off before the landing is checked, so a refused drop leaves no stale
            // mark behind.
            Clear();
            if (place is null)
                return;

            // The save is not awaited, so the drop event returns at once. DropAsync logs and
            // reports failures itself, except cancellation.
            _ = DropAsync(sessions, commands, notifications, item, place.Anchor, place.Placement);
        }

        // Without this the root receives none of the drag-over, drag-leave or drop events.
        DragDrop.SetAllowDrop(root, true);
        // Tunnelling and with handled events too, so a row that handles the pointer
        // itself still lets the root see the press, the release and the moves.
        root.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        root.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        root.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        root.AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>Where a drop over the given element would land, or null where it is not allowed.</summary>
    private static DropPlace? LandingOf(Control root, SidebarOrderItem drag, DragEventArgs args)
    {
        // Only the topmost element under the pointer is hit tested. The walk up from it then finds
        // the card or row that owns it.
        var over = root.InputHitTest(args.GetPosition(root)) as Visual;

        if (drag.Kind is SidebarOrderKind.Project)
        {
            // Onto any card that sits in another project's block.
            var element = Ancestor(over, c => SidebarOrderSurface.GetProjectBlock(c) is not null);
            // A project lands only on a card whose block id differs from its own. Dropping onto
            // its own block gives null, which refuses the drag.
            return element is { } land && SidebarOrderSurface.GetProjectBlock(land) is { } block && block != drag.Id
                ? new DropPlace(land, block, Half(land, args))
                : null;
        }

        var target = Ancestor(over, c => SidebarOrderSurface.GetSource(c) is not null);
        var move = target is null ? null : SidebarOrderSurface.GetSource(target);
        if (move is null)
            return null;

        // The row under the pointer is another session. Every other row kind falls through to the
        // project-card rule at the end.
        if (move.Kind is SidebarOrderKind.Session)
        {
            // A session only lands among the sessions it already shares a block with.
            if (move.Owner != drag.Owner || move.Id == drag.Id)
                return null;

            return new DropPlace(target!, move.Id, Half(target!, args));
        }

        // A project's own card: a session dropped on it belongs to that project's group.
        return move.Id == drag.Owner ? new DropPlace(target!, move.Id, SidebarDropPlacement.Top) : null;
    }

    /// <summary>Above or below, by which half of the card the pointer is over.</summary>
    private static SidebarDropPlacement Half(Control element, DragEventArgs args) =>
        args.GetPosition(element).Y < element.Bounds.Height / 2
            ? SidebarDropPlacement.Before
            : SidebarDropPlacement.After;

    /// <summary>The row a drag starts on, be it the row itself or anything inside it.</summary>
    private static Control? SourceOf(Visual? visual) =>
        Ancestor(visual, control => SidebarOrderSurface.GetSource(control) is not null);

    /// <summary>The nearest ancestor that is a control and passes the test, the visual itself included.</summary>
    private static Control? Ancestor(Visual? visual, Func<Control, bool> match)
    {
        // The walk starts at the visual itself and stops at the tree root. A visual with no
        // matching ancestor gives null.
        for (var step = visual; step is not null; step = step.GetVisualParent())
        {
            if (step is Control control && match(control))
                return control;
        }

        return null;
    }

    /// <summary>
    /// Lands the drop: works out where, in the whole list, what was dropped belongs, asks
    /// for it there, and tells the user when the order did not change.
    /// </summary>
    internal static async Task DropAsync(ISessionsView sessions, ISessionCommands commands,
        NotificationRouter notifications, SidebarOrderItem item, Guid anchor, SidebarDropPlacement placement)
    {
        // A null reorder means the new place works out to no change, so no save is asked for and
        // the user gets no notice.
        var navigation = sessions.Navigation;
        var reorder = item.Kind is SidebarOrderKind.Project
            ? SidebarOrder.Project(navigation, item.Id, anchor, placement)
            : SidebarOrder.Session(navigation, item.Id, anchor, placement);
        if (reorder is null)
            return;

        var kind = item.Kind is SidebarOrderKind.Project ? "project" : "session";

        // OperationCanceledException is left to propagate, so a cancelled save is neither logged
        // nor shown as a failure. Every other exception becomes a warning toast with its message.
        RosterReorderResult result;
        try
        {
            // Deliberately not cooperating with the pane's cancellation: a save already
            // asked for must finish.
            result = reorder.Session
                ? await commands.ReorderSessionAsync(reorder.Id, reorder.Position, CancellationToken.None)
                : await commands.ReorderProjectAsync(reorder.Id, reorder.Position, CancellationToken.None);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Serilog.Log.Error(error, "The sidebar could not move {Kind} {Id}", kind, reorder.Id);
            await NotifyAsync(notifications, $"The order could not be saved: {error.Message}");
            return;
        }

        // Any status other than Applied or NotFound gets the same retry message, so a status added
        // later still reaches the user.
        var failure = result.Status switch
        {
            RosterReorderStatus.Applied => null,
            RosterReorderStatus.NotFound => item.Kind is SidebarOrderKind.Project
                ? "The project is no longer in the list."
                : "The session is no longer in the list.",
            _ => "Sessions are not available right now. Try again in a moment.",
        };

        if (failure is null)
            return;

        Serilog.Log.Warning("The sidebar did not move {Kind} {Id}: {Status}", kind, reorder.Id, result.Status);
        await NotifyAsync(notifications, failure);
    }

    private static Task<NotificationResult> NotifyAsync(NotificationRouter notifications, string body) =>
        notifications.NotifyAsync(new ToastNotification("The order did not change", body, ToastLevel.Warning));

    /// <summary>
    /// Where a drag over one of the rows would land: the element to mark and the row it
    /// moves by. Above or below it for a row among the sessions, onto it where the row is
    /// a project.
    /// </summary>
    private sealed record DropPlace(Control Element, Guid Anchor, SidebarDropPlacement Placement);
}
