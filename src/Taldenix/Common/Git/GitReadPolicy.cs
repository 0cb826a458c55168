namespace Taldenix.Common.Git;

/// <summary>
/// Names how a read may reach beyond the local repository.
/// </summary>
public enum GitReadPolicy
{
    /// <summary>The read follows the repository's configuration.</summary>
    Configured,

    /// <summary>The read uses local objects only.</summary>
    LocalOnly,
}

/// <summary>
/// Names why an object read produced no content.
/// </summary>
public enum GitReadFailure
{
    /// <summary>The object is not a blob.</summary>
    NotBlob,

    /// <summary>The object exceeds the read limit.</summary>
    LimitExceeded,

    /// <summary>The object does not exist.</summary>
    ObjectMissing,
}
