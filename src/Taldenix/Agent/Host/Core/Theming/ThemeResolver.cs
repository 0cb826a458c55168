/*
 * Builds complete Theme values from ThemeDefinition records in two steps: Baseline fills gaps with
 * empty colours, empty fonts and default brand and chrome, then Resolve layers another definition
 * over that baseline. Colours merge key by key, while fonts, brand and chrome are replaced whole
 * whenever the definition supplies them.
 */
using System.Collections.Frozen;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Turns validated theme definitions into complete themes.</summary>
public static class ThemeResolver
{
    /// <summary>The standalone theme every other theme is resolved on top of.</summary>
    public static Theme Baseline(ThemeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return new Theme(
            definition.Id,
            definition.Name,
            definition.Dark ?? false,
            definition.Colours ?? FrozenDictionary<string, string>.Empty,
            Fonts(definition.Fonts),
            definition.Brand ?? new ThemeBrand(),
            definition.Chrome ?? new ThemeChrome());
    }

    /// <summary>A definition's own values win; whatever it leaves out comes from the baseline.</summary>
    public static Theme Resolve(Theme baseline, ThemeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(definition);
        // Copies the baseline colours with ordinal, case-sensitive keys, so a definition's
        // "accent" overwrites the baseline's "accent" but "Accent" is added as a separate entry.
        var colours = new Dictionary<string, string>(baseline.Colours, StringComparer.Ordinal);
        foreach (var (name, value) in definition.Colours ?? FrozenDictionary<string, string>.Empty)
            colours[name] = value;
        return new Theme(
            definition.Id,
            definition.Name,
            definition.Dark ?? baseline.Dark,
            colours.ToFrozenDictionary(StringComparer.Ordinal),
            definition.Fonts is null ? baseline.Fonts : Fonts(definition.Fonts),
            definition.Brand ?? baseline.Brand,
            definition.Chrome ?? baseline.Chrome);
    }

    /// <summary>
    /// Null fonts still yield a ThemeFonts, with no faces and null defaults, sections and entries.
    /// </summary>
    private static ThemeFonts Fonts(ThemeFontDefinition? fonts) =>
        new(fonts?.Faces ?? Array.Empty<ThemeFontFace>(), fonts?.Defaults, fonts?.Sections, fonts?.Entries);
}
