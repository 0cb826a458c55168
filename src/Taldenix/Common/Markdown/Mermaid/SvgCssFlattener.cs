/*
 * Rewrites an SVG string so that CSS custom properties, color-mix calls, drop-shadow filters and
 * rem lengths become static values. Flatten collects every "--name: value" declaration in the
 * text, lets those in the root svg element's style attribute override them, and hands the map to
 * Evaluate. Evaluate scans for var( and color-mix( calls, finds each closing parenthesis with
 * Match, and substitutes the output of ResolveVar or ResolveMix, both of which recurse back into
 * Evaluate with a growing depth. After substitution, drop-shadow filter declarations are removed
 * and rem lengths are converted to pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Taldenix.Common.Markdown.Mermaid;

/// <summary>Resolves Mermaider's SVG custom properties into concrete static values.</summary>
internal static partial class SvgCssFlattener
{
    /// <summary>
    /// Conversion factor for rem lengths: 1.5rem becomes 24px, written with at most two decimals.
    /// </summary>
    private const double RemPixels = 16d;
    /// <summary>
    /// Captures a property name and its value up to a semicolon, brace, double quote or end of
    /// text; stopping at the quote keeps a value inside a style attribute from running into the
    /// next attribute.
    /// </summary>
    [GeneratedRegex(@"(--[\w-]+)\s*:\s*([^;}""]+?)\s*(?=;|}|""|$)")]
    private static partial Regex Declaration();
    [GeneratedRegex(@"filter\s*:\s*drop-shadow\((?:[^()]|\([^()]*\))*\)\s*;")]
    private static partial Regex CssFilter();
    [GeneratedRegex(@"(-?\d*\.?\d+)rem\b")]
    private static partial Regex Rem();
    [GeneratedRegex(@"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex Hex();
    /// <summary>
    /// Matches a trailing percentage after whitespace, as in "#fff 30%".
    /// </summary>
    [GeneratedRegex(@"\s+(\d*\.?\d+)%$")]
    private static partial Regex Percent();
    [GeneratedRegex(@"<svg[^>]*?\sstyle=""([^""]*)""")]
    private static partial Regex RootStyle();

    internal static string Flatten(string svg)
    {
        Dictionary<string, string> properties = new(StringComparer.Ordinal);
        // A later declaration of the same name overwrites an earlier one.
        foreach (Match match in Declaration().Matches(svg))
        {
            properties[match.Groups[1].Value] = match.Groups[2].Value;
        }

        // Root style declarations are applied second, so they take precedence over declarations
        // found elsewhere.
        Match root = RootStyle().Match(svg);
        if (root.Success)
        {
            foreach (Match match in Declaration().Matches(root.Groups[1].Value))
            {
                properties[match.Groups[1].Value] = match.Groups[2].Value;
            }
        }

        // Substitution runs before rem conversion, so rem lengths that come from resolved
        // variables are converted too.
        string result = Evaluate(svg, properties, 0);
        result = CssFilter().Replace(result, string.Empty);
        result = Rem().Replace(result, match =>
            (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * RemPixels)
                .ToString("0.##", CultureInfo.InvariantCulture) + "px");
        return result;
    }

    private static string Evaluate(string text, Dictionary<string, string> properties, int depth)
    {
        // Caps recursion for self-referencing values such as --a: var(--a); the text at that depth
        // is returned unresolved.
        if (depth > 24)
        {
            return text;
        }
        StringBuilder output = new(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            int variable = text.IndexOf("var(", index, StringComparison.Ordinal);
            int mix = text.IndexOf("color-mix(", index, StringComparison.Ordinal);
            // Takes whichever call starts first, or -1 when neither is present.
            int start = variable < 0 ? mix : mix < 0 ? variable : Math.Min(variable, mix);
            if (start < 0)
            {
                output.Append(text, index, text.Length - index);
                break;
            }
            output.Append(text, index, start - index);
            bool function = start == variable;
            // Offset of the opening parenthesis: "var" is 3 characters and "color-mix" is 9.
            int open = start + (function ? 3 : 9);
            int close = Match(text, open);
            // An unbalanced call is copied through unchanged along with the rest of the text.
            if (close < 0)
            {
                output.Append(text, start, text.Length - start);
                break;
            }
            string inner = text[(open + 1)..close];
            output.Append(function ? ResolveVar(inner, properties, depth) : ResolveMix(inner, properties, depth));
            index = close + 1;
        }
        return output.ToString();
    }

    private static string ResolveVar(string inner, Dictionary<string, string> properties, int depth)
    {
        // Two parts at most, so a fallback such as rgb(1,2,3) inside var(--x, rgb(1,2,3)) stays
        // whole.
        List<string> parts = SplitTopLevel(inner, 2);
        string name = parts[0].Trim();
        if (properties.TryGetValue(name, out string? value))
        {
            return Evaluate(value, properties, depth + 1);
        }
        // An unknown name with no fallback becomes currentColor.
        return parts.Count > 1 ? Evaluate(parts[1].Trim(), properties, depth + 1) : "currentColor";
    }

    private static string ResolveMix(string inner, Dictionary<string, string> properties, int depth)
    {
        // The arguments are evaluated first, so var() stops become hex colours before they are
        // parsed.
        List<string> parts = SplitTopLevel(Evaluate(inner, properties, depth + 1), 3);
        if (parts.Count != 3 || !parts[0].Trim().StartsWith("in srgb", StringComparison.Ordinal))
        {
            // Any form other than three parts starting with "in srgb" yields mid grey.
            return "#808080";
        }
        (double[] first, double? firstWeight) = ParseStop(parts[1]);
        (double[] second, double? secondWeight) = ParseStop(parts[2]);
        // Weight of the first colour: #ff0000 with #0000ff 70% gives 0.3, so red 76.5 rounds to
        // even 76 and blue 178.5 to 178, producing #4c00b2; with no percentages the weight is 0.5.
        double weight = firstWeight ?? (secondWeight is double value ? 1d - value : 0.5d);
        double[] mixed = first.Zip(second, (a, b) => a * weight + b * (1d - weight)).ToArray();
        return "#" + string.Concat(mixed.Select(channel =>
            Math.Clamp((int)Math.Round(channel), 0, 255).ToString("x2", CultureInfo.InvariantCulture)));
    }

    private static (double[] Colour, double? Weight) ParseStop(string stop)
    {
        string text = stop.Trim();
        double? weight = null;
        Match percent = Percent().Match(text);
        if (percent.Success)
        {
            weight = double.Parse(percent.Groups[1].Value, CultureInfo.InvariantCulture) / 100d;
            text = text[..percent.Index].Trim();
        }
        return (ParseColour(text), weight);
    }

    private static double[] ParseColour(string text)
    {
        Match match = Hex().Match(text);
        if (!match.Success)
        {
            // Names, rgb() and other non-hex colours fall back to mid grey.
            return [128, 128, 128];
        }
        string hex = match.Groups[1].Value;
        if (hex.Length == 3)
        {
            // Shorthand digits are doubled, so "f0a" becomes "ff00aa".
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        }
        return
        [
            Convert.ToInt32(hex[..2], 16),
            Convert.ToInt32(hex[2..4], 16),
            Convert.ToInt32(hex[4..6], 16)
        ];
    }

    /// <summary>Returns the closing parenthesis offset at the requested opening parenthesis offset.</summary>
    private static int Match(string text, int open)
    {
        // Counting starts at the opening parenthesis itself, so the returned offset is the
        // parenthesis that brings depth back to zero.
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    private static List<string> SplitTopLevel(string text, int max)
    {
        List<string> result = [];
        int depth = 0;
        int start = 0;
        // Splitting stops once max - 1 pieces exist; everything after becomes the last piece.
        for (int i = 0; i < text.Length && result.Count < max - 1; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0)
            {
                result.Add(text[start..i]);
                start = i + 1;
            }
        }
        result.Add(text[start..]);
        return result;
    }
}
