/*
 * Avalonia style collection whose styles are loaded from its paired XAML.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Taldenix.Agent.Host.Core.Agent.Views
{
    public sealed class ToolsStyles : Styles
    {
        public ToolsStyles()
        {
            // Without this call the collection stays empty.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
