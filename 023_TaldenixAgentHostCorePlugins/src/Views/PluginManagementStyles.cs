using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// Style set for plugin management screens; its contents come from the paired XAML markup file.
/// </summary>
public sealed class PluginManagementStyles : Styles
{
    public PluginManagementStyles()
    {
        // Populates this instance from markup at construction; without it the style set stays
        // empty.
        AvaloniaXamlLoader.Load(this);
    }
}
