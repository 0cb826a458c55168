/*
 * Loads the embedded theme catalog once, on first access to any public property, and exposes the
 * baseline theme, its style and all listed themes. The manifest names the baseline and each theme
 * resource; the baseline is resolved alone, every other theme is resolved against it, and the
 * result is checked for duplicate IDs. Any malformed or missing resource throws
 * InvalidDataException.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// The reviewed desktop themes, loaded and prepared once. Selection never reads
/// or parses theme resources, and every identifier refers to validated data.
/// </summary>
public static class BundledThemeCatalog
{
    private static readonly Lazy<Catalog> Loaded = new(Load);

    public static Theme Default => Loaded.Value.Default;

    public static AppearanceStyle DefaultStyle => Loaded.Value.Style;

    public static IReadOnlyList<Theme> Themes => Loaded.Value.Themes;

    private static Catalog Load()
    {
        var manifest = System.Text.Json.JsonSerializer.Deserialize<BundledCatalogDocument>(
            ReadResource("catalog.json"), ThemeDocumentReader.Json)
            ?? throw new InvalidDataException("The bundled theme catalog requires an object.");

        // The baseline must appear exactly once and no resource name may repeat; e.g. themes
        // [a,b,a] with default a fails both checks.
        if (manifest.Themes.Count(name => name == manifest.Default) != 1
            || manifest.Themes.Distinct(StringComparer.Ordinal).Count() != manifest.Themes.Count)
            throw new InvalidDataException(
                "The bundled catalog must list its baseline exactly once and contain no repeated resources.");

        var defaultTheme = ThemeResolver.Baseline(
            ThemeDocumentReader.Read(ReadResource(manifest.Default)));
        var themes = System.Collections.Immutable.ImmutableArray.CreateBuilder<Theme>();

        foreach (var resourceName in manifest.Themes)
        {
            // The baseline entry reuses the already-resolved default, so it keeps its position in
            // the list without a second read.
            themes.Add(resourceName == manifest.Default
                ? defaultTheme
                : ThemeResolver.Resolve(defaultTheme, ThemeDocumentReader.Read(ReadResource(resourceName))));
        }

        // Distinct resource names can still resolve to the same theme ID, so IDs are checked
        // separately.
        if (themes.Select(theme => theme.Id).Distinct(StringComparer.Ordinal).Count() != themes.Count)
            throw new InvalidDataException("Bundled theme IDs must be unique.");

        return new Catalog(
            defaultTheme,
            new AppearanceStyle(
                ThemeResources.Build(defaultTheme, TypographyOverrides.Empty),
                defaultTheme.Dark,
                defaultTheme.Brand,
                Name: defaultTheme.Name),
            themes.ToImmutable());
    }

    private static string ReadResource(string name)
    {
        // Rejects names with directory parts, so a name like sub/x.json fails; only bare file
        // names map onto the embedded resource prefix.
        if (Path.GetFileName(name) != name)
            throw new InvalidDataException("Bundled themes must name resource files.");

        using var stream = typeof(BundledThemeCatalog).Assembly.GetManifestResourceStream(
            "Taldenix.Agent.Host.Core.Theming.Bundled." + name)
            ?? throw new InvalidDataException("Bundled theme resource '" + name + "' is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private sealed record BundledCatalogDocument(string Default, IReadOnlyList<string> Themes);

    private sealed record Catalog(
        Theme Default,
        AppearanceStyle Style,
        System.Collections.Immutable.ImmutableArray<Theme> Themes);
}
