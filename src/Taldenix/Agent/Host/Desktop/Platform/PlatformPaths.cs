namespace Taldenix.Agent.Host.Desktop.Platform;

/// <param name="DataDirectory">Host-owned filesystem state, either separate from or co-located with the user's own data.</param>
/// <param name="ExecutableDirectory">The directory the host executable is loaded from, for resolvers that anchor path expansion to the process rather than a configuration file.</param>
/// <param name="HomeDirectory">The user's home directory, against which path-valued configuration may be expressed as home-relative.</param>
sealed record PlatformPaths(string DataDirectory, string ExecutableDirectory, string HomeDirectory);
