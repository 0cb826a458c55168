namespace Taldenix.Search.Contracts;

/// <summary>The store the daemon serves and the image reference it sets.</summary>
public enum SearchStoreEngine
{
    /// <summary>A file-backed SQLite store.</summary>
    Sqlite,

    /// <summary>A PostgreSQL database.</summary>
    PostgreSql,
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
}
