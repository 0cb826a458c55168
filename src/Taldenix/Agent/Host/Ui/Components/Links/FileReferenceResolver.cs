using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>
/// One file a reference could name, named the way the workspace renders it and
/// carrying the trusted path of the file itself. The path is what the conversation
/// must open.
/// </summary>
/// <param name="Path">The trusted path of the concrete file entry.</param>
/// <param name="RelativePath">The name under the workspace root, or that path
/// itself beyond it; not the path the conversation acts on.</param>
internal sealed record FileReferenceMatch(string Path, string RelativePath);

/// <summary>The kinds of answer a reference resolves to.</summary>
internal enum FileReferenceResolutionKind
{
    Found,
    Ambiguous,
    NotFound,
    Unreadable,
    Directory,
}

/// <summary>
/// What a reference resolved to. An ambiguous name offers its matches instead
/// of guessing; every other answer names the reason one cannot be made.
/// </summary>
internal sealed record FileReferenceResolution(
    FileReferenceResolutionKind Kind,
    FileReferenceMatch? Found,
    IReadOnlyList<FileReferenceMatch> Matches);

/// <summary>
/// Resolves a chat reference against the whole indexed workspace, never a
/// filesystem search under some guessed parent. Rooted spellings compare in
/// trusted full form; filtering by the available file types is the embedder's choice.
/// </summary>
internal static class FileReferenceResolver
{
    internal static async Task<FileReferenceResolution> ResolveAsync(
        IFileScope scope, WorkspaceFileIndex index, FileReference reference,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(reference);
        // An absolute or dot-segmented spelling is a path, not a name: only where
        // it lands against the root settles it.
        IReadOnlyList<string> candidates;
        // Absolute and dot-segmented spellings yield at most one candidate, so they can never be
        // ambiguous.
        if (reference.IsAbsolute || FileReferenceFinder.HasDotSegment(reference.Path))
        {
            var placed = Normalize(reference.IsAbsolute
                ? reference.Path : Path.Combine(index.Root, reference.Path));
            // A spelling that cannot be normalized yields no candidate and ends as NotFound.
            candidates = placed is null ? [] : [placed];
        }
        else
        {
            // The index answers in names relative to its root; the joined paths
            // are what the scope is asked about.
            List<string> found = [.. index.Match(reference.Path).Select(
                relative => Path.Combine(index.Root, relative))];
            candidates = found;
        }
        var matches = new List<FileReferenceMatch>();
        // Ambiguity is only about files: a matching directory is reported only
        // when no file matched.
        var directory = false;
        // An unreadable path must not revoke a usable match; the refusal is
        // reported only when nothing resolved.
        var unreadable = false;
        foreach (var path in candidates)
        {
            FileEntry? entry;
            // An IO or argument failure on one candidate drops only that candidate; an access
            // refusal is also remembered for the final answer.
            try { entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { unreadable = true; continue; }
            catch (Exception exception) when (exception is IOException or ArgumentException) { continue; }
            if (entry is null) continue;
            if (entry.Kind == FileEntryKind.Directory) directory = true;
            else if (entry.Kind == FileEntryKind.File &&
                     matches.All(match => match.Path != entry.Path))
            {
                // The index holds its names and the FileSystem these paths, and
                // an embedder may normalize differently; the link keeps the
                // trusted path and only the display relativizes it.
                matches.Add(new FileReferenceMatch(
                    entry.Path,
                    PathContainment.IsWithin(entry.Path, index.Root)
                        ? Path.GetRelativePath(index.Root, entry.Path) : entry.Path));
            }
        }
        // Files win over a directory, and a directory over an unreadable path; with nothing at all
        // the answer is NotFound.
        return matches.Count switch
        {
            1 => new FileReferenceResolution(
                FileReferenceResolutionKind.Found, matches[0], matches),
            > 1 => new FileReferenceResolution(
                FileReferenceResolutionKind.Ambiguous, null, matches),
            _ when directory => new FileReferenceResolution(
                FileReferenceResolutionKind.Directory, null, []),
            _ when unreadable => new FileReferenceResolution(
                FileReferenceResolutionKind.Unreadable, null, []),
            _ => new FileReferenceResolution(
                FileReferenceResolutionKind.NotFound, null, []),
        };
    }

    // The same trusted spelling the scopes hand the index, so containment is a
    // spelling comparison; null is a spelling the FileSystem could never name.
    private static string? Normalize(string path)
    {
        // The trailing separator is trimmed so `dir/` and `dir` compare as the same spelling.
        try { return Path.TrimEndingDirectorySeparator(PathRules.Current.Resolve(Path.GetFullPath(path))); }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException) { return null; }
    }
}
