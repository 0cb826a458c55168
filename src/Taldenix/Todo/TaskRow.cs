using System.Runtime.InteropServices;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Todo;

/// <summary>Id-bound actions a row sends back to its panel.</summary>
internal sealed record TaskRowActions(
    Func<Guid, Task> Complete,
    Func<Guid, Task> Reopen,
    Func<TodoItem, Task> Block,
    Func<Guid, string, Task> Edit,
    Func<Guid, Task> MoveToTop,
    Func<Guid, Task> Remove);

/// <summary>One task: a drag handle, a check, the text — which turns into a box on double-click — the reason when it's blocked, and the menu.</summary>
internal sealed class TaskRow : Decorator
{
    private readonly TaskRowActions actions;
    private readonly Border row = new();
    private readonly TextBlock handle = new() { Text = "⋮⋮" };
    private readonly CheckBox check = TaskLine.Check();
    private readonly TextBlock text = TaskLine.Text();
    private readonly TextBox editor = new() { IsVisible = false, AcceptsReturn = false };
    private readonly TextBlock reason = TaskLine.Reason();
    private readonly StackPanel body = new() { Spacing = 1 };
    /// <summary>
    /// Replaced by each Show call; the handlers read this.task, so they act on the latest task.
    /// </summary>
    private TodoItem task;

    internal TaskRow(TodoItem task, TaskRowActions actions)
    {
        this.task = task;
        this.actions = actions;
        row.Classes.Add("tasks-row");
        TextSelection.SetMode(row, TextSelectionMode.Skip);
        handle.Classes.Add("tasks-handle");
        AutomationProperties.SetName(handle, "Drag to reorder");
        AutomationProperties.SetName(editor, "Task text");
        var remove = new Button { Content = "×" };
        remove.Classes.Add("tasks-remove");
        ToolTip.SetTip(remove, "Remove");
        AutomationProperties.SetName(remove, "Remove task");
        remove.Click += (_, _) => this.actions.Remove(this.task.Id);
        check.Click += (_, _) =>
        {
            // The check box is put back to the stored status, so a click doesn't change it by
            // itself; it changes only when a later Show brings the updated task. A blocked or open
            // task is completed, and a done task is reopened.
            var done = this.task.Status == "done";
            check.IsChecked = done;
            if (done) this.actions.Reopen(this.task.Id); else this.actions.Complete(this.task.Id);
        };
        text.DoubleTapped += (_, _) => BeginEdit();
        editor.KeyDown += (_, args) =>
        {
            // The text is read before EndEdit hides the editor. An empty box sends "" to Edit.
            if (args.Key == Key.Enter) { args.Handled = true; var value = editor.Text ?? string.Empty; EndEdit(); _ = this.actions.Edit(this.task.Id, value); }
            else if (args.Key == Key.Escape) { args.Handled = true; EndEdit(); }
        };
        // Losing focus closes the editor without saving, like Escape.
        editor.LostFocus += (_, _) => EndEdit();
        body.Children.Add(text);
        body.Children.Add(editor);
        body.Children.Add(reason);
        // The handle has no column set, so it sits in column 0.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        Grid.SetColumn(check, 1);
        Grid.SetColumn(body, 2);
        Grid.SetColumn(remove, 3);
        handle.VerticalAlignment = VerticalAlignment.Top;
        layout.Children.Add(handle);
        layout.Children.Add(check);
        layout.Children.Add(body);
        layout.Children.Add(remove);
        row.Child = layout;
        Child = row;
        Show(task);
    }

    /// <summary>The task this row is showing.</summary>
    internal TodoItem ShownTask => task;

    internal void Show(TodoItem task)
    {
        this.task = task;
        var done = task.Status == "done";
        TaskLine.Show(check, text, reason, task);
        handle.Classes.Set("inert", done);
        // A done task's handle is styled inert and takes no pointer input.
        handle.IsHitTestVisible = !done;
        // Rebuilt on every Show because the menu lambdas capture the task passed here.
        row.ContextMenu = Menu(task);
    }

    internal void BeginEdit()
    {
        editor.Text = task.Text;
        text.IsVisible = false;
        editor.IsVisible = true;
        editor.Focus();
        editor.SelectAll();
    }

    private void EndEdit()
    {
        // Enter hides the editor, which can then lose focus and call EndEdit again; this check
        // makes that second call do nothing.
        if (!editor.IsVisible) return;
        editor.IsVisible = false;
        text.IsVisible = true;
    }

    private ContextMenu Menu(TodoItem shown)
    {
        var menu = new ContextMenu();
        // For example, a blocked task gets Complete, Block…, Unblock, Edit, Move to top and
        // Remove. An open task gets the same list without Unblock, and a done task gets only
        // Reopen, Edit and Remove.
        List<MenuItem> items = shown.Status == "done"
            ? [Item("Reopen", () => actions.Reopen(shown.Id)), Item("Edit", EditLater), Item("Remove", () => actions.Remove(shown.Id))]
            :
            [
                Item("Complete", () => actions.Complete(shown.Id)),
                Item("Block…", () => actions.Block(shown)),
                .. shown.Status == "blocked" ? new[] { Item("Unblock", () => actions.Reopen(shown.Id)) } : Array.Empty<MenuItem>(),
                Item("Edit", EditLater),
                Item("Move to top", () => actions.MoveToTop(shown.Id)),
                Item("Remove", () => actions.Remove(shown.Id))
            ];
        foreach (var item in items) menu.Items.Add(item);
        // The id is given in "D" form, with hyphens.
        RowCopy.Add(menu, body, ("Copy task id", () => Task.FromResult(shown.Id.ToString("D"))));
        // The class is kept while the menu is open and removed when it closes.
        menu.Opened += (_, _) => row.Classes.Add("menu-open");
        menu.Closed += (_, _) => row.Classes.Remove("menu-open");
        return menu;
    }

    private Task EditLater()
    {
        // BeginEdit is posted at Input priority instead of being called inside the menu's click
        // handler.
        Dispatcher.UIThread.Post(BeginEdit, DispatcherPriority.Input);
        return Task.CompletedTask;
    }

    private static MenuItem Item(string header, Func<Task> run)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => run();
        return item;
    }
}
