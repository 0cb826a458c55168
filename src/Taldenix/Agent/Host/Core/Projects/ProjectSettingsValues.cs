namespace Taldenix.Agent.Host.Core.Projects;

/// <summary>
/// The editable facts of a project's display settings. The graph still owns
/// the persisted nodes; the form owns these values until it applies them.
/// </summary>
/// <param name="GrantedDirectories">
/// Every granted directory: settings-only access and file work both.
/// </param>
public sealed record ProjectSettingsValues(
    string Name,
    string? AgentName,
    string? Icon,
    string? Color,
    string? Instructions,
    Taldenix.Agent.Sdk.ModelSelection? DefaultModel,
    Taldenix.Agent.Sdk.PermissionMode FilePermission,
    IReadOnlyList<string> GrantedDirectories)
{
    /// <summary>Read-for-context directories (no write intent).</summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Trims text, clears empty optional values, and upper-cases the color —
    /// same normalization as reading the saved fields. Throws when an
    /// optional route or the required name is malformed.
    /// </summary>
    public ProjectSettingsValues Normalized()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(GrantedDirectories);
        if (!Enum.IsDefined(FilePermission))
            throw new ArgumentException(
                "Unknown project file permission.",
                nameof(FilePermission));
        // Validation runs before any copying, so a malformed route or blank directory throws
        // without producing a partial result.
        ModelSelectionRules.Validate(DefaultModel);
        foreach (var directory in GrantedDirectories)
            ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        foreach (var directory in ReadDirectories)
            ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        // Copying the directory lists into fresh read-only arrays keeps later edits to the
        // caller's lists out of the normalized value.
        return this with
        {
            AgentName = Optional(AgentName),
            Icon = Optional(Icon),
            Color = NormalizeColor(Color),
            GrantedDirectories = Array.AsReadOnly(GrantedDirectories.ToArray()),
            ReadDirectories = Array.AsReadOnly(ReadDirectories.ToArray()),
        };
    }

    /// <summary>
    /// Whether no value differs, directory order included — what a project
    /// Settings dialog uses to leave its application untouched.
    /// </summary>
    public bool SameAs(ProjectSettingsValues other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The record equality compares the directory lists by reference, so they are swapped in
        // here and compared by content below.
        return this with { GrantedDirectories = other.GrantedDirectories,
                           ReadDirectories = other.ReadDirectories } == other
            && GrantedDirectories.SequenceEqual(
                other.GrantedDirectories, StringComparer.Ordinal)
            && ReadDirectories.SequenceEqual(
                other.ReadDirectories, StringComparer.Ordinal);
    }

    /// <summary>Reads a project's current display settings.</summary>
    public static ProjectSettingsValues Of(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return new ProjectSettingsValues(
            project.Name,
            project.AgentName,
            project.Icon,
            project.Color,
            project.Instructions,
            project.DefaultModel,
            project.FilePermission,
            Array.AsReadOnly((project.AdditionalDirectories
                ?? System.Array.Empty<string>()).ToArray()))
        { ReadDirectories = project.ReadDirectories };
    }

    /// <summary>
    /// The settings an unconfigured startup project should begin with. Its directory
    /// basename is the only identity already known before the user writes anything.
    /// </summary>
    public static ProjectSettingsValues Unconfigured(string workingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        // Trimming the trailing separator first makes "src/app/" yield "app" instead of an empty
        // leaf.
        var trimmed = System.IO.Path.TrimEndingDirectorySeparator(workingDirectory);
        var leaf = System.IO.Path.GetFileName(trimmed);
        return new ProjectSettingsValues(
            leaf.Length == 0 ? trimmed : leaf,
            null,
            null,
            null,
            null,
            null,
            Taldenix.Agent.Sdk.PermissionMode.Default,
            Array.Empty<string>());
    }

    /// <summary>The form-control text form of a default route. Empty means none.</summary>
    public static string WriteModel(Taldenix.Agent.Sdk.ModelSelection? model)
        => model is null
            ? string.Empty
            : System.Text.Json.JsonSerializer.Serialize(model);

    /// <summary>
    /// Reads a form-control text back. Blank means no default route, which is
    /// the preference's inherit-all meaning and not an error.
    /// </summary>
    public static Taldenix.Agent.Sdk.ModelSelection? ReadModel(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A blank text means no default route, whereas JSON that deserializes to null is treated
        // as an error below.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var selection = System.Text.Json.JsonSerializer
            .Deserialize<Taldenix.Agent.Sdk.ModelSelection>(text)
            ?? throw new System.Text.Json.JsonException(
                "The default model setting holds no model route.");
        ModelSelectionRules.Validate(selection);
        return selection;
    }

    public static string? Optional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public static string? NormalizeColor(string? value)
    {
        value = Optional(value);
        if (value is null) return null;
        // Only the exact form # plus six hex digits passes; "#abc" or "abcdef" throw. For example
        // " #a1b2c3 " becomes "#A1B2C3".
        if (value.Length != 7 || value[0] != '#'
            || !value.Skip(1).All(System.Uri.IsHexDigit))
            throw new ArgumentException("Project color must be #RRGGBB.", nameof(value));
        return value.ToUpperInvariant();
    }
}
