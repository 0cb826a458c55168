/*
 * Static helpers that edit TypographyOverrides records by returning modified copies built with
 * with-expressions. Overrides have two levels. The "global" scope holds role fonts (ui, code,
 * heading) and a scale percentage. Named sections hold dictionaries of entry choices. Fixed
 * targets and roles carry display labels, and further section names come from saved overrides and
 * the theme. The editing helpers prune as they go, so clearing the last value drops its role set
 * or section instead of leaving an empty one.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Theming;

public static class TypographyScopes
{
    public const string Global = "global";
    public const string UiRole = "ui";
    public const string CodeRole = "code";
    public const string HeadingRole = "heading";

    /// <summary>
    /// Target keys are excluded from NamedSections, so only additional sections are listed there.
    /// </summary>
    public static ImmutableArray<(string Key, string Label)> Targets { get; } = ImmutableArray.Create(
        (Global, "Everywhere"),
        ("navigation", "Sidebar"),
        ("transcript", "Conversation"),
        ("tools", "Tools"),
        ("settings", "Settings"));

    public static ImmutableArray<(string Key, string Label)> Roles { get; } = ImmutableArray.Create(
        (UiRole, "Interface font"),
        (CodeRole, "Code font"),
        (HeadingRole, "Heading font"));

    /// <summary>
    /// Merges section names from the saved overrides, the theme's fonts and the current selection,
    /// drops target keys, dedupes and sorts ordinally. For example, saved {"editor"}, theme
    /// {"tools","editor"} and selected "chat" give ["chat","editor"].
    /// </summary>
    public static ImmutableArray<string> NamedSections(
        TypographyOverrides saved,
        Theme theme,
        string selected) =>
        (saved.Sections?.Keys ?? [])
            .Concat(theme.Fonts?.Sections?.Keys ?? [])
            .Append(selected)
            .Where(key => Targets.All(item => item.Key != key))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToImmutableArray();

    /// <summary>
    /// Rejects the reserved "global" key and leaves every other check to Theme.IsSafeName.
    /// </summary>
    public static bool IsValidSectionName(string name) => name is not Global && Theme.IsSafeName(name);

    public static TypographyRole? Saved(TypographyOverrides saved, string role) => Role(saved.Global, role);

    public static TextEntryChoice? Saved(TypographyOverrides saved, string section, string entry) =>
        saved.Sections?.GetValueOrDefault(section)?.GetValueOrDefault(entry);

    public static TypographyOverrides WithRole(
        TypographyOverrides saved,
        string role,
        Func<TypographyRole?, TypographyRole?> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        // A missing role set starts as all-null, so the change delegate sees null for the current
        // role.
        var roles = saved.Global ?? new TypographyRoles(null, null, null);
        var requested = change(Role(roles, role));
        // A result without a font stack counts as clearing the role.
        if (requested?.Stack is null)
            requested = null;

        roles = role switch
        {
            UiRole => roles with { Ui = requested },
            CodeRole => roles with { Code = requested },
            HeadingRole => roles with { Heading = requested },
            _ => throw new ArgumentOutOfRangeException(nameof(role))
        };

        // When all three roles end up null, the whole global set is dropped, and ScalePercent is
        // kept. For example, clearing Code when only Code was set yields Global null.
        return saved with
        {
            Global = roles.Ui is null && roles.Code is null && roles.Heading is null ? null : roles
        };
    }

    public static TypographyOverrides WithEntry(
        TypographyOverrides stored,
        string section,
        string entry,
        TextEntryChoice? choice)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // Works on ordinal immutable copies, so the stored record is left unchanged.
        var sections = Sections(stored);
        var entries = sections.GetValueOrDefault(section)
            is { } current
                ? current.ToImmutableDictionary(StringComparer.Ordinal)
                : ImmutableDictionary<string, TextEntryChoice>.Empty;
        // A null choice, or one with neither stack nor size, removes the entry, and removing the
        // last entry removes the section itself.
        entries = choice is null || choice is { Stack: null, Size: null }
            ? entries.Remove(entry)
            : entries.SetItem(entry, choice);
        return stored with
        {
            Sections = entries.IsEmpty ? sections.Remove(section) : sections.SetItem(section, entries)
        };
    }

    public static TypographyOverrides Without(TypographyOverrides saved, string scope)
    {
        ArgumentNullException.ThrowIfNull(saved);

        // Clearing the global scope also clears the scale percentage; any other scope removes that
        // section, and removing an absent one changes nothing.
        return scope == Global
            ? saved with { Global = null, ScalePercent = null }
            : saved with { Sections = Sections(saved).Remove(scope) };
    }

    /// <summary>Whether Without would remove anything for this scope.</summary>
    public static bool HasSaved(TypographyOverrides saved, string scope) => scope == Global
        ? saved.Global is not null || saved.ScalePercent is not null
        : saved.Sections?.ContainsKey(scope) == true;

    /// <summary>
    /// Null sections become an empty dictionary, so callers can Remove or SetItem without null
    /// checks.
    /// </summary>
    private static ImmutableDictionary<string, IReadOnlyDictionary<string, TextEntryChoice>> Sections(
        TypographyOverrides saved) =>
        (saved.Sections ?? ImmutableDictionary<string, IReadOnlyDictionary<string, TextEntryChoice>>.Empty)
            .ToImmutableDictionary(StringComparer.Ordinal);

    public static (ImmutableArray<string> Embedded, ImmutableArray<string> System) FontFamilies(
        Theme theme,
        IEnumerable<string> system)
    {
        ArgumentNullException.ThrowIfNull(theme);

        // Embedded and installed lists are both deduplicated and sorted case-insensitively.
        // Installed families drop names already embedded and names SafeFamily rejects, so system
        // ["Arial","inter"] with embedded ["Inter"] yields ["Arial"] if SafeFamily accepts Arial.
        var embedded = (theme.Fonts?.Faces ?? [])
            .Select(face => face.Family)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToImmutableArray();
        var installed = system
            .Where(ThemeFonts.SafeFamily)
            .Where(family => !embedded.Contains(family, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToImmutableArray();
        return (embedded, installed);
    }

    /// <summary>
    /// Null roles give null, and unknown keys throw even when roles is null.
    /// </summary>
    private static TypographyRole? Role(TypographyRoles? roles, string role) => role switch
    {
        UiRole => roles?.Ui,
        CodeRole => roles?.Code,
        HeadingRole => roles?.Heading,
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };
}
