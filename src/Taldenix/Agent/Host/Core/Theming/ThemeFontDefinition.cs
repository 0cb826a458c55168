using System.Collections.Generic;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>A single embedded font face.</summary>
public sealed record ThemeFontFace(
    string Family,
    int Weight,
    string Style,
    string Data);

/// <summary>Optional font roles used by the host UI.</summary>
public sealed record ThemeFontRoles(
    string? Ui = null,
    string? Code = null,
    string? Heading = null);

/// <summary>A typography value.</summary>
public sealed record ThemeTextEntry(
    double Size,
    string? Family = null);

/// <summary>Font values supplied by a theme package.</summary>
public sealed record ThemeFontDefinition(
    IReadOnlyList<ThemeFontFace>? Faces = null,
    ThemeFontRoles? Defaults = null,
    IReadOnlyDictionary<string, ThemeFontRoles>? Sections = null,
    IReadOnlyDictionary<string, ThemeTextEntry>? Entries = null);
