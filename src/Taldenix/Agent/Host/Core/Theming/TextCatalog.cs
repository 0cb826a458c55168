/*
 * Defines the fixed list of text entries a theme can size, each with a key, display name and role,
 * and checks that throw InvalidDataException for unknown keys or for sizes outside the allowed
 * range.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace Taldenix.Agent.Host.Core.Theming;

public sealed record TextEntry(string Key, string Name, string Role);

public static class TextEntries
{
    internal const string UiRole = "ui";
    internal const string CodeRole = "code";
    internal const string HeadingRole = "heading";
    internal const double MinimumSize = 8;
    internal const double MaximumSize = 48;

    public static ImmutableArray<TextEntry> All { get; } = ImmutableArray.Create(
        new TextEntry("body", "Body text", UiRole),
        new TextEntry("control", "Control text", UiRole),
        new TextEntry("title", "Titles and labels", UiRole),
        new TextEntry("secondary", "Secondary text", UiRole),
        new TextEntry("small", "Small text", UiRole),
        new TextEntry("caption", "Captions", UiRole),
        new TextEntry("code", "Code", CodeRole),
        new TextEntry("heading-1", "Heading 1", HeadingRole),
        new TextEntry("heading-2", "Heading 2", HeadingRole),
        new TextEntry("heading-3", "Heading 3", HeadingRole),
        new TextEntry("heading-4", "Heading 4", HeadingRole),
        new TextEntry("heading-5", "Heading 5", HeadingRole),
        new TextEntry("heading-6", "Heading 6", HeadingRole));

    /// <summary>
    /// Searches by exact, case-sensitive key and returns null when no entry matches, so callers can
    /// test membership.
    /// </summary>
    internal static TextEntry? Find(string key) =>
        All.FirstOrDefault(entry => entry.Key == key);

    internal static void RequireKnown(string key)
    {
        // A null key fails here before Find runs, and the message then shows an empty key.
        if (key is null || Find(key) is null)
        {
            throw new InvalidDataException($"Unknown text entry {key}.");
        }
    }

    internal static void RequireSize(double size)
    {
        // NaN and infinities are rejected first; the bounds are inclusive, so 8 and 48 pass while
        // 7.5 or 48.1 throw.
        if (!double.IsFinite(size) || size is < MinimumSize or > MaximumSize)
        {
            throw new InvalidDataException(
                "Text sizes must be between " +
                $"{MinimumSize} and {MaximumSize}.");
        }
    }
}
