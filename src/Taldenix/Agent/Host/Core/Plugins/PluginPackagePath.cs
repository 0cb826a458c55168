/*
 * Turns package URL segments and package-relative paths into one canonical spelling, or rejects
 * them with an exception. DecodeUrlSegment first checks that every percent escape has two hex
 * digits. It then decodes each run of consecutive escapes as one strict UTF-8 byte sequence and
 * refuses results that contain a separator. Normalize unifies separators and Unicode form and
 * checks each segment against Windows-portable naming rules. NormalizeFiles runs Normalize over a
 * list and records every file and parent folder in one case-insensitive map, so collisions are
 * caught. None of this touches the filesystem.
 */
using System.Globalization;
using System.Text;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Canonicalizes a package URL segment and package-relative file path.</summary>
public static class PluginPackagePath
{
    /// <summary>
    /// The second argument makes decoding throw on invalid bytes and encoding throw on unpaired
    /// surrogates instead of substituting replacement characters; the first suppresses a byte order
    /// mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Decodes one UTF-8 URL segment and rejects malformed escapes or invalid text.</summary>
    public static string DecodeUrlSegment(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // This pass validates every escape before any decoding, so the decode loop below can read
        // two hex characters after each '%' without bounds checks; "ab%4" fails here because index
        // + 2 reaches the length.
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '%')
            {
                continue;
            }
            if (index + 2 >= value.Length || !char.IsAsciiHexDigit(value[index + 1]) || !char.IsAsciiHexDigit(value[index + 2]))
            {
                throw new InvalidDataException("Package URL contains an invalid percent escape.");
            }
            // Skips the two digits so that in "%25" the digits are not rescanned as text.
            index += 2;
        }
        var output = new StringBuilder();
        var position = 0;
        while (position < value.Length)
        {
            if (value[position] != '%')
            {
                output.Append(value[position++]);
                continue;
            }
            // Consecutive escapes are collected into one byte list because a multibyte character
            // spans several escapes: "%C3%A9" gives bytes C3 A9, which decode together to "é",
            // while decoding C3 alone would fail.
            var bytes = new List<byte>();
            do
            {
                bytes.Add(byte.Parse(value.AsSpan(position + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                position += 3;
            } while (position < value.Length && value[position] == '%');
            // An incomplete sequence, such as "%C3" followed by a literal character, throws
            // DecoderFallbackException, which is rethrown as InvalidDataException.
            try { output.Append(StrictUtf8.GetString(bytes.ToArray())); }
            catch (DecoderFallbackException exception) { throw new InvalidDataException("Package URL contains invalid UTF-8 percent escapes.", exception); }
        }
        var decoded = output.ToString();
        // This check runs after decoding so that "%2F" or "%5C" cannot slip a separator into what
        // callers treat as a single segment; literal slashes are refused too.
        if (decoded.Contains('/', StringComparison.Ordinal) || decoded.Contains('\\', StringComparison.Ordinal)) { throw new InvalidDataException("Package URL contains an encoded separator alias."); }
        return decoded;
    }

    /// <summary>Returns a validated folder-relative candidate path; it never pretends that this API proves filesystem containment.</summary>
    public static string Normalize(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // With backslashes unified first, "a\b" and "a/b" give the same result, and NFC makes
        // composed and decomposed accented letters identical for the comparison in NormalizeFiles.
        var normalized = path.Replace('\\', '/').Normalize(NormalizationForm.FormC);
        foreach (var segment in normalized.Split('/'))
        {
            // A segment must be non-empty, which rejects leading, trailing or doubled slashes and
            // so absolute paths. It must not be "." or "..", and must have no control character or
            // Windows-reserved character; ':' excludes drive letters. It must also not end in a
            // dot or space and must not be a device name.
            if (segment.Length != 0 && segment is not ("." or "..") &&
                !segment.Any(static character => character < 0x20 || character is '"' or '*' or ':' or '<' or '>' or '?' or '|') &&
                !segment.EndsWith('.') && !segment.EndsWith(' ') &&
                !IsDeviceName(segment))
            {
                continue;
            }
            throw new ArgumentException("A package path must name a portable relative file without empty, escaping or aliased segments.", nameof(path));
        }
        // The count is discarded; the call exists so that an unpaired surrogate throws
        // EncoderFallbackException.
        StrictUtf8.GetByteCount(normalized);
        return normalized;
    }

    /// <summary>Normalizes file paths and rejects files that collide after case-insensitive, Unicode-normalized comparison.</summary>
    public static IReadOnlyList<string> NormalizeFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var normalized = new List<string>();
        // Keys compare ordinal case-insensitively, while the value keeps the exact spelling and
        // whether the entry is a file.
        var entries = new Dictionary<string, (string Path, bool IsFile)>(StringComparer.OrdinalIgnoreCase);
        void AddEntry(string name, bool isFile)
        {
            if (entries.TryGetValue(name, out var existing))
            {
                // A repeated key is accepted only for a folder spelled identically: "a/x.txt" and
                // "a/y.txt" share folder "a". "A/y.txt" after them throws, as do a duplicate file
                // and a file named like a folder.
                if (isFile || existing.IsFile || !StringComparer.Ordinal.Equals(name, existing.Path))
                {
                    throw new ArgumentException("Package paths collide after Unicode normalization and case-insensitive comparison.", nameof(paths));
                }
                return;
            }
            entries.Add(name, (name, isFile));
        }
        foreach (var path in paths)
        {
            var value = Normalize(path);
            // Registers each parent prefix as a folder: "a/b/c.txt" adds "a" and "a/b" before the
            // file itself.
            for (var index = value.IndexOf('/'); index >= 0; index = value.IndexOf('/', index + 1))
            {
                AddEntry(value[..index], false);
            }
            AddEntry(value, true);
            // Output keeps input order and the normalized spelling, not the map's keys.
            normalized.Add(value);
        }
        return normalized.AsReadOnly();
    }

    private static bool IsDeviceName(string segment)
    {
        // Only the text before the first dot counts, so "con.txt" and "NUL.tar.gz" are both device
        // names.
        var stem = segment.Split('.')[0];
        // COM and LPT match only when followed by one digit 1–9 or a superscript one, two or
        // three, so "COM1" matches and "COM10" does not.
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9');
    }
}
