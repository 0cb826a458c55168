/*
 * Shows a required SetupNumberInput labelled Threads and records every edit it raises. Pressing
 * Increase from 9 yields 10 with no error, and the button is disabled once the shown value is 10.
 * Typed text that is above the limit, empty or not a number raises an edit carrying an error.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Inference.UI.Settings.Avalonia;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class SettingsFieldTests
{
    // A provider's number field (as the providers page shows it): typed text is checked against the
    // range and the required mark, and the steps stay inside the range.
    [Fact]
    public Task A_number_field_refuses_what_is_out_of_range_or_missing_and_steps_stop_at_the_limit() => UiSession.Run(() =>
    {
        var input = new SetupNumberInput<long>("Threads", 1, 10, 1, required: true);
        var edits = new List<SetupNumberEdit<long>>();
        input.Edited += (_, edit) => edits.Add(edit);
        var window = new Window { Content = input, Width = 400, Height = 200 };
        window.Show();
        input.Show("9", isDisabled: false, isInvalid: false);
        // RunJobs drains the dispatcher queue so the shown value and the button states are applied
        // before the test looks them up.
        Dispatcher.UIThread.RunJobs();
        var box = input.GetVisualDescendants().OfType<TextBox>().Single();
        var increase = input.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Increase Threads");

        increase.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The edit carries the text, the parsed value and a null error.
        Assert.Equal(new SetupNumberEdit<long>("10", 10, null), edits[^1]);
        // The shown value is set to 10 before the button is checked; the edit alone is not
        // asserted to disable it.
        input.Show("10", false, false);
        Assert.False(increase.IsEnabled);

        // The text is assigned directly, and each assignment raises a new edit once the dispatcher
        // runs.
        box.Text = "12";
        Dispatcher.UIThread.RunJobs();
        // 12 still parses, so the value is kept alongside the out-of-range error.
        Assert.Equal(12, edits[^1].Value);
        Assert.NotNull(edits[^1].Error);
        box.Text = "";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("A number is required.", edits[^1].Error);
        box.Text = "many";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Enter a number.", edits[^1].Error);
        window.Close();
    });
}
