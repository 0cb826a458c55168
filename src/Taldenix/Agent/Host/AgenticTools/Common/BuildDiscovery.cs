using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Reads what the workspace declares about its own build and tests.</summary>
static partial class BuildDiscovery
{
    /// <summary>Solutions and projects read in one walk, across every root. Past it the listing says it was cut short.</summary>
    public const int MaximumProjects = 500;

    /// <summary>A project or solution larger than this is not read.</summary>
    public const long MaximumFileBytes = 2_097_152;

    /// <summary>
    /// Folders deeper than this many levels below the workspace are not walked when no solution
    /// names the projects.
    /// </summary>
    const int MaximumDepth = 4;

    /// <summary>Folder names a build or a tool puts declarations in, rather than the project's own.</summary>
    static readonly string[] SkippedFolders = ["bin", "obj", "node_modules", "artifacts", "TestResults", "tmp"];

    /// <summary>Reads the workspace's own declaration, or an empty one with no hash when it has not declared one.</summary>
    public static async Task<WorkspaceConfiguration> ReadConfigurationAsync(IFileScope scope, string workspace, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var file = Path.Combine(workspace, ".agent-ds", "project.json");
        var entry = await scope.GetInfoAsync(file, cancellationToken).ConfigureAwait(false);
        if (entry?.Kind != FileEntryKind.File)
        {
            // A missing declaration, or a folder of that name, yields an empty configuration whose
            // hash is null, which tells it apart from a declared but empty file.
            return new(workspace, ProjectConfiguration.Empty, null);
        }
        var bytes = await ReadAllAsync(scope, file, cancellationToken).ConfigureAwait(false);
        // The hash is taken over the raw bytes, not the decoded text, so a change of encoding or a
        // byte order mark changes it.
        return new(workspace, ProjectConfigurationFile.Parse(Encoding.UTF8.GetString(bytes), file), Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>What the declaration's own launchers need that the tool cannot supply: an executable it expects on the host's <c>PATH</c>, <c>dotnet</c> itself, and the SDK its <c>global.json</c> names.</summary>
    public static async Task<IReadOnlyList<PrerequisiteState>> PrerequisitesAsync(IFileScope scope, WorkspaceConfiguration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(configuration);
        var path = Environment.GetEnvironmentVariable("PATH");
        var prerequisites = new List<PrerequisiteState>();
        foreach (var profile in configuration.Configuration.BuildProfiles)
        {
            if (profile.Launcher is not { } launcher)
            {
                continue;
            }
            var executable = BuildLaunchers.LauncherExecutable(launcher, configuration.Workspace);
            var resolved = Prerequisites.Resolve(executable, configuration.Workspace, path);
            // A profile with no launcher adds nothing here; each one with a launcher adds exactly
            // one entry, present or missing.
            prerequisites.Add(new(executable, resolved is null ? "missing" : "present", resolved is null
                ? "the launcher of build profile " + profile.Name + ": " + Prerequisites.Describe(executable).Detail
                : "the launcher of build profile " + profile.Name + ", at " + resolved));
        }
        var dotnet = Prerequisites.Resolve("dotnet", configuration.Workspace, path);
        prerequisites.Add(new("dotnet", dotnet is null ? "missing" : "present", dotnet ?? "it is not on the host PATH"));
        // The SDK entry is added only when global.json names a version as a string; a file that is
        // absent, not JSON, or without sdk.version adds nothing.
        if (await RequestedSdkAsync(scope, configuration.Workspace, cancellationToken).ConfigureAwait(false) is (var version, var rollForward))
        {
            prerequisites.Add(SdkState(version, rollForward, dotnet));
        }
        return prerequisites;
    }


    /// <summary>Targets named in the given folder and below it, without reading more than a bounded number of projects.</summary>
    public static async Task<TargetListing> TargetsAsync(IFileScope scope, IToolOperationPolicy policy, string workspace, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(policy);
        var skipped = false;
        var targets = new List<BuildTarget>();
        var projects = new List<string>();

        var entries = await scope.ListAsync(workspace, cancellationToken).ConfigureAwait(false);
        var solutions = entries.Where(entry => entry.Kind == FileEntryKind.File && IsSolution(entry.Name)).OrderBy(entry => entry.Path, StringComparer.Ordinal).ToList();
        foreach (var solution in solutions)
        {
            // A solution is named whether or not it could be read: what it includes is not, and the projects it names are listed on their own.
            targets.Add(new(solution.Path, "solution", [], true, null));
            var text = await ReadTextAsync(scope, policy, solution, cancellationToken).ConfigureAwait(false);
            if (text is null)
            {
                skipped = true;
                continue;
            }
            foreach (var reference in SolutionProjects(solution.Name, text))
            {
                // Old solution files spell paths with backslashes; turning them into forward
                // slashes before combining lets the same reference resolve on any host.
                var project = PathRules.Current.Resolve(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(solution.Path)!, reference.Replace('\\', '/'))));
                // Two solutions naming one project list it once, in the order first met, and a
                // project under a build or tool folder is left out as it would be by the walk.
                if (!projects.Contains(project, StringComparer.Ordinal) && !UnderSkippedFolder(workspace, project))
                {
                    projects.Add(project);
                }
            }
        }
        // The walk runs only when no solution is found at the top level; once any solution exists,
        // only what solutions name is read, even when each of them failed to read.
        if (solutions.Count == 0)
        {
            projects.AddRange(await WalkAsync(scope, workspace, cancellationToken).ConfigureAwait(false));
        }
        var read = 0;
        foreach (var path in projects)
        {
            var entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);
            // A solution may name a project that no longer exists or is a folder; such names are
            // dropped rather than marked as skipped.
            if (entry?.Kind != FileEntryKind.File)
            {
                continue;
            }
            // Past the cap a project is still listed, as unreadable, so the count of targets stays
            // whole; with MaximumProjects 500, the 501st existing file is named but never opened.
            // The count rises even when the read fails, so a file that will not read still uses up
            // a place.
            var text = read < MaximumProjects ? await ReadTextAsync(scope, policy, entry, cancellationToken).ConfigureAwait(false) : null;
            read++;
            if (text is null)
            {
                skipped = true;
                targets.Add(new(entry.Path, IsTestName(entry.Name) ? "test-candidate" : "project", [], false, IsTestName(entry.Name) ? "unknown" : null));
                continue;
            }
            var (target, unreadable) = Project(entry, text);
            targets.Add(target);
            skipped |= unreadable;
        }
        return new(targets, skipped);
    }

    /// <summary>A declared build action as JSON: its parameters, and whether each step runs <c>dotnet</c> or another command.</summary>
    public static JsonObject ActionJson(BuildAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return new JsonObject
        {
            ["name"] = action.Name,
            ["purpose"] = action.Purpose,
            ["description"] = action.Description,
            ["parameters"] = new JsonArray(action.Parameters.Select(parameter => (JsonNode)new JsonObject
            {
                ["name"] = parameter.Name,
                ["pattern"] = parameter.Pattern,
                ["description"] = parameter.Description,
            }).ToArray()),
            ["steps"] = new JsonArray(action.Commands.Select((command, index) => (JsonNode)new JsonObject
            {
                ["index"] = index,
                ["kind"] = command.Dotnet is null ? "command" : "dotnet",
            }).ToArray()),
            ["hostBundlePath"] = action.HostBundlePath,
        };
    }

    /// <summary>One project: whether it is a test project, and what its test provider appears to be.</summary>
    /// <remarks>Reads the whole file rather than the first chunk. Entity references are refused, so nothing read this way is inlined text.</remarks>
    static (BuildTarget, bool) Project(FileEntry entry, string text)
    {
        var frameworks = new List<string>();
        var reliable = true;
        var testProject = false;
        var vsTest = false;
        var testingPlatform = false;
        try
        {
            using var reader = XmlReader.Create(new StringReader(text), XmlSettings);
            while (reader.Read())
            {
                // Namespaces are ignored deliberately: old project files did not declare one, and the same name means the same thing either way.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                switch (reader.LocalName)
                {
                    case "TargetFramework" or "TargetFrameworks":
                        foreach (var value in reader.ReadElementContentAsString().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            // A framework built from an MSBuild property cannot be known without
                            // evaluating the project, so it is left out and the list is marked
                            // unreliable rather than holding a literal property reference.
                            if (value.Contains("$(", StringComparison.Ordinal))
                            {
                                reliable = false;
                            }
                            else if (!frameworks.Contains(value, StringComparer.OrdinalIgnoreCase))
                            {
                                frameworks.Add(value);
                            }
                        }
                        break;
                    case "IsTestProject":
                        testProject |= IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "UseMicrosoftTestingPlatformRunner":
                        testingPlatform |= IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "PackageReference":
                        vsTest |= string.Equals(reader.GetAttribute("Include"), "Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // A project that is not well-formed XML is reported as if it could not be read: no
            // frameworks, unreliable, and counted as skipped.
            return (new(entry.Path, IsTestName(entry.Name) ? "test-candidate" : "project", [], false, IsTestName(entry.Name) ? "unknown" : null), true);
        }
        var test = testProject || vsTest || IsTestName(entry.Name);
        // A Testing Platform runner wins over every other sign, so a project with both the test
        // SDK package and that runner is reported unsupported. A name ending in .Tests.csproj
        // alone marks a candidate whose provider is unknown.
        var provider = !test ? null : testingPlatform ? "unsupported" : testProject || vsTest ? "vstest" : "unknown";
        return (new(entry.Path, test ? "test-candidate" : "project", frameworks, reliable, provider), false);
    }

    /// <summary>Every project file at most this many folders below the workspace, leaving out the folders a build or a tool puts things in.</summary>
    static async Task<IReadOnlyList<string>> WalkAsync(IFileScope scope, string workspace, CancellationToken cancellationToken)
    {
        var projects = new List<string>();
        var pending = new Queue<(string Path, int Depth)>([(workspace, 0)]);
        while (pending.TryDequeue(out var folder))
        {
            IReadOnlyList<FileEntry> entries;
            try
            {
                entries = await scope.ListAsync(folder.Path, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                continue;
            }
            foreach (var entry in entries.OrderBy(entry => entry.Name, StringComparer.Ordinal))
            {
                if (entry.Kind == FileEntryKind.File && entry.Name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
                {
                    projects.Add(entry.Path);
                }
                else if (entry.Kind == FileEntryKind.Directory && folder.Depth < MaximumDepth && !Skipped(entry.Name))
                {
                    pending.Enqueue((entry.Path, folder.Depth + 1));
                }
            }
        }
        return projects;
    }

    /// <summary>The projects a solution names, whichever of the two formats it is written in.</summary>
    static IEnumerable<string> SolutionProjects(string name, string text)
    {
        if (name.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
        {
            var references = new List<string>();
            try
            {
                using var reader = XmlReader.Create(new StringReader(text), XmlSettings);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Project" && reader.GetAttribute("Path") is { Length: > 0 } path)
                    {
                        references.Add(path);
                    }
                }
            }
            catch (XmlException)
            {
                // A solution that stops reading as XML keeps the projects named before that point.
            }
            return references;
        }
        // Only entries whose extension ends in proj are kept, which drops the solution folders
        // that old solution files also declare as projects.
        return SlnProject().Matches(text).Select(match => match.Groups["path"].Value).Where(path => Path.GetExtension(path).EndsWith("proj", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A file read through the policy, or nothing when it is too large or will not read.</summary>
    static async Task<string?> ReadTextAsync(IFileScope scope, IToolOperationPolicy policy, FileEntry entry, CancellationToken cancellationToken)
    {
        // A size the scope does not report is not checked here, so such a file is read whole.
        if (entry.Size is { } size && size > MaximumFileBytes)
        {
            return null;
        }
        // The policy is asked before every read; a refusal reads as nothing, the same as a file
        // too large.
        if (!(await policy.CheckAsync(new PathOperation(entry.Path, ToolEffect.Read), cancellationToken).ConfigureAwait(false)).Allowed)
        {
            return null;
        }
        try
        {
            return Encoding.UTF8.GetString(await ReadAllAsync(scope, entry.Path, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>A file's whole content, read to the end.</summary>
    static async Task<byte[]> ReadAllAsync(IFileScope scope, string path, CancellationToken cancellationToken)
    {
        await using var stream = await scope.OpenReadAsync(path, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>The SDK a checkout's <c>global.json</c> names with <c>version</c>, and how it may roll forward, or none when it does not name one.</summary>
    static async Task<(string Version, string? RollForward)?> RequestedSdkAsync(IFileScope scope, string workspace, CancellationToken cancellationToken)
    {
        var file = Path.Combine(workspace, "global.json");
        var entry = await scope.GetInfoAsync(file, cancellationToken).ConfigureAwait(false);
        if (entry?.Kind != FileEntryKind.File)
        {
            return null;
        }
        try
        {
            var parsed = JsonNode.Parse(await ReadAllAsync(scope, file, cancellationToken).ConfigureAwait(false));
            if (parsed is JsonObject { } declaration && declaration["sdk"] is JsonObject { } sdk && sdk["version"] is JsonValue { } version && version.TryGetValue<string>(out var text))
            {
                return (text, sdk["rollForward"] is JsonValue { } roll && roll.TryGetValue<string>(out var allowed) ? allowed : null);
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>Whether the requested SDK is installed beside <c>dotnet</c>, or which ones are when it is not.</summary>
    static PrerequisiteState SdkState(string version, string? rollForward, string? dotnet)
    {
        var name = "dotnet SDK " + version;
        if (dotnet is null)
        {
            return new(name, "unknown", "dotnet was not found, so its SDKs could not be read");
        }
        // The SDK folder sits beside the real dotnet host, so a linked dotnet is followed to its
        // final target first; a plain file keeps its own path.
        var sdks = Path.Combine(Path.GetDirectoryName(new FileInfo(dotnet).ResolveLinkTarget(true)?.FullName ?? dotnet)!, "sdk");
        if (Directory.Exists(Path.Combine(sdks, version)))
        {
            return new(name, "present", Path.Combine(sdks, version));
        }
        // When the exact version is absent the state is unknown rather than missing, since roll
        // forward may still accept an installed SDK; with no rollForward declared, latestPatch is
        // reported.
        var installed = Directory.Exists(sdks) ? Directory.EnumerateDirectories(sdks).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToArray() : [];
        return new(name, "unknown", "global.json requests " + version + " with rollForward " + (rollForward ?? "latestPatch") + "; installed: " + (installed.Length == 0 ? "none" : string.Join(", ", installed)));
    }

    static bool IsSolution(string name) => name.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sln", StringComparison.OrdinalIgnoreCase);

    static bool IsTestName(string name) => name.EndsWith(".Tests.csproj", StringComparison.OrdinalIgnoreCase);

    static bool IsTrue(string value) => string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    static bool Skipped(string folder) => folder.StartsWith('.') || SkippedFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A path outside the workspace is never treated as under a skipped folder, and the project's
    /// own folder is checked, not its file name; a project directly in the workspace gives "." and
    /// is kept.
    /// </summary>
    static bool UnderSkippedFolder(string workspace, string path) =>
        PathContainment.IsWithin(path, workspace) && Path.GetRelativePath(workspace, Path.GetDirectoryName(path)!) is var relative && relative != "." &&
        relative.Split(Path.DirectorySeparatorChar).Any(Skipped);

    /// <summary>Secure-parsing settings: DTDs, and so entities, refused rather than expanded, and nothing resolved from outside.</summary>
    static readonly XmlReaderSettings XmlSettings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    /// <summary>A project named by an old-format solution file.</summary>
    [GeneratedRegex("^Project\\(\"\\{[^}]+\\}\"\\)\\s*=\\s*\"[^\"]*\"\\s*,\\s*\"(?<path>[^\"]+)\"", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex SlnProject();
}
