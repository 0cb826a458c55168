namespace Taldenix.Search.Contracts;

/// <summary>The store the daemon serves and the image reference it sets.</summary>
public enum SearchStoreEngine
{
    /// <summary>A file-backed SQLite store.</summary>
    Sqlite,

    /// <summary>A PostgreSQL database.</summary>
    PostgreSql,

    // Other names the store opening uses for the same engine.
    Postgresql = PostgreSql,
    Memory = PostgreSql,
}

/// <summary>What the image reference names and what the container knows of it.</summary>
public enum SearchStoreImageKind
{
    /// <summary>Empty or not an absolute image name.</summary>
    Unknown,

    /// <summary>No such image reaches this container's runtime.</summary>
    Missing,

    /// <summary>A local image whose writer is not recorded.</summary>
    LegacyUnattributed,

    /// <summary>An image whose recorded writer is this daemon.</summary>
    RecordedWriter,

    /// <summary>No Memory store exists yet: opening creates a fresh one.</summary>
    Fresh,

    /// <summary>A legacy SQLite store is present and must be imported.</summary>
    Legacy,

    /// <summary>A committed store whose receipt is known.</summary>
    Known,

    /// <summary>A store this service build can open.</summary>
    Supported,

    /// <summary>A store opened for a test, with no fixed identity.</summary>
    Test,

    // Other names the client uses for the same kinds.
    Uninitialized = Fresh,
    LegacyUnmigratable = Legacy,
    LegacyExisting = Legacy,
    Opened = Known,
    Unreadable = Unknown,
}
