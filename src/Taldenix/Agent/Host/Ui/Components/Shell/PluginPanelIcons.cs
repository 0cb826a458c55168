using System.Reflection;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// The icon a plugin panel's manifest names: one of <see cref="AppIcons"/> by name (any case), or
/// SVG path data drawn as a line icon; anything else, or nothing, shows the generic panel icon.
/// </summary>
internal static class PluginPanelIcons
{
    private static readonly Dictionary<string, IconSource> Named = typeof(AppIcons)
        .GetProperties(BindingFlags.Public | BindingFlags.Static)
        .Where(property => property.PropertyType == typeof(IconSource))
        .ToDictionary(property => property.Name, property => (IconSource)property.GetValue(null)!, StringComparer.OrdinalIgnoreCase);

    internal static IconSource Resolve(string? icon) =>
        string.IsNullOrWhiteSpace(icon) ? AppIcons.Menu
        : Named.TryGetValue(icon.Replace("-", string.Empty), out var named) ? named
        : icon[0] is 'M' or 'm' ? IconSource.Line(icon)
        : AppIcons.Menu;
}
