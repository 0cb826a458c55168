/*
 * Shows the brand mark and label in the shell, and redraws whenever the appearance state reports a
 * change. The constructor places the image and text side by side once. Later renders only replace
 * the label text, and decode a new bitmap when the icon changes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Ui.Shell;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class ShellBrand : Watching<ShellBrand.Shown>
{
    private readonly ShellContext shell;
    private readonly Image mark = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center };

    public ShellBrand(ShellContext shell)
    {
        this.shell = shell;
        mark.Classes.Add("brand-mark");
        var brand = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8
        };
        brand.Children.Add(mark);
        brand.Children.Add(label);
        Classes.Add("brand");
        Content = brand;
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(shell.Get<AppearanceState>().SubscribeChangesAsync)];

    protected override async Task<Shown?> ReadAsync(CancellationToken cancellationToken) =>
        new((await shell.Get<AppearanceState>().GetAsync(cancellationToken)).Brand);

    protected override void Render(Shown? previous, Shown current)
    {
        label.Text = current.Brand.Label;
        // The icon is decoded only when it differs from the one shown before, so a change to the
        // label alone keeps the current bitmap. With no icon, the old bitmap stays.
        if (current.Brand.Icon is { } icon && icon != previous?.Brand.Icon)
        {
            // Icon data is base64 text, and the stream is disposed once the bitmap has been built
            // from it.
            using var image = new MemoryStream(Convert.FromBase64String(icon.Data));
            mark.Source = new Bitmap(image);
        }
    }

    public sealed record Shown(ThemeBrand Brand);
}
