namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Builds the resource-name-to-value map the host UI applies for a theme.</summary>
public static class ThemeResources
{
    /// <summary>
    /// Resolved colours (parsed where Avalonia reads them, else kept as text), chrome radii and
    /// shadows, the theme's font faces and the typography scale.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Build(Theme theme, TypographyOverrides typography)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(typography);
        var resources = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (name, value) in theme.ResolvedColours())
            resources[name] = Avalonia.Media.Color.TryParse(value, out var colour) ? colour : value;
        foreach (var (key, value) in theme.Chrome.Resources())
            resources[key] = value;
        resources["font-faces"] = theme.Fonts.Faces;
        resources["font-scale"] = typography.Scale;
        return resources;
    }
}
