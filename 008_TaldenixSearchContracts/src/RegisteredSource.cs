namespace Taldenix.Search.Contracts;

/// <summary>The kind of a registered source.</summary>
public enum RegisteredSourceKind
{
    /// <summary>Files within a registered root.</summary>
    FileSystem,

    /// <summary>A source whose contents arrive from an application.</summary>
    Application,
}

/// <summary>Whether an item's source is usable now.</summary>
public enum SourceAvailability
{
    /// <summary>The source is reachable.</summary>
    Available,

    /// <summary>The source is currently unreachable.</summary>
    Unavailable,
}
