using System.Diagnostics;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Reads the main window's conditions from the application focus, the window state and the
/// last visibility sample.
/// </summary>
internal sealed class DesktopWindowConditions : IWindowConditions
{
    private readonly ApplicationFocus focus;
    private readonly IWindowState window;
    private readonly IWindowVisibility visibility;

    public DesktopWindowConditions(ApplicationFocus focus, IWindowState window, IWindowVisibility visibility)
    {
        this.focus = focus;
        this.window = window;
        this.visibility = visibility;
    }

    public WindowConditions Read()
    {
        // Read once so the visibility value and its age come from the same sample.
        var last = visibility.Last;
        return new WindowConditions(
            focus.IsFrontmost,
            window.Minimized,
            last?.Item1,
            last is { } sample ? Stopwatch.GetElapsedTime(sample.Item2) : null);
    }
}
