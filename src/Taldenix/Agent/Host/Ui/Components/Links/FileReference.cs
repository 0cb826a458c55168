using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>
/// A link target read as a file reference. A bare reference
/// (<c>src/File.cs</c>) is as native as a <c>file://</c> URL; what
/// disqualifies a target is a URI scheme other than file, or a file URL on
/// another machine.
/// </summary>
internal sealed partial record FileReference(string Path, bool IsAbsolute, int? Line)
{
    /// <summary>
    /// Returns null for blank input, a non-file scheme, a file URL naming another host, a bad
    /// escape, control characters, an empty path or a relative file URL. Any line number found is 1
    /// or greater.
    /// </summary>
    internal static FileReference? Parse(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
        {
            return null;
        }

        // Surrounding whitespace is dropped before any pattern is matched, because every pattern
        // is anchored to the start or the end.
        string target = href.Trim();
        int? line = null;

        // #L10[-L20] fragment (GitHub-style):
        int hash = target.IndexOf('#', StringComparison.Ordinal);
        if (hash >= 0)
        {
            // The fragment is cut off even when it is not an L-number, so "x.cs#top" gives path
            // "x.cs" with no line.
            line = FragmentLine(target[(hash + 1)..]);
            target = target[..hash];
        }

        // Query before scheme checks: file:///C:/x.cs?line=9.
        int query = target.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0)
        {
            // Everything after '?' is discarded, so a line given in the query string is never
            // read.
            target = target[..query];
        }

        // path:LINE and path:LINE:COL suffix:
        if (line is null)
        {
            // This runs only when no fragment gave a line, so "a.cs:5#L9" reads line 9 and keeps
            // ":5" as part of the path.
            Match suffix = LineSuffix().Match(target);
            if (suffix.Success)
            {
                // "a.cs:12:3" gives line 12 and ignores the column. A value of 0, or one that
                // overflows int, leaves the line null, but the suffix is still stripped.
                line = Positive(suffix.Groups[1].Value);
                target = target[..suffix.Index];
            }
        }

        bool fromFileUrl = false;
        Match scheme = SchemePattern().Match(target);
        if (scheme.Success)
        {
            // A scheme that looks like a drive letter means a Windows path,
            // so the whole target is treated as a path.
            if (!Taldenix.Agent.Sdk.PathRules.Current.UsesDriveLetters || scheme.Groups[1].Length != 1)
            {
                // A scheme is any letter-led token before ':', so http, mailto and data all end
                // here.
                if (!string.Equals(scheme.Groups[1].Value, "file", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                fromFileUrl = true;
                target = target[scheme.Length..];
                if (target.StartsWith("//", StringComparison.Ordinal))
                {
                    // file://localhost/path targets the local machine like
                    // file:///path; anything else is another machine.
                    int slash = target.IndexOf('/', 2);
                    // For "//server/share/x" the host is "server". For "///x" it is empty, which
                    // means the local machine.
                    string host = slash < 0 ? target[2..] : target[2..slash];
                    if (host.Length > 0
                        && !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    target = slash < 0 ? string.Empty : target[slash..];
                }
            }
        }

        string path;
        try
        {
            // Escapes are decoded after the scheme checks, so an encoded ':' or '#' in the path is
            // never taken as a scheme or a fragment.
            path = Uri.UnescapeDataString(target);
        }
        catch (UriFormatException)
        {
            return null;
        }
        // This also catches control characters that only appear after %-decoding, such as %0A.
        if (path.Length == 0 || path.Any(char.IsControl))
        {
            return null;
        }

        // file:///C:/x.cs carries a leading slash before the drive.
        if (fromFileUrl && Taldenix.Agent.Sdk.PathRules.Current.UsesDriveLetters && WindowsFileUrlDrive().IsMatch(path))
        {
            // "/C:/x.cs" becomes "C:/x.cs", so the drive-letter test below sees a fully qualified
            // path.
            path = path[1..];
        }

        // On drive-letter platforms, a rooted but drive-less path such as "\x" counts as absolute
        // only when it starts with '/'.
        bool absolute = path.StartsWith('/')
            || (Taldenix.Agent.Sdk.PathRules.Current.UsesDriveLetters && System.IO.Path.IsPathFullyQualified(path));
        // A file URL must name an absolute location. Bare references may be relative.
        if (fromFileUrl && !absolute)
        {
            return null;
        }

        return new FileReference(path, absolute, line);
    }

    private static int? FragmentLine(string fragment)
    {
        Match match = FragmentPattern().Match(fragment);
        return match.Success ? Positive(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Rejects zero, negative and overflowing numbers, so a line is always at least 1.
    /// </summary>
    private static int? Positive(string digits) =>
        int.TryParse(digits, out int n) && n > 0 ? n : null;

    [GeneratedRegex("^([A-Za-z][A-Za-z0-9+.\\-]*):")]
    private static partial Regex SchemePattern();

    [GeneratedRegex("^L([0-9]+)(?:-L[0-9]+)?$")]
    private static partial Regex FragmentPattern();

    /// <summary>
    /// Anchored at the end. ":10-20" also matches and yields 10, which is the start of the range.
    /// </summary>
    [GeneratedRegex(":([0-9]+)(?::[0-9]+|-[0-9]+)?$")]
    private static partial Regex LineSuffix();

    [GeneratedRegex("^/[A-Za-z]:[/\\\\]")]
    private static partial Regex WindowsFileUrlDrive();
}
