using System.Collections.Generic;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Visual theme data read from a theme document.</summary>
public sealed record ThemeDefinition(
    string Id,
    string Name,
    bool? Dark = null,
    IReadOnlyDictionary<string, string>? Colours = null,
    ThemeFontDefinition? Fonts = null,
    ThemeBrand? Brand = null,
    ThemeChrome? Chrome = null);
