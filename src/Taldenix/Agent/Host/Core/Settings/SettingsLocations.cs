using System.Collections.Concurrent;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// The on-disk locations of the agent's settings.
///
/// Settings live in a dotted folder. <see cref="HomeDirectory"/> is that folder
/// and holds the global <c>settings.json</c> file. <see cref="UserDirectory"/>
/// is the folder that contains <see cref="HomeDirectory"/>.
///
/// Below that folder, a <c>projects</c> folder holds one JSON file per known
/// project, named after the project ID. Each file records the project's
/// display name and its working directory.
///
/// Contains methods to locate each settings file and to read a project's
/// working directory.
/// </summary>
public sealed record SettingsLocations(
    string HomeDirectory,
    Func<Guid, CancellationToken, Task<SettingsProject>> Project)
{
    /// <summary>The folder that holds the settings, inside the home folder.</summary>
    public const string FolderName = ".agent-ds";

    /// <summary>The settings file within the folder.</summary>
    public const string FileName = "settings.json";

    /// <summary>The subfolder that holds one JSON file per known project.</summary>
    public const string ProjectsFolderName = "projects";

    /// <summary>
    /// Settings under <paramref name="homeDirectory"/>; a project is read from its file in the
    /// projects folder (its <c>name</c> and <c>workingDirectory</c>), and an unknown one is null.
    /// </summary>
    public SettingsLocations(string homeDirectory)
        : this(homeDirectory, (projectId, cancellationToken) => ReadProjectAsync(homeDirectory, projectId, cancellationToken))
    {
    }

    private static async Task<SettingsProject> ReadProjectAsync(string homeDirectory, Guid projectId, CancellationToken cancellationToken)
    {
        var path = Path.Combine(homeDirectory, ProjectsFolderName, projectId.ToString("D").ToLowerInvariant() + ".json");
        if (!File.Exists(path))
        {
            return null!;
        }

        await using var stream = File.OpenRead(path);
        using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        return root.TryGetProperty("name", out var name) && root.TryGetProperty("workingDirectory", out var directory)
            ? new SettingsProject(name.GetString() ?? string.Empty, directory.GetString() ?? string.Empty)
            : null!;
    }

    /// <summary>
    /// Projects remembered here win over the Project callback; entries stay until ForgetProject
    /// removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SettingsProject> roster = new();

    /// <summary>Where the signed-in user's global settings live.</summary>
    public static string UserHome =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            FolderName);

    /// <summary>
    /// The folder that contains the home folder.
    /// </summary>
    public string UserDirectory { get; init; } =
        Path.GetDirectoryName(
            Path.GetFullPath(HomeDirectory).TrimEnd(Path.DirectorySeparatorChar))
        ?? HomeDirectory;

    /// <summary>What the merged settings chain is layered over.</summary>
    public ISettingsRoster Roster { get; init; }

    /// <summary>Where the global (non-project) settings file lives.</summary>
    public string HomeFile =>
        Path.Combine(HomeDirectory, FileName);

    /// <summary>Where one project's settings file lives, by its ID.</summary>
    public string ProjectFile(Guid projectId)
    {
        // The empty GUID is refused so no file named after all-zero digits is ever addressed.
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project ID cannot be empty.", nameof(projectId));
        }

        // The ID is formatted as lowercase "D" so the file name stays the same however the GUID
        // was written, e.g. "3f2a…-…-….json" in the projects folder.
        return Path.Combine(
            HomeDirectory,
            ProjectsFolderName,
            projectId.ToString("D").ToLowerInvariant() + ".json");
    }

    /// <summary>
    /// Reads the working directory recorded for a project, or
    /// <see langword="null"/> if the project is unknown.
    /// </summary>
    public async Task<string?> ProjectDirectory(Guid projectId, CancellationToken cancellationToken) =>
        (await FindProjectAsync(projectId, cancellationToken).ConfigureAwait(false))?.WorkingDirectory;

    /// <summary>
    /// A remembered project is returned without calling the Project callback, so a cached entry
    /// hides any later change to the project's file.
    /// </summary>
    public async Task<SettingsProject?> FindProjectAsync(Guid projectId, CancellationToken cancellationToken) =>
        roster.TryGetValue(projectId, out var project)
            ? project
            : await this.Project(projectId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Adds or replaces the cached project for an ID; a second call with the same ID overwrites the
    /// first.
    /// </summary>
    public void RememberProject(Guid projectId, SettingsProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Same rule as ProjectFile, so a remembered project always has an ID that maps to a file.
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project ID cannot be empty.", nameof(projectId));
        }

        roster[projectId] = project;
    }

    /// <summary>
    /// Forgetting an unknown ID does nothing.
    /// </summary>
    public void ForgetProject(Guid projectId) => roster.TryRemove(projectId, out _);
}
