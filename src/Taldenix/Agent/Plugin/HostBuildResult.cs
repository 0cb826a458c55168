namespace Taldenix.Agent.Plugin;

/// <summary>
/// Result of a plugin build performed inside the host SDK loop.
/// </summary>
public sealed record HostBuildResult(
    bool Succeeded,
    string BundlePath,
    string LogPath,
    string Error);
