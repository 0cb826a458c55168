/*
 * Creates the three style-classed controls of a task line and fills them from a task. Status is
 * compared to the literal strings "done" and "blocked", and any other value counts as neither.
 */
using Avalonia.Automation;
using Avalonia.Controls;

namespace Taldenix.Todo;

/// <summary>Builds and fills the check, text and reason of one task line.</summary>
internal static class TaskLine
{
    internal static CheckBox Check()
    {
        var check = new CheckBox();
        check.Classes.Add("tasks-check");
        return check;
    }

    internal static TextBlock Text()
    {
        var text = new TextBlock();
        text.Classes.Add("tasks-text");
        return text;
    }

    internal static TextBlock Reason()
    {
        var reason = new TextBlock();
        reason.Classes.Add("tasks-blocked");
        return reason;
    }

    /// <summary>
    /// Only writes to the controls, so it can run again on the same controls each time a task
    /// changes.
    /// </summary>
    internal static void Show(CheckBox check, TextBlock text, TextBlock reason, TodoItem task)
    {
        var done = task.Status == "done";
        check.IsChecked = done;
        check.Classes.Set("blocked", task.Status == "blocked");
        AutomationProperties.SetName(check, task.Text);
        text.Text = task.Text;
        text.Classes.Set("done", done);
        reason.IsVisible = task.Status == "blocked";
        // Always set, even while hidden; a null BlockedReason gives just "Blocked: ".
        reason.Text = $"Blocked: {task.BlockedReason}";
    }
}
