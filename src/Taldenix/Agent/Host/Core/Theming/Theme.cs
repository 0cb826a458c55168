/*
 * Turns a theme's raw colour map into the full token set the host renders with. ResolvedColours
 * first drops entries whose name or value fails the character and length filters. It then adds
 * defaults in a fixed order: sidebar tokens, color- aliases from the Surfaces table, foregrounds
 * chosen for contrast, an inline-code colour and link, and prompt colours. Each stage reads tokens
 * written by earlier ones, so the order matters. Contrast decisions parse only #rgb or #rrggbb hex
 * into sRGB luminance, and values in other forms are left out of those calculations.
 */
using System.Globalization;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Hosted colour, font and brand contract.</summary>
public sealed record Theme(
    string Id, string Name, bool Dark, IReadOnlyDictionary<string, string> Colours,
    ThemeFonts Fonts, ThemeBrand Brand, ThemeChrome Chrome)
{
    /// <summary>Missing optional semantic entries inherit their required surface.</summary>
    public IReadOnlyDictionary<string, string> ResolvedColours()
    {
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        // Unsafe entries are dropped silently rather than rejected, so a bad value behaves as if
        // the theme never supplied it.
        foreach (var (name, value) in Colours)
            if (IsSafeName(name) && IsSafeValue(value)) resolved[name] = value;
        // Sidebar tokens fall back to the theme's own muted and faint colours.
        resolved.TryAdd("sidebar-muted", resolved["muted"]);
        resolved.TryAdd("sidebar-faint", resolved["faint"]);
        // Fills color-<semantic> from its base token only when the theme has not set it, so panel
        // #222 with no color-card gives color-card #222. This must run before the contrast loop,
        // which reads these aliases.
        foreach (var (dependant, surface) in Surfaces)
            if (!resolved.ContainsKey("color-" + dependant) && resolved.TryGetValue(surface, out var value))
                resolved["color-" + dependant] = value;
        // Only the name is used: "primary-foreground" is cut at its last "-foreground" to find
        // "color-primary", the background to read against.
        foreach (var (semantic, _) in Contrasts)
        {
            if (resolved.ContainsKey("color-" + semantic)
                || !resolved.TryGetValue("color-" + semantic[..semantic.LastIndexOf("-foreground", StringComparison.Ordinal)], out var background))
                continue;
            // A brightness guess, replaced below whenever background, bg and text all parse as
            // hex.
            var preferred = IsLight(background) ? "bg" : "text";
            // Keeps whichever of bg or text contrasts more with the background, e.g. against
            // #ffffff (luminance 1) a bg of #000000 scores 1.05 / 0.05 = 21.
            if (TryLuminance(background, out var backgroundLum)
                && resolved.TryGetValue("bg", out var bg) && resolved.TryGetValue("text", out var text)
                && TryLuminance(bg, out var bgLum) && TryLuminance(text, out var textLum))
                preferred = Contrast(backgroundLum, bgLum) > Contrast(backgroundLum, textLum) ? "bg" : "text";
            if (resolved.TryGetValue(preferred, out var value))
                resolved["color-" + semantic] = value;
        }
        // Derive code-inline and link unless the package supplies them.
        if (!resolved.ContainsKey("code-inline")
            && resolved.TryGetValue("warn", out var warn) && resolved.TryGetValue("text", out var fg)
            && resolved.TryGetValue("bg", out var backdrop))
            resolved["code-inline"] = Readable(warn, fg, backdrop);
        if (!resolved.ContainsKey("link") && resolved.TryGetValue("accent", out var accent))
            resolved["link"] = accent;
        // The prompt cards' rule, choice rows and choice marks follow a theme colour unless the
        // theme names its own.
        foreach (var (token, colour) in PromptColours)
            if (resolved.TryGetValue(colour, out var value)) resolved.TryAdd(token, value);
        return resolved;
    }

    /// <summary>
    /// Blends the colour toward the text colour in 5% steps and returns the first mix reaching 4.5
    /// contrast with the background. Step 0 is the colour itself as lowercase #rrggbb. If no step
    /// qualifies it returns the text colour, and unparsable input comes back unchanged.
    /// </summary>
    private static string Readable(string colour, string text, string background)
    {
        if (!TryRgb(colour, out var c) || !TryRgb(text, out var t)
            || !TryLuminance(background, out var backgroundLuminance)) return colour;
        // Midway from 255 to 0 gives Math.Round(127.5) = 128.
        int Mix(int start, int end, double amount)
            => (int)Math.Round(start + (end - start) * amount);
        for (var step = 0; step <= 20; step++)
        {
            var amount = step / 20d;
            var candidate = string.Create(CultureInfo.InvariantCulture,
                $"#{Mix(c.R, t.R, amount):x2}{Mix(c.G, t.G, amount):x2}{Mix(c.B, t.B, amount):x2}");
            if (TryLuminance(candidate, out var luminance)
                && Contrast(luminance, backgroundLuminance) >= ReadableContrast) return candidate;
        }
        return text;
    }

    /// <summary>
    /// Only # plus 3 or 6 hex digits is accepted, and the short form doubles each digit, so "#f80"
    /// yields (255, 136, 0).
    /// </summary>
    private static bool TryRgb(string colour, out (int R, int G, int B) rgb)
    {
        int Channel(int index) => colour.Length == 4
            ? Convert.ToInt32($"{colour[index]}{colour[index]}", 16)
            : Convert.ToInt32(colour.Substring(1 + (index - 1) * 2, 2), 16);

        rgb = default;
        if (colour.Length is not 4 and not 7 || colour[0] != '#'
            || !colour.Skip(1).All(char.IsAsciiHexDigit)) return false;
        rgb = (Channel(1), Channel(2), Channel(3));
        return true;
    }

    /// <summary>
    /// Weighted brightness on a 0–255 scale, where above 140 counts as light. Only the length and #
    /// are checked, so bad digits show up as the FormatException caught below.
    /// </summary>
    private static bool IsLight(string colour)
    {
        int Channel(int index) => colour.Length == 4
            ? Convert.ToInt32($"{colour[index]}{colour[index]}", 16)
            : Convert.ToInt32(colour.Substring(1 + (index - 1) * 2, 2), 16);
        if (colour.Length is not 4 and not 7 || colour[0] != '#') return false;
        try
        { return (Channel(1) * 299 + Channel(2) * 587 + Channel(3) * 114) / 1000d > 140d; }
        catch (FormatException)
        { return false; }
    }

    private static readonly (string Semantic, string Surface)[] Surfaces =
    [
        ("background", "bg"), ("foreground", "text"), ("card", "panel"), ("card-foreground", "text"),
        ("popover", "panel"), ("popover-foreground", "text"), ("sidebar", "panel"), ("sidebar-foreground", "text"),
        ("sidebar-border", "line"), ("sidebar-accent", "raised"), ("sidebar-accent-foreground", "text"),
        ("sidebar-primary", "accent"), ("sidebar-ring", "accent"), ("sidebar-muted-foreground", "muted"),
        ("sidebar-faint", "faint"), ("muted", "raised"), ("muted-foreground", "muted"), ("accent", "raised"),
        ("accent-foreground", "text"), ("secondary", "raised"), ("secondary-foreground", "text"),
        ("border", "line"), ("input", "line"), ("ring", "accent"), ("primary", "accent"),
        ("destructive", "danger"), ("destructive-text", "danger"), ("success", "ok"), ("success-text", "ok"),
        ("positive", "ok"), ("positive-text", "ok"), ("warning", "warn"), ("warning-text", "warn"),
        ("info", "accent"), ("info-text", "accent")
    ];
    /// <summary>
    /// Applied with TryAdd, so a theme's own value for any of these tokens wins.
    /// </summary>
    private static readonly (string Token, string Colour)[] PromptColours =
        [("prompt-card-rule", "accent"), ("prompt-choice", "bg"), ("choice-selected", "accent"), ("choice-recommended", "ok")];
    private static readonly (string Semantic, string Surface)[] Contrasts =
    [
        ("primary-foreground", "accent"), ("sidebar-primary-foreground", "accent"),
        ("destructive-foreground", "danger"), ("success-foreground", "ok"), ("positive-foreground", "ok"),
        ("warning-foreground", "warn"), ("info-foreground", "accent")
    ];
    private const double ReadableContrast = 4.5;

    /// <summary>
    /// Ratio from 1 for equal luminances to 21 for black against white, with 0.05 added to each
    /// side.
    /// </summary>
    private static double Contrast(double left, double right)
        => (Math.Max(left, right) + 0.05) / (Math.Min(left, right) + 0.05);
    /// <summary>
    /// Linearises each sRGB channel and then weights it, giving 0 for black and 1 for white.
    /// </summary>
    private static bool TryLuminance(string colour, out double luminance)
    {
        double Channel(int channel)
        {
            var value = channel / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        luminance = 0;
        if (!TryRgb(colour, out var rgb)) return false;
        luminance = 0.2126 * Channel(rgb.R) + 0.7152 * Channel(rgb.G) + 0.0722 * Channel(rgb.B);
        return true;
    }
    internal static bool IsSafeName(string name)
        => name.Length is > 0 and <= 40 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    /// <summary>
    /// Admits hex and parenthesised comma lists but no quotes, semicolons or braces.
    /// </summary>
    internal static bool IsSafeValue(string value)
        => value.Length is > 0 and <= 60
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '#' or '%' or '(' or ')' or ',' or '.');

    /// <summary>Themes bundled with the host.</summary>
    public static IReadOnlyList<Theme> BuiltIn => BundledThemeCatalog.Themes;
}
