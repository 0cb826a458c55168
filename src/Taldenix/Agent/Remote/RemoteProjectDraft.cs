namespace Taldenix.Agent.Remote;

/// <summary>The project imported for a checked-out folder, prepared for an edit.</summary>
public sealed class RemoteProjectDraft
{
    /// <summary>The default checkout branch.</summary>
    public const string DefaultBase = "origin/dev";

    /// <summary>Creates a draft for an imported project so it can be edited.</summary>
    /// <param name="project">The project as it is stored.</param>
    public RemoteProjectDraft(RemoteProjectDetail project)
    {
        System.ArgumentNullException.ThrowIfNull(project);
        ProjectId = project.Id;
        Name = project.Name;
        AgentName = project.AgentName ?? string.Empty;
        Icon = project.Icon;
        Color = project.Color;
        Instructions = project.Instructions ?? string.Empty;
        Primary = project.WorkingDirectory;
        // Copies are taken so edits to the draft's lists never reach the stored project or the
        // snapshot.
        Directories = [.. project.GrantedDirectories];
        ReadDirectories = [.. project.ReadDirectories];
        DefaultModel = project.DefaultModel;
        FilePermission = project.FilePermission;
        WorkspaceRepositories = [.. project.WorkspaceRepositories.Select(entry => entry.Entry)];
        Checked = project.WorkspaceRepositories;
        // The snapshot is taken after every property is set, so Dirty compares later edits against
        // exactly what was read; taking it earlier would mark an untouched draft as changed.
        initial = ToEdit();
    }

    /// <summary>Creates a draft from a folder nothing imported yet names.</summary>
    /// <param name="folder">The checked-out folder.</param>
    public RemoteProjectDraft(string folder)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Trailing separators are dropped first so "/src/app/" names the project "app" rather than
        // an empty segment; a folder made only of separators falls back to the folder text itself.
        var trimmed = folder.TrimEnd('/', '\\');
        var separator = trimmed.LastIndexOfAny(['/', '\\']);
        var last = trimmed[(separator + 1)..];
        Name = last.Length > 0 ? last : folder;
        Primary = folder;
        // Taken after Name and Primary are set, so a fresh draft only counts as changed once the
        // user edits it.
        initial = ToEdit();
    }

    private readonly RemoteProjectEdit initial;

    /// <summary>The project to edit; null creates a project.</summary>
    public System.Guid? ProjectId { get; }
    /// <summary>The project's name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>The name of the agent this project uses; empty when it has none.</summary>
    public string AgentName { get; set; } = string.Empty;
    /// <summary>The project's icon name; null leaves the project without one.</summary>
    public string? Icon { get; set; }
    /// <summary>The project's color as #RRGGBB; null leaves the project without one.</summary>
    public string? Color { get; set; }
    /// <summary>The project's instructions; empty writes none.</summary>
    public string Instructions { get; set; } = string.Empty;
    /// <summary>The project's working directory.</summary>
    public string Primary { get; private set; }
    /// <summary>The directories the project may change on disk.</summary>
    public List<string> Directories { get; } = [];
    /// <summary>The directories the project may read.</summary>
    public List<string> ReadDirectories { get; } = [];
    /// <summary>The project's default model, when it has one.</summary>
    public RemoteModelRoute? DefaultModel { get; set; }
    /// <summary>What project work may change on disk.</summary>
    public string FilePermission { get; set; } = "ReadOnly";
    /// <summary>The project's repositories, as folder | reference.</summary>
    public List<string> WorkspaceRepositories { get; } = [];
    /// <summary>The repositories the project already records.</summary>
    public System.Collections.Generic.IReadOnlyList<RemoteWorkspaceRepository> Checked { get; set; } = System.Array.Empty<RemoteWorkspaceRepository>();

    /// <summary>The checked-out folders the project has no record of yet.</summary>
    public System.Collections.Generic.IReadOnlyList<string> UnlistedFolders => [.. Enumerable.Concat([Primary], Directories).Where(
        folder => Checked.All(entry => entry.Repository != folder.TrimEnd('/', '\\')))];

    /// <summary>The color problem, or null when it is empty or well formed.</summary>
    public string? ColorProblem => string.IsNullOrWhiteSpace(Color) || (Color.Length == 7
        && Color[0] == '#' && Enumerable.Skip(Color, 1).All(System.Uri.IsHexDigit))
            ? null : "Choose a color in #RRGGBB format.";

    /// <summary>Whether the edit differs from the project as it was read.</summary>
    public bool Dirty => ToEdit() with
    {
        GrantedDirectories = initial.GrantedDirectories,
        ReadDirectories = initial.ReadDirectories,
        WorkspaceRepositories = initial.WorkspaceRepositories
    } != initial
        || !ToEdit().GrantedDirectories.SequenceEqual(initial.GrantedDirectories, System.StringComparer.Ordinal)
        || !(ToEdit().ReadDirectories ?? System.Array.Empty<string>()).ToHashSet(System.StringComparer.Ordinal).SetEquals(initial.ReadDirectories ?? System.Array.Empty<string>())
        || !ToEdit().WorkspaceRepositories.SequenceEqual(initial.WorkspaceRepositories, System.StringComparer.Ordinal);

    /// <summary>Lists a checked-out folder as a directory the project may change files under.</summary>
    public void AddFolder(string folder)
    {
        // The working directory and folders already listed are skipped, so no folder appears twice
        // among the changeable directories.
        if (!string.IsNullOrWhiteSpace(folder) && folder != Primary && !Directories.Contains(folder))
        {
            Directories.Add(folder);
            // A folder the project may change is also listed as readable.
            ReadDirectories.Add(folder);
        }
    }

    /// <summary>Makes a listed folder the project's working directory; the old one stays listed.</summary>
    public void MakePrimary(string folder)
    {
        // Only a folder already listed can become primary; otherwise nothing changes.
        if (!Directories.Remove(folder)) return;
        // The old working directory goes to the front, so "/a" primary with ["/b"] becomes "/b"
        // primary with ["/a"].
        Directories.Insert(0, Primary);
        Primary = folder;
    }

    /// <summary>Adds a repository for a folder the project has no record of, or declines it.</summary>
    /// <param name="folder">A listed folder with no record yet.</param>
    /// <param name="reference">The reference to match, such as main or origin/dev.</param>
    public bool AddRepository(string folder, string reference)
    {
        // The folder must still lack a record, so a folder the project already records, or one
        // just added here, can't gain a second repository line through this call.
        if (!UnlistedFolders.Contains(folder) || string.IsNullOrWhiteSpace(reference)
            || WorkspaceRepositories.Any(line => line.StartsWith(folder + " | ", System.StringComparison.Ordinal))) return false;
        WorkspaceRepositories.Add(folder + " | " + reference.Trim());
        return true;
    }

    /// <summary>What must be accepted before the draft may become a project.</summary>
    public RemoteProjectCheck ToCheck() => new(Primary, [.. Directories], [.. WorkspaceRepositories])
    {
        ReadDirectories = [.. ReadDirectories]
    };

    /// <summary>The saved project's settings.</summary>
    public RemoteProjectEdit ToEdit() => new(ProjectId, Name.Trim(), Optional(AgentName), Icon, Optional(Color),
        Optional(Instructions), Primary, [.. Directories], DefaultModel, FilePermission, [.. WorkspaceRepositories])
    {
        ReadDirectories = [.. ReadDirectories]
    };

    /// <summary>
    /// Blank text becomes null and the rest is trimmed, so "  " and "" both save as no value.
    /// </summary>
    private static string? Optional(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
