namespace Taldenix.Search.Platform;

/// <summary>
/// Describes what a locator currently resolves to.
/// </summary>
public enum PathProbeState
{
    /// <summary>The locator names an existing file, directory, or symbolic link.</summary>
    Present,

    /// <summary>The locator has no file behind it.</summary>
    Missing,

    /// <summary>The locator cannot be resolved or read.</summary>
    Unavailable,

    // Other names the callers use for the same states.
    Exists = Present,
    Supported = Present,
}

/// <summary>
/// Identifies the kind of directory entry behind a locator.
/// </summary>
public enum SourceEntryKind
{
    /// <summary>A regular file.</summary>
    File,

    /// <summary>A directory.</summary>
    Directory,

    /// <summary>A symbolic link.</summary>
    SymbolicLink,

    /// <summary>Any other directory entry.</summary>
    Other,

    // Other names the callers use for the same kinds.
    Folder = Directory,
    Link = SymbolicLink,
}

/// <summary>
/// Names one directory entry well enough to find it again and to re-check its identity.
/// </summary>
/// <param name="Locator">The value that finds this entry again.</param>
/// <param name="IdentityKey">The normalized identity of the entry.</param>
/// <param name="FileIdentity">The stable operating-system identity of the entry, when one exists.</param>
/// <param name="Kind">The kind of entry.</param>
/// <param name="ByteLength">The entry length in bytes, when the provider reports one.</param>
/// <param name="LastWrite">The last write time, when the provider reports one.</param>
/// <param name="MountPoint">The mount point the entry lives on, when the provider reports one.</param>
public sealed record SourcePath(
    string Locator,
    string IdentityKey,
    string? FileIdentity,
    SourceEntryKind Kind,
    long? ByteLength,
    DateTimeOffset? LastWrite,
    string? MountPoint);

/// <summary>
/// Reports how a locator currently resolves.
/// </summary>
/// <param name="State">Whether the locator is present, missing, or unavailable.</param>
/// <param name="Path">The entry behind the locator.</param>
/// <param name="Reason">The reason the locator is unavailable; otherwise null.</param>
public sealed record PathProbe(PathProbeState State, SourcePath Path, string? Reason);

/// <summary>
/// Lists the entries directly inside one directory.
/// </summary>
/// <param name="Entries">The recorded entries.</param>
/// <param name="Complete">Whether the provider enumerated every entry it could see.</param>
/// <param name="Reason">Why enumeration stopped early; null when it finished.</param>
public sealed record DirectoryInventory(
    IReadOnlyList<SourcePath> Entries,
    bool Complete,
    string? Reason);

/// <summary>
/// One subtree root the reader wants hinted about.
/// </summary>
/// <param name="Locator">The root locator.</param>
/// <param name="Recursive">Whether changes anywhere below the root should be hinted.</param>
public sealed record WatchTarget(string Locator, bool Recursive);

/// <summary>
/// Why the platform hinted about a root.
/// </summary>
public enum SourceHintKind
{
    /// <summary>An entry below the root changed.</summary>
    Changed,

    /// <summary>The platform cannot say what changed; the root needs a full reconcile.</summary>
    Reconcile,

    /// <summary>The root's availability changed.</summary>
    AvailabilityChanged,

    /// <summary>The root cannot be watched.</summary>
    Unavailable,

    // Other names the watches and the monitor use for the same hints.
    Path = Changed,
    Change = Changed,
    Overflow = Reconcile,
    RepositoryRoot = AvailabilityChanged,
    WatchFailed = Unavailable,
    Degrade = Unavailable,
}

/// <summary>
/// One native source change reported through a watch.
/// </summary>
/// <param name="Kind">Why the root was hinted.</param>
/// <param name="Locator">The root that was hinted.</param>
/// <param name="Reason">The provider's own reason, when there is one.</param>
public sealed record SourceHint(SourceHintKind Kind, string Locator, string? Reason);
