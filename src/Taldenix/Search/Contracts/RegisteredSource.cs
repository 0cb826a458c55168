namespace Taldenix.Search.Contracts;

/// <summary>The kind of a registered source.</summary>
public enum RegisteredSourceKind
{
    /// <summary>Files within a registered root.</summary>
    FileSystem,

    /// <summary>A source whose contents arrive from an application.</summary>
    Application,

    // Other names the panels and stores use for the same kinds.
    Directory = FileSystem,
    Folder = FileSystem,
    Local = FileSystem,
    LocalFolder = FileSystem,
    Plugin = Application,
    Conversations = Application,
}

/// <summary>Whether an item's source is usable now.</summary>
public enum SourceAvailability
{
    /// <summary>The source is reachable.</summary>
    Available,

    /// <summary>The source is currently unreachable.</summary>
    Unavailable,

    // Other names the memory tools and panels use for the same values.
    Ready = Available,
}
