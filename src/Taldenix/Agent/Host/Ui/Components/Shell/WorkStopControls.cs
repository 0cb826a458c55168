/*
 * Builds the text and buttons for a waiting work stop, and sends button presses to the WorkStops
 * service. Show must run with the current stop, or null, before the buttons act, because the click
 * handlers use the stop it stores. While a forced-stop time exists, a one-second timer calls the
 * given redraw callback, and the banner's Draw then calls Show again to refresh the remaining
 * seconds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using System;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class WorkStopControls
{
    private readonly ShellContext shell;
    private readonly Button now = new();
    private readonly Button cancel = new() { Content = "Cancel" };
    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// This is the stop last passed to Show. While it is null, both buttons do nothing.
    /// </summary>
    private WorkStopView? stop;

    public StackPanel Buttons { get; } = new()
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal,
        Spacing = 8
    };

    public WorkStopControls(ShellContext shell, Action redraw)
    {
        this.shell = shell;
        now.Classes.Add("secondary");
        cancel.Classes.Add("ghost");
        now.Click += (_, _) =>
        {
            if (stop is not null)
            {
                _ = WorkStops.ProceedNowAsync(stop.Id);
            }
        };
        cancel.Click += (_, _) =>
        {
            if (stop is not null)
            {
                WorkStops.Cancel(stop.Id);
            }
        };
        countdown.Tick += (_, _) => redraw();
        Buttons.Children.Add(now);
        Buttons.Children.Add(cancel);
    }

    private WorkStops WorkStops => shell.Get<WorkStops>();

    public string Show(WorkStopView? waiting)
    {
        stop = waiting;
        Buttons.IsVisible = waiting is not null;
        if (waiting is null)
        {
            countdown.Stop();
            return string.Empty;
        }

        // For example, two running sessions A and B with label X give "X is waiting for 2 sessions
        // to finish their turns: A, B."
        var detail = waiting.Running.Count switch
        {
            0 => $"{waiting.Label} is starting.",
            1 => $"{waiting.Label} is waiting for {waiting.Running[0]} to finish its turn.",
            _ => $"{waiting.Label} is waiting for {waiting.Running.Count} sessions to finish their turns: {string.Join(", ", waiting.Running)}."
        };
        if (WorkStops.ForcesAt(waiting.Id) is { } forceAt)
        {
            // Seconds left are rounded up and held at zero or above: 12.3 s remaining shows 13 s,
            // and a time already past shows 0 s.
            detail += $" They are stopped in {Math.Max(0, (int)Math.Ceiling((forceAt - shell.Get<TimeProvider>().GetUtcNow()).TotalSeconds))} s.";
            countdown.Start();
        }
        else
        {
            countdown.Stop();
        }
        now.IsVisible = waiting.OffersProceedNow;
        // The button text follows the operation, and any other operation falls back to "Quit now".
        now.Content = waiting.Operation switch
        {
            WorkStopOperation.HostUpgrade => "Install now",
            WorkStopOperation.CoreReplacement => "Replace now",
            WorkStopOperation.Restart => "Restart now",
            WorkStopOperation.DataStoreMove => "Move now",
            _ => "Quit now"
        };
        return detail;
    }
}
