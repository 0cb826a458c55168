namespace Taldenix.Agent.Sdk;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Reads the project's <c>.agent-ds/project.json</c> into <see cref="ProjectConfiguration"/>. A missing file is an empty configuration,
/// and a present file that does not hold to its shape is refused rather than guessed at.
/// </summary>
public static partial class ProjectConfigurationFile {
    /// <summary>The hidden folder that holds the file.</summary>
    public const string FolderName = ".agent-ds";

    /// <summary>The file inside <see cref="FolderName"/>.</summary>
    public const string FileName = "project.json";

    /// <summary>Where the file lives under a project's primary directory.</summary>
    public static string PathFor(string primaryDirectory) => Path.Combine(primaryDirectory, FolderName, FileName);

    private const string ObsoleteBuildCommands = "buildCommands";

    /// <summary>The purposes an action may say it has, and the one an action that says none is filed under.</summary>
    private static readonly string[] Purposes = ["build", "test", "generate", "package", "publish", "deploy", "host-install", "plugin-install", "custom"];

    /// <summary>The value of an action's <c>purpose</c> that marks it as the one that installs the program onto the host.</summary>
    private const string HostInstall = "host-install";

    /// <summary>The value of an action's <c>purpose</c> that marks it as the one that installs the per-effort plugin package onto the host.</summary>
    private const string PluginInstall = "plugin-install";

    /// <summary>The token an action's launcher writes in place of the profile's arguments.</summary>
    private const string ArgvToken = "$argv";

    /// <summary>Syntax a shell gives a word, which a launcher's fixed command line does not carry out.</summary>
    private const string ShellSyntax = "?[]{}$`;|&<>()'\"\\!#";

    /// <summary>
    /// Reads the directory's file. A missing file is an empty configuration, and a malformed one throws with the file named, since
    /// silently ignoring a mistyped configuration would leave the user without the build they asked for.
    /// </summary>
    public static async Task<ProjectConfiguration> ReadAsync(string primaryDirectory, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryDirectory);

        string path = PathFor(primaryDirectory);
        // A missing file is not an error: it reads as the empty configuration, so a project
        // without the folder still loads.
        return File.Exists(path) ? Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), path) : ProjectConfiguration.Empty;
    }

    /// <summary>Parses the file's text, with the source named in any message.</summary>
    public static ProjectConfiguration Parse(string text, string source) {
        try {
            return ParseText(text);
        }
        catch (JsonException jsonException) {
            // Malformed JSON keeps the parser's exception as the inner one, while the message
            // names only the source.
            throw new InvalidDataException($"{source} is not valid JSON.", jsonException);
        }
        catch (InvalidDataException dataException) {
            // Every shape error from the parsing below is rethrown with the source prepended, so
            // the helpers write messages relative to the file and never name it themselves.
            throw new InvalidDataException($"{source}: {dataException.Message}", dataException);
        }
    }

    private static ProjectConfiguration ParseText(string text) {
        using JsonDocument document = JsonDocument.Parse(text);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException("the file holds a JSON object.");
        }

        // The old key is refused outright rather than ignored, so a file still using it fails with
        // a message showing the replacement shape instead of silently building nothing.
        if (root.TryGetProperty(ObsoleteBuildCommands, out JsonElement _)) {
            throw new InvalidDataException("buildCommands is no longer read. Replace it with buildActions: each action has a name, an optional description and a commands array whose entries hold a command and an optional workingDirectory, such as \"buildActions\": [{ \"name\": \"build\", \"commands\": [{ \"command\": \"dotnet build\" }] }].");
        }

        ReadOnlyCollection<BuildProfile> profiles = Profiles(root);
        // An empty location prefix makes a blank or non-string value report as
        // "defaultBuildProfile is required and must not be blank."
        string? defaultProfile = OptionalText(root, "defaultBuildProfile", "");
        // The default is checked twice: here against every profile in the file, so a typo is
        // caught on any system, and again below against the profiles for this system.
        if (defaultProfile is not null && !profiles.Any(profile => string.Equals(profile.Name, defaultProfile, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException($"defaultBuildProfile \"{defaultProfile}\" names no entry in buildProfiles.");
        }

        ReadOnlyCollection<BuildAction> everyAction = Actions(root);
        string? system = HostOperatingSystem.Current;
        // The lookup is keyed by the current system, which may be null; this relies on Names
        // answering for that key as well.
        string systemName = HostOperatingSystem.Names[system];
        BuildProfile[] buildProfiles = [.. profiles.Where(profile => AppliesHere(profile.OperatingSystems, system))];
        // A default that exists only for other systems is refused on this one rather than quietly
        // falling back to no default.
        if (defaultProfile is not null && !buildProfiles.Any(profile => string.Equals(profile.Name, defaultProfile, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException($"defaultBuildProfile \"{defaultProfile}\" has no entry for {systemName}.");
        }
        BuildAction[] buildActions = [.. everyAction.Where(action => AppliesHere(action.OperatingSystems, system))];
        List<OtherSystemAction> otherSystemActions = [];
        // Actions that do not apply here are grouped by name, ignoring case, so a name defined for
        // both macos and linux is reported once with both systems.
        foreach (System.Linq.IGrouping<string, BuildAction> group in everyAction.Where(action => !AppliesHere(action.OperatingSystems, system)).GroupBy(static action => action.Name, StringComparer.OrdinalIgnoreCase)) {
            // A name that also has an entry for this system is not "other system only", so it is
            // left out of the report.
            if (!buildActions.Any(action => string.Equals(action.Name, group.Key, StringComparison.OrdinalIgnoreCase))) {
                // The system names come out in the order of HostOperatingSystem.Names, not the
                // order the file wrote them, and the first entry's spelling of the name is kept.
                otherSystemActions.Add(new OtherSystemAction(group.First().Name, [.. HostOperatingSystem.Names.Where(name => group.Any(action => action.OperatingSystems.Contains(name.Key))).Select(static name => name.Value)]));
            }
        }

        return new ProjectConfiguration(Array.AsReadOnly(buildActions)) { BuildProfiles = Array.AsReadOnly(buildProfiles), DefaultBuildProfile = defaultProfile, SystemName = systemName, OtherSystemActions = otherSystemActions.AsReadOnly() };
    }

    /// <summary>
    /// Whether an entry applies to the system the program runs on: every system when it names none, and its own system when it names
    /// some. No system is identified anywhere the program does not run, where only an entry that applies everywhere is of use.
    /// </summary>
    private static bool AppliesHere(IReadOnlyList<string> systems, string? system) => systems.Count == 0 || (system is not null && systems.Contains(system));

    /// <summary>
    /// The systems an entry applies to, in writing order without repeats. An absent <c>os</c> is every system, and a present one names
    /// at least one and no unknown name, since a name that matches no system would silently select nothing.
    /// </summary>
    private static ReadOnlyCollection<string> Systems(JsonElement entry, string at) {
        // The same message covers absence of content, a wrong type, an unknown name and a repeat,
        // since all break the one stated rule.
        string expectation = at + ".os is a nonempty array of macos, linux and windows.";
        // Absent and explicit null both mean every system, returned as an empty list; AppliesHere
        // reads an empty list as applying everywhere.
        if (!entry.TryGetProperty("os", out JsonElement names) || names.ValueKind == JsonValueKind.Null) {
            return Array.AsReadOnly<string>([]);
        }

        // An empty array is refused because, under the rule above, it would otherwise be read as
        // every system rather than none.
        if (names.ValueKind != JsonValueKind.Array || names.GetArrayLength() == 0) {
            throw new InvalidDataException(expectation);
        }

        List<string> systems = [];
        foreach (JsonElement element in names.EnumerateArray()) {
            string? system = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            // Names are matched case-sensitively against the known keys, so "Linux" is refused; a
            // repeated name is refused rather than collapsed.
            if (system is null || !HostOperatingSystem.Names.ContainsKey(system) || systems.Contains(system)) {
                throw new InvalidDataException(expectation);
            }
            systems.Add(system);
        }
        return systems.AsReadOnly();
    }

    /// <summary>The first system both the entry and an earlier one name, which merging the two at the host would resolve by order alone.</summary>
    private static string? SharedSystem(ReadOnlyCollection<string> entry, IEnumerable<IReadOnlyList<string>> earlier) {
        // An empty list on either side counts as every system, so an unrestricted entry clashes
        // with any earlier entry of the same name. For example, an earlier entry on [linux] and a
        // new one with no os clash on linux.
        foreach (IReadOnlyList<string> systems in earlier) {
            // Candidates are tried in the order of the known names, so the reported system is the
            // first shared one in that order, not in file order.
            foreach (string candidate in HostOperatingSystem.Names.Keys) {
                bool onThePresent = entry.Count == 0 || entry.Contains(candidate);
                if (onThePresent && (systems.Count == 0 || systems.Contains(candidate))) {
                    return HostOperatingSystem.Names[candidate];
                }
            }
        }
        return null;
    }

    private static ReadOnlyCollection<BuildAction> Actions(JsonElement root) {
        if (!root.TryGetProperty("buildActions", out JsonElement array) || array.ValueKind == JsonValueKind.Null) {
            return Array.AsReadOnly<BuildAction>([]);
        }
        if (array.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException("buildActions is an array.");
        }

        List<BuildAction> actions = [];
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray()) {
            // The index counts every element, including ones that then fail, so a message points
            // at the element's position in the file.
            string at = $"buildActions[{index++}]";
            if (element.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException(at + " is an object.");
            }
            string name = Text(element, "name", at);
            ReadOnlyCollection<string> systems = Systems(element, at);
            // Names are compared ignoring case, so "Build" and "build" on the same system are a
            // duplicate, while the same name on disjoint systems is allowed.
            string? shared = SharedSystem(systems, actions.Where(earlier => string.Equals(earlier.Name, name, StringComparison.OrdinalIgnoreCase)).Select(static earlier => earlier.OperatingSystems));
            if (shared is not null) {
                throw new InvalidDataException($"{at}.name \"{name}\" repeats an earlier action's name on {shared}.");
            }

            // A missing purpose is a custom action, so a configuration written before actions said why they exist keeps working.
            string purpose = OptionalText(element, "purpose", at) ?? "custom";
            // Purposes are compared case-sensitively, so "Build" is refused.
            if (!Purposes.Contains(purpose)) {
                throw new InvalidDataException($"{at}.purpose is one of {string.Join(", ", Purposes)}.");
            }

            string? hostBundlePath = OptionalText(element, "hostBundlePath", at);
            if (purpose == HostInstall) {
                if (hostBundlePath is null) {
                    throw new InvalidDataException($"{at}.hostBundlePath is required when purpose is {HostInstall}.");
                }
                // Only the validation matters here; the split segments are discarded and the path
                // is stored as written.
                RelativePath(hostBundlePath, $"{at}.hostBundlePath");
            }
            else if (hostBundlePath is not null) {
                throw new InvalidDataException($"{at}.hostBundlePath is allowed only when purpose is {HostInstall}.");
            }

            string? pluginPackagePath = OptionalText(element, "pluginPackagePath", at);
            if (purpose == PluginInstall) {
                if (pluginPackagePath is null) {
                    throw new InvalidDataException($"{at}.pluginPackagePath is required when purpose is {PluginInstall}.");
                }
                RelativePath(pluginPackagePath, $"{at}.pluginPackagePath");
            }
            else if (pluginPackagePath is not null) {
                throw new InvalidDataException($"{at}.pluginPackagePath is allowed only when purpose is {PluginInstall}.");
            }

            actions.Add(new BuildAction(name, Description(element, at), Commands(element, at)) {
                Purpose = purpose,
                HostBundlePath = hostBundlePath,
                PluginPackagePath = pluginPackagePath,
                Parameters = Parameters(element, at),
                OperatingSystems = systems
            });
        }
        return actions.AsReadOnly();
    }

    private static ReadOnlyCollection<BuildActionParameter> Parameters(JsonElement action, string at) {
        if (!action.TryGetProperty("parameters", out JsonElement array) || array.ValueKind == JsonValueKind.Null) {
            return Array.AsReadOnly<BuildActionParameter>([]);
        }
        if (array.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException($"{at}.parameters is an array.");
        }

        List<BuildActionParameter> parameters = [];
        // Parameter names are unique by exact spelling; the name pattern already allows only
        // uppercase, so case cannot differ anyway.
        HashSet<string> names = new(StringComparer.Ordinal);
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray()) {
            string entry = $"{at}.parameters[{index++}]";
            if (element.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException(entry + " is an object.");
            }
            string name = Text(element, "name", entry);
            if (!ParameterName().IsMatch(name)) {
                throw new InvalidDataException(entry + ".name is an uppercase letter followed by uppercase letters, digits and underscores.");
            }
            if (!names.Add(name)) {
                throw new InvalidDataException(entry + $".name \"{name}\" repeats an earlier parameter's name.");
            }
            string pattern = Text(element, "pattern", entry);
            // Requiring both anchors makes the pattern match a whole value, not a substring of it.
            if (!pattern.StartsWith('^') || !pattern.EndsWith('$')) {
                throw new InvalidDataException(entry + ".pattern starts with ^ and ends with $.");
            }
            try {
                // The regex is built only to prove it compiles; the one-second timeout bounds
                // later matching, not this construction.
                _ = new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException argumentException) {
                throw new InvalidDataException(entry + ".pattern is not a valid regular expression.", argumentException);
            }
            parameters.Add(new BuildActionParameter(name, pattern, Description(element, entry)));
        }
        return parameters.AsReadOnly();
    }

    [GeneratedRegex("^[A-Z][A-Z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex ParameterName();

    private static string? Description(JsonElement action, string at) {
        if (!action.TryGetProperty("description", out JsonElement element) || element.ValueKind == JsonValueKind.Null) {
            return null;
        }
        if (element.ValueKind != JsonValueKind.String) {
            throw new InvalidDataException($"{at}.description is a string.");
        }
        // A blank description is treated as no description rather than an error.
        return string.IsNullOrWhiteSpace(element.GetString()) ? null : element.GetString();
    }

    private static ReadOnlyCollection<BuildActionCommand> Commands(JsonElement action, string at) {
        // Unlike the other lists, commands cannot be absent or null: an action with no steps is
        // refused.
        if (!action.TryGetProperty("commands", out JsonElement array) || array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0) {
            throw new InvalidDataException($"{at}.commands is a nonempty array.");
        }

        List<BuildActionCommand> commands = [];
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray()) {
            string entry = $"{at}.commands[{index++}]";
            if (element.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException(entry + " is an object.");
            }
            // A step is either an arbitrary command line or a typed dotnet step.
            bool hasCommand = Present(element, "command");
            bool hasDotnet = Present(element, "dotnet");
            // Both present or both absent is refused; a property set to null counts as absent.
            if (hasCommand == hasDotnet) {
                throw new InvalidDataException(entry + " holds exactly one of command or dotnet.");
            }
            commands.Add(new BuildActionCommand(hasCommand ? Text(element, "command", entry) : null, WorkingDirectory(element, entry)) {
                Dotnet = hasDotnet ? Dotnet(element.GetProperty("dotnet"), entry + ".dotnet") : null,
                PackageFeedCredential = OptionalText(element, "packageFeedCredential", entry)
            });
        }
        return commands.AsReadOnly();
    }

    private static DotnetStep Dotnet(JsonElement step, string at) {
        if (step.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException(at + " is an object.");
        }
        string operation = Text(step, "operation", at);
        // Operations are compared case-sensitively, so only the exact lowercase words are
        // accepted.
        if (operation != "restore" && operation != "build") {
            throw new InvalidDataException(at + ".operation is restore or build.");
        }
        bool restore = false;
        // An absent or null restore means false.
        if (step.TryGetProperty("restore", out JsonElement restoreElement) && restoreElement.ValueKind != JsonValueKind.Null) {
            restore = restoreElement.ValueKind switch {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new InvalidDataException(at + ".restore is a boolean.")
            };
        }
        return new DotnetStep(operation, Text(step, "target", at), OptionalText(step, "profile", at), OptionalText(step, "configuration", at), OptionalText(step, "framework", at), restore);
    }

    private static ReadOnlyCollection<BuildProfile> Profiles(JsonElement root) {
        if (!root.TryGetProperty("buildProfiles", out JsonElement array) || array.ValueKind == JsonValueKind.Null) {
            return Array.AsReadOnly<BuildProfile>([]);
        }
        if (array.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException("buildProfiles is an array.");
        }

        List<BuildProfile> profiles = [];
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray()) {
            string at = $"buildProfiles[{index++}]";
            if (element.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException(at + " is an object.");
            }
            string name = Text(element, "name", at);
            ReadOnlyCollection<string> systems = Systems(element, at);
            string? shared = SharedSystem(systems, profiles.Where(earlier => string.Equals(earlier.Name, name, StringComparison.OrdinalIgnoreCase)).Select(static earlier => earlier.OperatingSystems));
            if (shared is not null) {
                throw new InvalidDataException($"{at}.name \"{name}\" repeats an earlier profile's name on {shared}.");
            }

            string? testRunner = OptionalText(element, "testRunner", at);
            // Only the single runner value is accepted, compared case-sensitively.
            if (testRunner is not null && testRunner != "vstest") {
                throw new InvalidDataException(at + ".testRunner is vstest.");
            }

            profiles.Add(new BuildProfile(name, Launcher(element, at + ".launcher"), testRunner) { OperatingSystems = systems });
        }
        return profiles.AsReadOnly();
    }

    private static BuildLauncher? Launcher(JsonElement profile, string at) {
        if (!profile.TryGetProperty("launcher", out JsonElement element) || element.ValueKind == JsonValueKind.Null) {
            return null;
        }
        if (element.ValueKind != JsonValueKind.Object) {
            throw new InvalidDataException(at + " is an object.");
        }

        string @executable = Text(element, "executable", at);
        // The arguments array is required even though it must hold at least the token, so an
        // absent array is reported as a wrong type.
        if (!element.TryGetProperty("arguments", out JsonElement array) || array.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException(at + ".arguments is an array.");
        }
        List<string> arguments = [];
        foreach (JsonElement argument in array.EnumerateArray()) {
            if (argument.ValueKind != JsonValueKind.String) {
                throw new InvalidDataException(at + ".arguments holds strings.");
            }
            arguments.Add(argument.GetString()!);
        }

        // The token must appear exactly once and only as a whole argument. For example, ["run",
        // "$argv"] passes, while ["--x=$argv"] or ["$argv", "$argv"] is refused.
        if (arguments.Count(static argument => argument == ArgvToken) != 1 || arguments.Any(static argument => argument != ArgvToken && argument.Contains(ArgvToken, StringComparison.Ordinal))) {
            throw new InvalidDataException($"{at}.arguments holds {ArgvToken} exactly once, as a whole argument.");
        }
        return new BuildLauncher(@executable, arguments.AsReadOnly());
    }

    /// <summary>The path split on slashes. A path that does not stay inside its directory is refused.</summary>
    private static string[] RelativePath(string path, string at) {
        // An empty segment list is how Segments signals any refusal, since a valid path always has
        // at least one segment.
        string[] segments = Segments(path);
        if (segments.Length == 0) {
            throw new InvalidDataException(at + " is a workspace-relative path with no .. segment, wildcard or shell syntax.");
        }
        return segments;
    }

    /// <summary>The path split on slashes. The backslash is rejected, since this configuration also names Windows paths.</summary>
    private static string[] Segments(string path) {
        // A rooted path leaves the directory whichever system the file is read on, and a tilde names a directory no file says.
        if (path.StartsWith('/') || path.StartsWith('~')) {
            // These return early, before the character scan, with the same empty result.
            return [];
        }

        // The directory is a fixed place, so a whitespace path cannot name it, and neither can a word a shell would rewrite, since a
        // launcher's command line travels over the argument vector and no syntax is carried out.
        if (path.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character) || ShellSyntax.Contains(character) || character == '*')) {
            // The '*' is listed separately because ShellSyntax does not hold it; both are treated
            // as wildcards. The backslash is in ShellSyntax, which is what refuses it here.
            return [];
        }
        string[] segments = path.Split('/');
        // An empty segment also catches a trailing slash or a doubled slash, such as "out/" or
        // "out//bin"; "." and ".." are refused so every segment names a real folder below the
        // directory.
        return segments.Any(static segment => segment == "" || segment == "." || segment == "..") ? [] : segments;
    }

    /// <summary>Whether the element names the field, in any meaning, since a present null satisfies neither.</summary>
    private static bool Present(JsonElement element, string field) => element.TryGetProperty(field, out JsonElement value) && value.ValueKind != JsonValueKind.Null;

    private static string? OptionalText(JsonElement element, string field, string at) => Present(element, field) ? Text(element, field, at) : null;

    private static string Text(JsonElement element, string field, string at) {
        if (!element.TryGetProperty(field, out JsonElement value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) {
            // With an empty prefix the message names the bare field; otherwise it gives the full
            // location, such as "buildActions[0].name".
            throw new InvalidDataException((at.Length == 0 ? field : at + "." + field) + " is required and must not be blank.");
        }
        return value.GetString()!;
    }

    private static string? WorkingDirectory(JsonElement command, string at) {
        if (!command.TryGetProperty("workingDirectory", out JsonElement value) || value.ValueKind == JsonValueKind.Null) {
            return null;
        }
        // It must be a folder inside the workspace, never an escape; a stand-in root checks that.
        string folder = Text(command, "workingDirectory", at);
        // The workspace is a fixed imagined root under the current system's root, used only to
        // resolve the folder against and test containment; no real path is touched.
        string workspace = Path.GetFullPath(Path.DirectorySeparatorChar + "workspace");
        // A rooted folder is refused before resolving, and a relative one with ".." that climbs
        // out of the root fails containment. For example, "src/../out" stays inside, while "../x"
        // does not.
        if (Path.IsPathRooted(folder) || !PathContainment.IsWithin(Path.GetFullPath(Path.Combine(workspace, folder)), workspace)) {
            throw new InvalidDataException($"{at}.workingDirectory is a relative folder that stays inside the workspace.");
        }
        return folder;
    }
}
