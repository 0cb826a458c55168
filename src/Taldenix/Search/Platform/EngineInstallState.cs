namespace Taldenix.Search.Platform;

/// <summary>
/// Says whether a managed processing engine and its resolvable files are ready for use.
/// </summary>
public enum EngineInstallState
{
    /// <summary>The engine and required files are present.</summary>
    Installed,

    /// <summary>The engine has not been downloaded.</summary>
    NotDownloaded,

    /// <summary>The engine was expected, but required files are missing.</summary>
    FilesMissing,

    /// <summary>The engine cannot be resolved or read.</summary>
    Unavailable,
}
