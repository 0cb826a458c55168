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
/// Style set for plugin management screens; its contents are the compiled form of its markup
/// (PluginManagementStyles.Generated.cs).
/// </summary>
public sealed partial class PluginManagementStyles : Styles
{
    public PluginManagementStyles()
    {
        // Populates this instance at construction; without it the style set stays empty.
        PopulateStyles(null!, this);
    }
}
