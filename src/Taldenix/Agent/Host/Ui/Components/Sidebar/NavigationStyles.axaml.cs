/*
 * A style collection whose entries are defined in its paired XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar
{
    public sealed partial class NavigationStyles : Styles
    {
        public NavigationStyles()
        {
            // Fills this collection with the styles declared in the matching XAML file.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
