using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Runs a search for grep and files_search: resolves the roots, lists the files under them through the
/// conversation's file scope in ordinal order, keeps those the globs admit, and pages the scan through
/// <see cref="SearchPage"/>, handing out a cursor where a page stops.
/// </summary>
internal sealed class FileSearch(FilesServices services)
{
    /// <summary>How long one page may scan before it stops between files.</summary>
    internal static readonly TimeSpan PageTime = TimeSpan.FromSeconds(10);

    /// <summary>How long the scan of one file may take before it is skipped.</summary>
    internal static readonly TimeSpan FileTime = TimeSpan.FromSeconds(5);

    /// <summary>Folders a search passes over unless it asks for excluded entries; .git is passed over always.</summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal) { ".git", "node_modules", "bin", "obj", ".vs", "dist", "target", "tmp" };

    public async Task<AgentToolResult> RunAsync(string toolId, JsonElement input, SearchRequest request, PageRequest page,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // files_search may ask for paths by globs alone, with no query; then every file counts.
        var target = request.Query is { Length: > 0 } query ? query : "request";
        Func<string, bool>? isMatch = null;
        if (request.Query is { Length: > 0 })
        {
            try
            {
                var options = RegexOptions.CultureInvariant | (request.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                var expression = new Regex(request.Regex ? request.Query : Regex.Escape(request.Query), options, TimeSpan.FromSeconds(1));
                isMatch = expression.IsMatch;
            }
            catch (ArgumentException invalid)
            {
                return services.Refuse(context, target, ToolErrors.InvalidInput(request.Fields.Query, "is not a valid regular expression: " + invalid.Message));
            }
        }
        Glob[] globs;
        try
        {
            globs = [.. request.Globs.Select(glob => new Glob(glob))];
        }
        catch (ArgumentException invalid)
        {
            return services.Refuse(context, target, ToolErrors.InvalidInput(request.Fields.Globs, invalid.Message));
        }

        var key = new CursorKey(context.Owner, toolId, CursorQuery.Hash(input));
        var started = services.Time.GetTimestamp();
        SearchCursor state;
        if (page.Cursor is { } continued)
        {
            var taken = services.Cursors.Take(continued, key);
            if (ToolErrors.ForCursor(taken) is { } rejected) return services.Refuse(context, target, rejected);
            if (taken.State is not SearchCursor resumed) return services.Refuse(context, target, ToolErrors.ExpiredCursor());
            state = resumed;
        }
        else
        {
            state = new SearchCursor();
            List<string> candidates = [];
            foreach (var (requested, field) in request.Roots)
            {
                var (root, refusal) = await CanonicalPath.ResolveCheckedAsync(context, field, requested, ToolEffect.Read, cancellationToken).ConfigureAwait(false);
                if (refusal is not null) return services.Refuse(context, target, refusal);
                if (root!.Entry is null) return services.Refuse(context, target, ToolErrors.Missing(requested));
                if (root.Entry.Kind != FileEntryKind.Directory)
                {
                    candidates.Add(root.Path);
                    continue;
                }
                await ListAsync(context.Files, root.Path, root.Path, globs, request.IncludeExcluded, candidates, state, cancellationToken).ConfigureAwait(false);
            }
            state.Candidates = [.. candidates.Distinct(StringComparer.Ordinal)];
        }

        var result = new ToolResultBuilder(services.Implementation, context.AvailableTools, target, page.MaxBytes);
        var search = new SearchPage(services, request, isMatch, state, new ScopeSource(context.Files), result, started);
        await search.RunAsync(cancellationToken).ConfigureAwait(false);
        return search.Finish(key);
    }

    /// <summary>Lists a folder's files in ordinal order, depth first; a folder that cannot be listed becomes a skipped entry.</summary>
    private static async Task ListAsync(IFileScope files, string root, string folder, Glob[] globs, bool includeExcluded,
        List<string> candidates, SearchCursor state, CancellationToken cancellationToken)
    {
        IReadOnlyList<FileEntry> entries;
        try
        {
            entries = await files.ListAsync(folder, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            state.Pending.Add(new SkippedFile(folder, exception is UnauthorizedAccessException ? "denied" : "unreadable"));
            return;
        }
        foreach (var entry in entries.OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            if (entry.Kind == FileEntryKind.Directory)
            {
                if (entry.Name != ".git" && (includeExcluded || !Excluded.Contains(entry.Name)))
                    await ListAsync(files, root, entry.Path, globs, includeExcluded, candidates, state, cancellationToken).ConfigureAwait(false);
            }
            else if (entry.Kind == FileEntryKind.File)
            {
                var relative = Path.GetRelativePath(root, entry.Path).Replace('\\', '/');
                if (globs.Length == 0 || globs.Any(glob => glob.Matches(relative)))
                    candidates.Add(entry.Path);
            }
        }
    }

    /// <summary>Opens the files of the conversation's scope; a file that is gone, refused or unreadable is skipped.</summary>
    private sealed class ScopeSource(IFileScope files) : ISearchSource
    {
        public async Task<SearchContent> OpenAsync(string path, CancellationToken cancellationToken) =>
            new(await files.OpenReadAsync(path, cancellationToken).ConfigureAwait(false), null);

        public string? SkipReason(Exception error) => error switch
        {
            UnauthorizedAccessException => "denied",
            FileNotFoundException or DirectoryNotFoundException => "missing",
            IOException or InvalidDataException => "unreadable",
            _ => null
        };
    }
}

/// <summary>A file the source could open, or why it skipped it.</summary>
internal sealed record SearchContent(Stream? Content, string? Skipped);

/// <summary>A file or folder a search passed over, and why.</summary>
internal sealed record SkippedFile(string Path, string Reason)
{
    public string Unit => Path + " (skipped: " + Reason + ")";

    public JsonObject Json() => new() { ["path"] = Path, ["reason"] = Reason };
}

/// <summary>Where a paged search stands: the files it scans, the next file and match, and its running totals.</summary>
internal sealed class SearchCursor : ICursorState
{
    public string[] Candidates { get; set; } = [];
    public List<SkippedFile> Pending { get; } = [];
    public int NextFile { get; set; }
    public long NextUnit { get; set; }
    public bool CountedCurrent { get; set; }
    public long Count { get; set; }
    public long ScannedFiles { get; set; }
    public bool AnySkipped { get; set; }

    public long EstimatedBytes => 64 + Candidates.Sum(path => 32L + path.Length * 2) + Pending.Sum(entry => 64L + entry.Path.Length * 2);
}
