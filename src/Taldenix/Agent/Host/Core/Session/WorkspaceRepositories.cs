namespace Taldenix.Agent.Host.Core.Session;

// A workspace's repositories, the settings file's `Workspace` entries resolved against the
// project's own folders. An entry up to `|` names a Git repository, with the branch after `|`
// as its `Base`. Each `Problem` is what is wrong with the entry, `null` for a good one.
public sealed record WorkspaceRepository(string Entry, string Repository, string Base, string Problem)
{
    // The repository's folder name.
    public string FolderName => Path.GetFileName(Repository);
}

// The accepted places for workspace repositories and the reading of the `Workspace` entries
// against them. The places are the project's own directories and their immediate child
// directories; any other repository is rejected.
public static class WorkspaceRepositories
{
    // One `WorkspaceRepository` per non-blank entry, in their order: an absolute repository
    // part is normalized, and the part after `|` is the base. Accepted places are the
    // project's directories and their immediate child directories. The repositories on
    // this list cannot share a folder name, since that is the name assumed inside the sandbox.
    public static IReadOnlyList<WorkspaceRepository> Read(IReadOnlyList<string> entries,
        IReadOnlyList<string> projectDirectories)
    {
        ArgumentNullException.ThrowIfNull(projectDirectories);
        // A null entry list reads as empty, but the project directories must be given; blank
        // entries are dropped before any check, so they produce no row.
        var nonempty = (entries ?? Array.Empty<string>()).Where(entry => !string.IsNullOrWhiteSpace(entry)).ToArray();
        if (nonempty.Length == 0)
        {
            return Array.Empty<WorkspaceRepository>();
        }
        var places = Places(projectDirectories);
        var records = new List<WorkspaceRepository>();
        foreach (var entry in nonempty)
        {
            // Trimming each part lets spaces sit around the bar; an entry with no bar or with two
            // bars has a part count other than 2 and is reported by Problem.
            var parts = entry.Split('|', StringSplitOptions.TrimEntries);
            // Only a well-formed absolute part is normalized, so the Repository of a rejected
            // entry keeps the text as written.
            var repository = parts.Length == 2 && Path.IsPathFullyQualified(parts[0])
                ? Normalize(parts[0]) : parts[0];
            var branch = parts.Length == 2 ? parts[1] : string.Empty;
            records.Add(new WorkspaceRepository(entry, repository, branch,
                Problem(parts, repository, places, records)));
        }
        return records;
    }

    // The repositories offered to a proposal: the project's own directories and their
    // immediate child directories that are each a Git repository.
    public static IReadOnlyList<string> Discover(IReadOnlyList<string> projectDirectories)
    {
        var repositories = new List<string>();
        repositories.AddRange(Places(projectDirectories).Where(IsRepository));
        return repositories.AsReadOnly();
    }

    // Each project directory followed by its immediate child directories, normalized: the
    // places accepted for a workspace repository, shared by the reading and the discovery.
    private static List<string> Places(IReadOnlyList<string> projectDirectories)
    {
        ArgumentNullException.ThrowIfNull(projectDirectories);
        var places = new List<string>();
        // Ordinal comparison keeps places that differ only in case apart, and a directory listed
        // twice, or also a child of another, is kept once at its first position.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var directory in projectDirectories.Where(folder => !string.IsNullOrWhiteSpace(folder)).Select(Normalize))
        {
            if (seen.Add(directory))
            {
                places.Add(directory);
            }
            foreach (var child in Children(directory))
            {
                if (seen.Add(child))
                {
                    places.Add(child);
                }
            }
        }
        return places;
    }

    // The immediate directories of a project directory, normalized, Git's own folder left out —
    // no repository lives directly in it, so it is not offered as one.
    private static IEnumerable<string> Children(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }
        try
        {
            var children = new List<string>();
            // Trimming the separator makes children compare equal to normalized entries; the
            // ordinal sort gives a stable order for discovery.
            children.AddRange(Directory.EnumerateDirectories(folder).Select(Path.TrimEndingDirectorySeparator)
                .Where(child => !string.Equals(Path.GetFileName(child), ".git", StringComparison.Ordinal))
                .Order(StringComparer.Ordinal));
            return children.AsReadOnly();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static bool IsRepository(string folder) => Directory.Exists(folder) && Path.Exists(Path.Combine(folder, ".git"));

    private static string? Problem(string[] parts, string repository, List<string> places, List<WorkspaceRepository> earlier)
    {
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return "it needs a repository and a base, as <repository> | <base>";
        }
        if (!Path.IsPathFullyQualified(parts[0]))
        {
            return "the repository is not an absolute path";
        }
        // Checked before existence, so a path outside the project is rejected without looking at
        // the disk.
        if (!places.Contains(repository, StringComparer.Ordinal))
        {
            return "the repository is not one of the project's directories or a folder in one";
        }
        if (!Directory.Exists(repository))
        {
            return "the repository folder does not exist";
        }
        if (!Path.Exists(Path.Combine(repository, ".git")))
        {
            return "the repository is not a Git repository";
        }
        // Repository values here are normalized paths, so two spellings of the same folder count
        // as the same repository.
        if (earlier.Any(other => other.Repository == repository))
        {
            return "another entry names the same repository";
        }
        // The repository is reached inside the sandbox at a path named by its folder, and two
        // of those names cannot be the same.
        return earlier.Any(other => other.FolderName == Path.GetFileName(repository))
            ? "another entry's repository has the same folder name" : null;
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}
