/*
 * Shows one conversation's tasks as a bar with the owner's name and counts, an add box, a message
 * line and a scrolling area. That area holds the open rows, a foldable done list and the running
 * workers. The constructor builds the control tree once and wires every row action to a model call
 * that carries the shared lifetime token. Show applies each new TasksShown snapshot and rebuilds
 * the views only when the conversation changes. Reordering uses pointer handlers on the open list
 * that share the press, pressedAt, dragged and dropTarget fields, and a drop asks the model to
 * move the dragged task to the index of the row it lands on.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Todo;

/// <summary>
/// One conversation's tasks: an add box, the open and done lists and the
/// tasks of running workers; open rows reorder by dragging their handle.
/// </summary>
internal sealed class TasksView : UserControl
{
    /// <summary>
    /// A private format for the drag data; DragOver and Drop ignore any drag that lacks it. Only
    /// its presence is checked, because the dragged field supplies the row.
    /// </summary>
    private static readonly DataFormat<string> DragFormat = DataFormat.CreateStringApplicationFormat("taldenix-tasks-order");

    private readonly TasksPanelModel model;
    private readonly IPluginUi ui;
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Shared by every TaskRow that NewKept creates, so it must be assigned before the first
    /// NewKept call.
    /// </summary>
    private readonly TaskRowActions actions;
    private readonly Border bar;
    private readonly TextBlock ownerName;
    private readonly TextBlock counts;
    private readonly Border addRow;
    private readonly TextBox addBox;
    private readonly TextBlock message;
    private readonly ScrollViewer lists;
    private readonly TextBlock openCount;
    private readonly StackPanel openRows;
    private readonly Expander done;
    private readonly TextBlock doneTitle;
    private readonly StackPanel doneRows;
    private readonly StackPanel workersSection;
    private readonly TextBlock runningCount;
    private readonly StackPanel workerViews;

    // Each list keeps the view of every task that stays across applies.
    private KeyedViews<Guid, TodoItem, TaskRow> openKept;
    private KeyedViews<Guid, TodoItem, TaskRow> doneKept;
    private KeyedViews<Guid, WorkerTasks, WorkerTasksView> workerKept;
    /// <summary>
    /// The last snapshot applied; ClearAsync reads its done count to word the question.
    /// </summary>
    private TasksShown shown;
    /// <summary>
    /// Id of the conversation whose views are held, or null when there is no owner; Show compares
    /// against it to decide on a reset.
    /// </summary>
    private Guid? shownOwner;
    /// <summary>
    /// Non-null only while DoDragDropAsync is awaiting; it blocks a second drag and lets drops find
    /// the source row.
    /// </summary>
    private TaskRow? dragged;
    private TaskRow? dropTarget;
    private Point? pressedAt;
    /// <summary>
    /// The handle press is kept because DoDragDropAsync takes the originating pointer-pressed args
    /// as its trigger.
    /// </summary>
    private PointerPressedEventArgs? press;

    internal TasksView(TasksPanelModel model, IPluginUi ui, CancellationToken lifetime)
    {
        this.model = model;
        this.ui = ui;
        this.lifetime = lifetime;
        shown = model.Shown;
        Styles.Add(TasksStyles.Create());

        // In order: complete, reopen, block (through the reason sheet), edit, move to the first
        // place (index 0) and remove.
        actions = new TaskRowActions(
            id => model.CompleteAsync(id, lifetime),
            id => model.ReopenAsync(id, lifetime),
            BlockAsync,
            (id, text) => model.EditAsync(id, text, lifetime),
            id => model.MoveAsync(id, 0, lifetime),
            id => model.RemoveAsync(id, lifetime));

        bar = new Border();
        ownerName = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        counts = new TextBlock();
        counts.Classes.Add("tasks-count");
        DockPanel.SetDock(counts, Dock.Right);
        bar.Classes.Add("panel-bar");
        // The docked counts come first so that ownerName, the last child, fills the rest and trims
        // with an ellipsis.
        bar.Child = new DockPanel { Children = { counts, ownerName } };

        addBox = new TextBox { PlaceholderText = "Add a task" };
        addBox.Classes.Add("sm");
        AutomationProperties.SetName(addBox, "Add a task");
        addBox.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
                return;
            // Marked handled so Enter goes no further than the box; the add runs without being
            // awaited.
            args.Handled = true;
            _ = AddAsync();
        };
        var addButton = new Button { Content = "Add", Margin = new Thickness(6, 0, 0, 0) };
        addButton.Classes.Add("primary");
        addButton.Classes.Add("sm");
        addButton.Click += (_, _) => _ = AddAsync();
        DockPanel.SetDock(addButton, Dock.Right);
        // As in the bar, the docked button precedes the box so the box takes the remaining width.
        addRow = new Border { Child = new DockPanel { Children = { addButton, addBox } } };
        addRow.Classes.Add("tasks-add");

        message = new TextBlock();
        message.Classes.Add("tasks-message");

        openCount = SectionText(string.Empty);
        openRows = new StackPanel();
        var clear = new Button { Content = "Clear", VerticalAlignment = VerticalAlignment.Center };
        clear.Classes.Add("tasks-link");
        AutomationProperties.SetName(clear, "Clear done tasks");
        clear.Click += (_, args) =>
        {
            // Handled here so the routed click stops at the Clear button inside the expander
            // header.
            args.Handled = true;
            _ = ClearAsync();
        };
        doneTitle = SectionText(string.Empty);

        var on = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(clear, Dock.Right);
        on.Children.Add(clear);
        on.Children.Add(doneTitle);
        done = new Expander { HorizontalAlignment = HorizontalAlignment.Left, Header = on };
        done.Classes.Add("tasks-done");
        doneRows = new StackPanel();
        done.Content = doneRows;

        var runningTitle = SectionText("WORKERS");
        runningCount = SectionText(string.Empty);
        workerViews = new StackPanel();
        workersSection = new StackPanel();
        workersSection.Children.Add(Section(runningTitle, runningCount));
        workersSection.Children.Add(workerViews);

        var projection = new StackPanel();
        projection.Children.Add(Section(SectionText("OPEN"), openCount));
        projection.Children.Add(openRows);
        projection.Children.Add(done);
        projection.Children.Add(workersSection);
        lists = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = projection };

        (openKept, doneKept, workerKept) = NewKept();
        // The handlers sit on openRows itself, so they outlive the Children.Clear calls in Show.
        AttachDrag();
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(addRow, Dock.Top);
        DockPanel.SetDock(message, Dock.Top);
        panel.Children.Add(bar);
        panel.Children.Add(addRow);
        panel.Children.Add(message);
        panel.Children.Add(lists);
        Content = panel;
        // shownOwner starts null, so a snapshot with an owner takes the reset branch on this first
        // apply.
        Show(shown);
    }

    /// <summary>Applies what a conversation's tasks are; the views of tasks
    /// that stay are kept.</summary>
    internal void Show(TasksShown shown)
    {
        this.shown = shown;
        var owner = shown.Owner;
        // Another conversation starts from fresh views, its done list folded.
        if (owner?.Id != shownOwner)
        {
            shownOwner = owner?.Id;
            // Panels and keyed maps are replaced together, so no map still points at a row that
            // was taken out.
            openRows.Children.Clear();
            doneRows.Children.Clear();
            workerViews.Children.Clear();
            (openKept, doneKept, workerKept) = NewKept();
            done.IsExpanded = false;
        }

        // Example: an owner with a message shows the bar and the message but hides the add row and
        // the lists; with no owner, only a message can show.
        var hasList = owner is not null && shown.Message is null;
        bar.IsVisible = owner is not null;
        ownerName.Text = owner?.Name ?? string.Empty;
        counts.Text = owner?.Counts ?? string.Empty;
        // A message takes the place of the add box and the lists.
        message.IsVisible = shown.Message is not null;
        message.Text = shown.Message ?? string.Empty;
        addRow.IsVisible = hasList;
        lists.IsVisible = hasList;

        openCount.Text = shown.Open.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Apply matches tasks to kept rows by Id and calls TaskRow.Show on rows it reuses.
        openKept.Apply(openRows.Children, shown.Open);

        // An empty done list is hidden.
        done.IsVisible = shown.Done.Count > 0;
        // Three done tasks read "DONE 3".
        doneTitle.Text = "DONE " + shown.Done.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        doneKept.Apply(doneRows.Children, shown.Done);

        // The workers section shows only while there are workers.
        workersSection.IsVisible = shown.Workers.Count > 0;
        // Two workers read "2 RUNNING"; with none, the section is hidden.
        runningCount.Text = shown.Workers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " RUNNING";
        workerKept.Apply(workerViews.Children, shown.Workers);
    }

    /// <summary>
    /// Open and done have separate maps, so a task that changes lists is matched only within each
    /// list's own map.
    /// </summary>
    private (KeyedViews<Guid, TodoItem, TaskRow>, KeyedViews<Guid, TodoItem, TaskRow>, KeyedViews<Guid, WorkerTasks, WorkerTasksView>) NewKept() =>
        (new KeyedViews<Guid, TodoItem, TaskRow>(
            task => task.Id,
            task => new TaskRow(task, actions),
            (row, task) => row.Show(task)),
        new KeyedViews<Guid, TodoItem, TaskRow>(
            task => task.Id,
            task => new TaskRow(task, actions),
            (row, task) => row.Show(task)),
        new KeyedViews<Guid, WorkerTasks, WorkerTasksView>(
            worker => worker.Id,
            worker => new WorkerTasksView(worker),
            (view, worker) => view.Show(worker)));

    /// <summary>The box, cleared only when the text is still there: what was
    /// typed while the add was in flight stays.</summary>
    private async Task AddAsync()
    {
        // Captured before the await so it can be compared with what the box holds once the add
        // finishes.
        var text = addBox.Text ?? string.Empty;
        // ConfigureAwait(true) resumes on the UI thread, where addBox may be touched. Example:
        // "buy" is sent, and the user types on to "buy milk"; the texts differ, so the box keeps
        // its text.
        if (await model.AddAsync(text, lifetime).ConfigureAwait(true) && addBox.Text == text)
            addBox.Text = string.Empty;
    }

    /// <summary>
    /// A null reason from the sheet means nothing is sent. Cancellation is swallowed only once
    /// lifetime is cancelled, and any other cancellation still propagates.
    /// </summary>
    private async Task BlockAsync(TodoItem task)
    {
        try
        {
            var reason = await BlockReasonSheet.AskAsync(ui, task, lifetime).ConfigureAwait(true);
            if (reason is not null)
                await model.BlockAsync(task.Id, reason, lifetime).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    /// <summary>Ask once, clear every done task: never one row at a time,
    /// and never without asking first.</summary>
    private async Task ClearAsync()
    {
        // Taken from the snapshot when Clear is clicked. Example: 1 gives "Clear 1 done task?",
        // and 4 gives "Clear 4 done tasks?".
        var count = shown.Done.Count;
        var question = count == 1 ? "Clear 1 done task?" : "Clear " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " done tasks?";
        try
        {
            var confirmed = await ui.ConfirmAsync(new ConfirmationRequest(
                question,
                "They leave this list. Open tasks stay.",
                "Clear",
                Destructive: true), lifetime).ConfigureAwait(true);
            if (confirmed)
                await model.ClearDoneAsync(lifetime).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Only the open list reorders. A drag starts from a row's handle and
    /// moves the row to the place of the row it is dropped on.
    /// </summary>
    private void AttachDrag()
    {
        // Without this, openRows gets no DragOver or Drop events.
        DragDrop.SetAllowDrop(openRows, true);

        // Tunnel with handledEventsToo, so the press is seen before the row's own controls can
        // handle it. Only a press on a TextBlock with the tasks-handle class arms a drag, and any
        // other press disarms it.
        openRows.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            press = args.Source is TextBlock handle && handle.Classes.Contains("tasks-handle")
                ? args
                : null;
            pressedAt = press?.GetPosition(openRows);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // A release disarms the press, so a later move with the button up cannot start a drag.
        openRows.AddHandler(InputElement.PointerReleasedEvent, (_, _) => press = null, RoutingStrategies.Tunnel, handledEventsToo: true);
        openRows.AddHandler(InputElement.PointerMovedEvent, async (_, args) =>
        {
            var start = press;
            // The dragged check keeps moves during an ongoing drag from starting another.
            if (start is null || pressedAt is not Point origin || dragged is not null)
                return;
            if (!args.GetCurrentPoint(openRows).Properties.IsLeftButtonPressed)
                return;
            var here = args.GetPosition(openRows);
            // A 4-pixel dead zone on each axis: a move of (3, 3) stays a click, while (5, 0)
            // starts the drag.
            if (Math.Abs(here.X - origin.X) < 4 && Math.Abs(here.Y - origin.Y) < 4)
                return;
            var row = RowOf(start.Source as Visual);
            if (row is null)
                return;

            // Cleared before the await, so moves during the drag cannot reuse this press.
            press = null;
            dragged = row;
            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(DragFormat, row.ShownTask.Id.ToString()));

            try
            {
                await DragDrop.DoDragDropAsync(start, data, DragDropEffects.Move).ConfigureAwait(true);
            }
            finally
            {
                // Runs however the drag ends, so the drag state and the highlight are reset even
                // on failure.
                dragged = null;
                Mark(null);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        openRows.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            if (dragged is null || !args.DataTransfer.Contains(DragFormat))
                return;
            args.Handled = true;
            var target = TargetOf(args);
            Mark(target);
            // None when the pointer is over the dragged row itself or over no row.
            args.DragEffects = target is null ? DragDropEffects.None : DragDropEffects.Move;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        openRows.AddHandler(DragDrop.DragLeaveEvent, (_, _) => Mark(null), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        openRows.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            var source = dragged;
            if (source is null || !args.DataTransfer.Contains(DragFormat))
                return;
            args.Handled = true;
            var target = TargetOf(args);
            Mark(null);
            // The target's position among openRows children is the new index. Example: dropping
            // the third row onto the first sends index 0.
            if (target is not null)
                _ = model.MoveAsync(source.ShownTask.Id, openRows.Children.IndexOf(target), lifetime);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // The row under a drop; the dragged row never drops onto itself.
    private TaskRow? TargetOf(DragEventArgs args) =>
        openRows.InputHitTest(args.GetPosition(openRows)) is Visual hit
        && RowOf(hit) is TaskRow row
        && !ReferenceEquals(row, dragged)
            ? row
            : null;

    /// <summary>Marks the row a drop would land on.</summary>
    private void Mark(TaskRow? target)
    {
        // Skips repeated DragOver events over the same row; the class goes on the row's Child, not
        // on the row.
        if (ReferenceEquals(target, dropTarget))
            return;
        dropTarget?.Child?.Classes.Remove("drop-target");
        dropTarget = target;
        target?.Child?.Classes.Add("drop-target");
    }

    /// <summary>
    /// Walks visual parents from the given visual until a TaskRow is found; null if none is.
    /// </summary>
    private static TaskRow? RowOf(Visual? visual)
    {
        for (var hit = visual; hit is not null; hit = hit.GetVisualParent())
        {
            if (hit is TaskRow row)
                return row;
        }

        return null;
    }

    private static Border Section(TextBlock left, TextBlock right)
    {
        // The right-hand text is docked and added first, so the left-hand text fills what remains.
        DockPanel.SetDock(right, Dock.Right);
        var panel = new DockPanel { Children = { right, left } };
        var section = new Border { Child = panel };
        section.Classes.Add("tasks-section");
        return section;
    }

    private static TextBlock SectionText(string text)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add("tasks-section-text");
        return block;
    }
}
