/*
 * A style collection for the shell, filled from the XAML markup tied to this class when it is
 * constructed.
 */
namespace Taldenix.Agent.Host.Ui.Themes;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Media.Transformation;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Host.Ui;
using Avalonia.Controls.Shapes;
public sealed partial class ShellStyles : Avalonia.Styling.Styles
{
    public ShellStyles()
    {
        // Loading the markup into this instance adds its styles; without this call the collection
        // would stay empty.
        AvaloniaXamlLoader.Load(this);
    }
}
