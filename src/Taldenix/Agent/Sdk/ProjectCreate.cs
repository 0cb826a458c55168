namespace Taldenix.Agent.Sdk;

/// <summary>
/// The creation spec for one managed project — everything tool location
/// setup asks WORKBENCH/SURFACE to choose on the user's behalf. Mirrors the
/// platform's <c>ProjectDefinition</c> shape (<c>Name</c>,
/// <c>WorkingDirectory</c>, the write/read split,
/// <c>FilePermission</c>), but as an agent-side value type that crosses the
/// family contract without the tool having to construct platform records.
/// Dev tools stop receiving their environment through
/// <c>AgentToolStartContext</c>; they ask to be managed this way instead.
/// </summary>
public sealed record ProjectCreate(
    string Name,
    string WorkingDirectory,
    IReadOnlyList<string> GrantedDirectories,
    string? Instructions = null,
    ModelSelection? DefaultModel = null,
    PermissionMode FilePermission = PermissionMode.ReadOnly)
{
    /// <summary>
    /// Working directory plus extra directories the project may READ — the
    /// platform synthesizes a read-only companion. Meaningful for
    /// <see cref="PermissionMode.ReadWrite"/> projects; leave unset
    /// otherwise.
    /// </summary>
    public IReadOnlyList<string>? ReadDirectories { get; init; }

    /// <summary>
    /// Project-level named-agent override, when the tool needs one (Mindstream's is
    /// `mindstream`).
    /// </summary>
    public string? AgentName { get; init; }

    /// <summary>Project icon glyph, when the tool wants a distinctive one.</summary>
    public string? Icon { get; init; }

    /// <summary>Project color name, when the tool wants a distinctive one.</summary>
    public string? Color { get; init; }

    /// <summary>
    /// A project over a plain working directory — Leela's shape: the folder is the
    /// working directory, name = folder name, read-only (continuation and bridge are
    /// read tools), no instructions. For tools with no hidden state directory.
    /// </summary>
    public static ProjectCreate ForDirectory(string directory)
    {
        // Rejects null, empty and whitespace-only input before any path work, so the name and
        // working directory are never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Trimming the trailing separator matters: GetFileName on "/work/repo/" returns an empty
        // string, but on "/work/repo" it returns "repo".
        var name = Path.TrimEndingDirectorySeparator(directory);
        // For a root such as "/" the trimmed path keeps its separator and the leaf is empty, so
        // the name below falls back to the whole path.
        var leaf = Path.GetFileName(name);
        // The working directory is the trimmed path, not the caller's original string, so a
        // trailing separator never reaches the project.
        return new ProjectCreate(
            Name: leaf.Length > 0 ? leaf : name,
            WorkingDirectory: name,
            GrantedDirectories: Array.Empty<string>());
    }
}
