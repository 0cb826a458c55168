/*
 * A style collection whose entries come from its paired XAML markup, loaded when an instance is
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Themes;

public sealed partial class ControlStyles : Styles
{
    public ControlStyles()
    {
        // Fills this collection from the XAML markup; without this call the instance holds no
        // styles.
        AvaloniaXamlLoader.Load(this);
    }
}
