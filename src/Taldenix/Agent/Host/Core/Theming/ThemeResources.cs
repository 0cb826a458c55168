namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Builds the resource-name-to-value map the host UI applies for a theme.</summary>
public static class ThemeResources
{
    private static readonly int[] BrushOpacities = [3, 10, 15, 20, 30, 40, 60, 80, 90];

    /// <summary>
    /// Resolved colours (parsed where Avalonia reads them, with their brushes, else kept as text), chrome radii and
    /// shadows, the theme's font faces, the typography scale and each text entry's stack and size.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Build(Theme theme, TypographyOverrides typography)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(typography);
        var resources = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (name, value) in theme.ResolvedColours())
        {
            if (!Avalonia.Media.Color.TryParse(value, out var colour))
            {
                resources[name] = value;
                continue;
            }
            // The views paint with "<colour>.brush", and with "<colour>.brush.<percent>" at the
            // opacities they name ("bg.brush.60" is the background at 60%).
            resources[name] = colour;
            resources[name + ".brush"] = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(colour);
            foreach (var percent in BrushOpacities)
                resources[$"{name}.brush.{percent}"] = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(colour, percent / 100d);
        }
        foreach (var (key, value) in theme.Chrome.Resources())
            resources[key] = value;
        resources["font-faces"] = theme.Fonts.Faces;
        resources["font-scale"] = typography.Scale;
        // Each text entry the theme declares gives the views "font-<entry>", its stack (the host
        // resolves it into a family through "font-stacks"), and "font-size-<entry>" at the scale.
        var stacks = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in TextEntries.All.Where(entry => theme.Fonts.Entries?.ContainsKey(entry.Key) == true))
        {
            var resolved = typography.Resolve(theme, null, entry);
            stacks["font-" + entry.Key] = resolved.Stack;
            resources["font-size-" + entry.Key] = resolved.Size * typography.Scale;
        }
        resources["font-stacks"] = stacks;
        return resources;
    }

    /// <summary>
    /// The font family for a stack of comma-separated names, each name a face the theme loaded
    /// (taken from its font collection, "fonts:taldenix-theme") or else a system family.
    /// </summary>
    public static Avalonia.Media.FontFamily Family(string stack, IReadOnlySet<string> loaded)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(loaded);
        var names = stack.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => loaded.Contains(name) ? $"fonts:taldenix-theme#{name}" : name);
        return Avalonia.Media.FontFamily.Parse(string.Join(", ", names));
    }
}
