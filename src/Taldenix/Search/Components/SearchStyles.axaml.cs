/*
 * Avalonia style collection that fills itself from its XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Taldenix.Search.Components;

public sealed partial class SearchStyles : Styles
{
    public SearchStyles()
    {
        // Loads the styles during construction, so every new instance arrives populated.
        AvaloniaXamlLoader.Load(this);
    }
}
