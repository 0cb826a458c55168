using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Inference.Common.Setup;
using Path = Avalonia.Controls.Shapes.Path;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>A badge that names the actual state with its own word beside its own mark, because a number or color alone is not an accessible status.</summary>
public sealed class SetupInstallChip : ContentControl
{
    /// <summary>Path data for a check mark, the badge size.</summary>
    private const string CheckPath = "M20 6 9 17l-5-5";

    /// <summary>Path data for a download mark.</summary>
    private const string DownloadPath = "M12 3v12 M7 10l5 5 5-5 M5 21h14";

    /// <summary>Creates a chip for a state with its own word.</summary>
    /// <param name="state">The state the chip shows.</param>
    /// <param name="text">The state in its own words.</param>
    public SetupInstallChip(SetupInstallState state, string text)
    {
        // The mark and the word sit on one row, with the mark first when there is one.
        StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Only these two states get a mark; every other state shows its word alone.
        if (state is SetupInstallState.Installed or SetupInstallState.NotDownloaded)
        {
            Path mark = new Path
            {
                Data = Geometry.Parse(state == SetupInstallState.Installed ? CheckPath : DownloadPath),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // No stroke brush is set here, so this class must supply one or the mark draws
            // nothing.
            mark.Classes.Add("inference-install-chip-icon");
            content.Children.Add(mark);
        }

        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        Content = content;

        HorizontalAlignment = HorizontalAlignment.Left;
        Classes.Add("badge");
        Classes.Add("inference-install-chip");
        // Any state other than Installed or NotInstalled, NotSupported and Partial included, takes
        // the destructive class.
        Classes.Add(state == SetupInstallState.Installed ? "success" : state == SetupInstallState.NotDownloaded ? "warning" : "destructive");
    }

    /// <summary>One status line of a product in its own words.</summary>
    /// <remarks>The state the badge names and the word it names it with; the two move together, so they leave this factory together.</remarks>
    internal static SetupInstallChip ForChoice(SetupChoiceInstall install, string notDownloaded)
    {
        SetupInstallState state = install.State;
        // Every state but Installed and NotSupported takes the caller's word, so NotInstalled
        // reads as `notDownloaded`.
        string text = install.State switch { SetupInstallState.Installed => "Installed", SetupInstallState.NotSupported => "Not supported", _ => notDownloaded };
        return new SetupInstallChip(state, text);
    }

    /// <inheritdoc />
    protected override Type StyleKeyOverride => typeof(ContentControl);
}
