namespace Taldenix.Agent.Sdk;

/// <summary>
/// Describes file permissions and roots for one workspace session.
/// </summary>
public sealed record FileScopeSnapshot(
    string WorkingDirectory,
    PermissionMode Mode,
    IReadOnlyList<FileRoot> Roots);

/// <summary>
/// One directory entry returned by the SDK file API.
/// </summary>
public sealed record FileEntry(
    string Path,
    string Name,
    FileEntryKind Kind,
    long? Size,
    DateTimeOffset? LastModifiedUtc);

/// <summary>
/// Result of an <c>lstat</c>-style inspection.
/// </summary>
public sealed record FileInspection(
    string LexicalPath,
    FileInspectionKind Kind,
    string? ResolvedTarget,
    bool TargetInWorkspace,
    FileInspectionKind? TargetKind,
    FileChangeEvidence Evidence);

/// <summary>
/// Metadata evidence used to detect changes made before a file is mutated.
/// </summary>
public sealed record FileChangeEvidence(
    long Size,
    DateTimeOffset LastModifiedUtc,
    string Sha256);

/// <summary>
/// Options for SDK file writes.
/// </summary>
public sealed record FileWriteOptions(
    bool Overwrite = true,
    bool CreateParentDirectories = false);

/// <summary>
/// Native watch subscription request.
/// </summary>
public sealed record FileWatchRequest(
    string Path,
    FileWatchKind Kind,
    bool IncludeSubdirectories = false);
