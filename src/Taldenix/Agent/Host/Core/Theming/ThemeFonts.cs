/*
 * Holds the font capabilities a theme declares: embedded WOFF2 faces, default and per-section
 * font-stack roles, and per-key text entries. Validate checks every part, throws
 * InvalidDataException at the first bad value, and returns a copy with immutable collections and
 * re-encoded face data. Same compares two instances by content. SafeFamily, SafeStack and
 * ValidateRoles hold the character rules these checks share.
 */
namespace Taldenix.Agent.Host.Core.Theming;
/// <summary>Theme font capabilities received before CreateInstance.</summary>
public sealed record ThemeFonts(
    IReadOnlyList<ThemeFontFace> Faces,
    ThemeFontRoles? Defaults = null,
    IReadOnlyDictionary<string, ThemeFontRoles>? Sections = null,
    IReadOnlyDictionary<string, ThemeTextEntry>? Entries = null)
{
    /// <summary>
    /// Limit on decoded bytes per face: 512 × 1024 = 524288.
    /// </summary>
    internal const int MaximumFaceBytes = 512 * 1024;

    /// <summary>
    /// True for the same reference, or when Defaults match, Faces match in order, and Sections and
    /// Entries hold the same keys with equal values in any order.
    /// </summary>
    internal static bool Same(ThemeFonts? left, ThemeFonts? right) =>
        ReferenceEquals(left, right) ||
        (left is not null && right is not null && left.Defaults == right.Defaults &&
            left.Faces.SequenceEqual(right.Faces) && left.Sections.Count == right.Sections.Count &&
            left.Sections.All(pair => right.Sections.TryGetValue(pair.Key, out var other) && pair.Value == other) &&
            left.Entries.Count == right.Entries.Count &&
            left.Entries.All(pair => right.Entries.TryGetValue(pair.Key, out var other) && pair.Value == other));

    /// <summary>The host validates faces at plugin events.</summary>
    internal ThemeFonts Validate()
    {
        if (Faces is null) throw new InvalidDataException("Theme fonts require a faces array.");
        var faces = new List<ThemeFontFace>();
        var seen = new HashSet<(string, int, string)>();
        foreach (var face in Faces)
        {
            // Weight must lie in 1..1000 inclusive, and style is matched case-sensitively, so
            // "Italic" fails.
            if (face is null || !SafeFamily(face.Family) || face.Weight is < 1 or > 1000 || face.Style is not ("normal" or "italic" or "oblique") || face.Data is null)
                throw new InvalidDataException("Invalid theme font family, weight, style or data.");
            // A face is identified by family, weight and style, with ordinal string comparison, so
            // "Inter" and "inter" are distinct faces.
            if (!seen.Add((face.Family, face.Weight, face.Style))) throw new InvalidDataException("Duplicate theme font face.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(face.Data); }
            catch (FormatException exception) { throw new InvalidDataException("Theme font data must be base64 WOFF2.", exception); }
            // Both checks apply to the decoded bytes, whose first four bytes must be the WOFF2
            // signature.
            if (bytes.Length > MaximumFaceBytes || !bytes.AsSpan().StartsWith("wOF2"u8))
                throw new InvalidDataException("Theme font data must begin with wOF2 and be at most 512 KB per face.");
            // Re-encoding stores the canonical base64 of the decoded bytes and drops any
            // whitespace the decoder accepted.
            faces.Add(face with { Data = Convert.ToBase64String(bytes) });
        }
        ValidateRoles(Defaults);
        var sections = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, ThemeFontRoles>(StringComparer.Ordinal);
        // A missing Sections or Entries map is treated as empty, so the returned record never
        // carries a null map there.
        foreach (var (name, roles) in Sections ?? System.Collections.Immutable.ImmutableDictionary<string, ThemeFontRoles>.Empty)
        {
            if (!Theme.IsSafeName(name) || roles is null) throw new InvalidDataException("Invalid theme font section.");
            ValidateRoles(roles);
            sections.Add(name, roles);
        }
        var entries = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, ThemeTextEntry>(StringComparer.Ordinal);
        foreach (var (key, entry) in Entries ?? System.Collections.Immutable.ImmutableDictionary<string, ThemeTextEntry>.Empty)
        {
            // TextEntries rejects unknown keys and sizes, and Family is checked only when present.
            TextEntries.RequireKnown(key);
            if (entry is null) throw new InvalidDataException($"Invalid text entry {key}.");
            TextEntries.RequireSize(entry.Size);
            if (entry.Family is { } family && !SafeStack(family))
                throw new InvalidDataException("Invalid theme font stack.");
            entries.Add(key, entry);
        }
        return this with { Faces = System.Collections.Immutable.ImmutableArray.ToImmutableArray(faces), Sections = sections.ToImmutable(), Entries = entries.ToImmutable() };
    }
    /// <summary>
    /// Allows only nonblank ASCII letters, digits, spaces, hyphens and underscores, so quotes,
    /// commas and semicolons fail.
    /// </summary>
    internal static bool SafeFamily(string? value) => !string.IsNullOrWhiteSpace(value) && value.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_');
    internal static bool SafeStack(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Example: "\"Fira Code\", monospace" yields Fira Code and monospace, and both pass.
        // "a,,b" fails on its empty middle segment.
        foreach (var raw in value.Split(','))
        {
            var name = raw.Trim();
            // Matching quotes are valid around multi-word families; reject unmatched quotes.
            if (name.Length >= 2 && name[0] is '"' or '\'' && name[^1] == name[0]) name = name[1..^1];
            if (!SafeFamily(name)) return false;
        }
        return true;
    }
    internal static void ValidateRoles(ThemeFontRoles? roles)
    {
        if (roles is null) return;
        // Each role is optional, but a role that is present must be a valid stack.
        foreach (var value in new[] { roles.Ui, roles.Code, roles.Heading })
            if (value is not null && !SafeStack(value)) throw new InvalidDataException("Invalid theme font stack.");
    }
}
