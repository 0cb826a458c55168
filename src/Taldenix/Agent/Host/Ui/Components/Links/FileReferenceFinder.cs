using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;

using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>
/// Finds file references in transcript prose, asking the indexed workspace
/// about name-shaped candidates.
/// </summary>
internal sealed partial class FileReferenceFinder(FileOpenerRegistry openers) : IMarkdownLinkFinder
{
    private readonly FileOpenerRegistry openers = openers;

    public event EventHandler? Changed;

    // Replaced when a transcript attaches a different index, so the thread
    // reading a transcript sees a completed reference.
    private WorkspaceFileIndex? index;

    // One handler covers exactly what should end with the transcript: the index
    // it follows, and the registry it reads its extensions from.
    internal IDisposable Use(WorkspaceFileIndex used)
    {
        ArgumentNullException.ThrowIfNull(used);
        Volatile.Write(ref index, used);
        used.FilesChanged += OnChanged;
        openers.ExtensionsChanged += OnChanged;
        // An index that is already ready will raise no load event, so listeners are told now to
        // re-scan text rendered before it attached.
        if (used.IsReady) OnChanged(used, EventArgs.Empty);
        return new Following(used, this);
    }

    public IReadOnlyList<MarkdownTextLink> Find(string text)
    {
        if (string.IsNullOrEmpty(text) || ReadyIndex() is not { } used) return [];
        var extensions = openers.Extensions;
        if (extensions.Count == 0) return [];
        var addresses = WebAddress().Matches(text);
        var links = new List<MarkdownTextLink>();
        var floor = 0;
        // Matches arrive in text order, and the floor is the end of the last accepted link, so two
        // links never overlap.
        foreach (Match match in NameEnd().Matches(text))
        {
            var extension = match.Groups["ext"];
            if (match.Index < floor || !extensions.Contains(extension.Value)) continue;
            // A name inside a web address is never a file reference; ignored matches
            // leave the floor alone, so a later reference may begin inside one.
            var coveredUntil = floor;
            var inAddress = false;
            foreach (Match address in addresses)
            {
                // Addresses arrive in text order, so those starting after this name cannot cover
                // it; coveredUntil keeps the walk back from entering any address before the name.
                if (address.Index > match.Index) break;
                if (match.Index < address.Index + address.Length) inAddress = true;
                coveredUntil = Math.Max(coveredUntil, address.Index + address.Length);
            }
            var pathEnd = extension.Index + extension.Length;
            // A start is sought only past the floor and past any earlier address, so a path never
            // borrows text from a previous link or address.
            if (inAddress || Longest(used, text, coveredUntil, pathEnd) is not { } start) continue;
            var path = text[start..pathEnd];
            // A space cannot ride through markdown link syntax, so it is escaped.
            var target = path.Replace(" ", "%20", StringComparison.Ordinal);
            // An exact line is carried by the target itself, so ordinary text
            // rendering shows the whole reference as one link.
            if (match.Groups["line"].Value is { Length: > 0 } line &&
                FileReference.Parse(path + line)?.Line is { } number)
                target += $"#L{number}";
            // The link spans the line suffix too, while the target carries only the path and the
            // line number.
            links.Add(new MarkdownTextLink(start, match.Index + match.Length - start, target));
            floor = match.Index + match.Length;
        }
        return links;
    }

    public bool Accepts(string target)
    {
        if (ReadyIndex() is not { } used) return false;
        // Like this file's own detection: a typed target is collected only when
        // the extension names a program that would open this kind of file.
        return FileReference.Parse(target) is { } reference
            && openers.Extensions.Contains(Path.GetExtension(reference.Path))
            && Names(used, reference);
    }

    // A bare name is matched against the indexed names; an absolute path, or one
    // with dot segments, is resolved to its full form first, relative ones
    // against the index's root.
    private static bool Names(WorkspaceFileIndex index, FileReference reference)
    {
        if (!reference.IsAbsolute && !HasDotSegment(reference.Path))
            return index.Match(reference.Path).Count > 0;
        string resolved;
        try
        {
            // A relative spelling with dot segments is joined to the root first, so `../x.cs` is
            // judged by where it lands, not by its name.
            resolved = Path.GetFullPath(reference.IsAbsolute
                ? reference.Path
                : Path.Combine(index.Root, reference.Path));
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            // A slip must not fail the markdown; it names no file.
            return false;
        }
        // Within the root the index holds names relative to it.
        if (PathContainment.IsWithin(resolved, index.Root))
            return resolved != index.Root && index.Holds(Path.GetRelativePath(index.Root, resolved));
        // Beyond the root the index is asked about the full path itself.
        return index.HoldsOutside(resolved);
    }

    // Whole segments only: `...`, a longer dot run, is a name, not a dot segment.
    internal static bool HasDotSegment(string path) =>
        path.Split('/', '\\').Any(segment => segment is "." or "..");

    // Characters a file name is made of, besides letters and digits.
    private static bool IsNameCharacter(char character) =>
        char.IsLetterOrDigit(character) || character is '-' or '.' or '_' or '+' or '@';

    // Earliest start within `[floor, pathEnd)` whose path the index names: the
    // scan walks back over names, spaces and separators, then tries every start
    // that follows a space or separator, longest first.
    private static int? Longest(WorkspaceFileIndex index, string text, int floor, int pathEnd)
    {
        var start = pathEnd;
        // Spaces are walked over because names may contain them; which start is right is left to
        // the index below.
        while (start > floor &&
               (IsNameCharacter(text[start - 1]) || text[start - 1] is ' ' or '/' or '\\')) start--;
        // A drive letter stops the walk at its colon; it is taken along, so
        // `C:\code\App.cs` is tried whole.
        if (PathRules.Current.UsesDriveLetters && start - 2 >= floor &&
            text[start - 1] == ':' && char.IsAsciiLetter(text[start - 2]) &&
            start < pathEnd && text[start] is '/' or '\\')
            start -= 2;
        // Starts run from earliest to latest, so the longest path the index names wins: for `see
        // my dir/App.cs`, `my dir/App.cs` is tried before `dir/App.cs` and `App.cs`.
        for (var offset = start; offset < pathEnd; offset++)
        {
            var inSpan = offset == start || text[offset - 1] is ' '
                or '/' or '\\';
            // A start on a space is skipped, so no candidate path begins with one.
            if (!inSpan || text[offset] == ' ') continue;
            if (FileReference.Parse(text[offset..pathEnd]) is { } reference &&
                Names(index, reference)) return offset;
        }
        return null;
    }

    private WorkspaceFileIndex? ReadyIndex()
    {
        var used = Volatile.Read(ref index);
        // An index that is not yet ready answers as if absent, so no link is made or accepted
        // until it has loaded.
        return used is { IsReady: true } ? used : null;
    }

    private void OnChanged(object? sender, EventArgs e) =>
        Changed?.Invoke(this, EventArgs.Empty);

    // A name's extension, with an optional line or range suffix, where no
    // longer name, path or extension continues after it.
    [GeneratedRegex(@"(?<=[\w\-+@])(?<ext>\.[A-Za-z0-9]+)(?<line>:[0-9]+(?::[0-9]+|-[0-9]+)?|#L[0-9]+(?:-L[0-9]+)?)?(?![\w\-+@/\\]|\.[\w])")]
    private static partial Regex NameEnd();

    // A scheme followed by `://` and everything up to whitespace.
    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9+.\-]*://\S+")]
    private static partial Regex WebAddress();

    private sealed class Following(WorkspaceFileIndex used, FileReferenceFinder finder) : IDisposable
    {
        public void Dispose()
        {
            // Both handlers taken in Use are removed here; the finder's index field is left as it
            // was.
            used.FilesChanged -= finder.OnChanged;
            finder.openers.ExtensionsChanged -= finder.OnChanged;
        }
    }
}
