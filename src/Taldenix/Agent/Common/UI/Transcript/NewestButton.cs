using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// The floating "jump to latest" button over a transcript; the scroll shows it when the pane is
/// away from the newest row, and it marks when the agent is still working below.
/// </summary>
internal sealed class NewestButton : Button
{
    public NewestButton(Action latest)
    {
        ArgumentNullException.ThrowIfNull(latest);
        Content = new Icon { Source = AppIcons.Chevron, Width = 12, Height = 12, RenderTransform = new Avalonia.Media.RotateTransform(90) };
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Avalonia.Thickness(0, 0, 0, 12);
        Classes.Add("transcript-newest");
        AutomationProperties.SetName(this, "Jump to latest");
        Click += (_, _) => latest();
    }

    /// <summary>Set while the agent is working, so the button reads as "more is coming".</summary>
    public bool Working
    {
        set => Classes.Set("working", value);
    }
}
