using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// Decides what a self-relaunch of this process starts on macOS: the app bundle that holds the executable, or the
/// executable itself.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacRelaunchTarget
{
    /// <summary>
    /// The relaunch target for this process. When it runs with the account home from an app bundle's
    /// <c>Contents/MacOS</c> folder, the target is the bundle. Otherwise the target is the executable with its
    /// arguments.
    /// </summary>
    /// <param name="processPath">The path of the executable.</param>
    /// <param name="commandLineArguments">The arguments of this process.</param>
    /// <param name="accountHome">Whether the process runs with the account home.</param>
    /// <returns>The resolved macOS relaunch target.</returns>
    internal static RelaunchTarget Resolve(string processPath, IReadOnlyList<string> commandLineArguments, bool accountHome = true)
    {
        // An empty path throws here rather than resolving to a relative target.
        ArgumentException.ThrowIfNullOrEmpty(processPath);
        ArgumentNullException.ThrowIfNull(commandLineArguments);

        // For example, /Applications/X.app/Contents/MacOS/X gives MacOS, then Contents, then
        // /Applications/X.app.
        string? macOsDirectory = Path.GetDirectoryName(processPath);
        // GetDirectoryName returns null near the root, and the null checks below send such paths
        // to the executable target.
        string? contentsDirectory = Path.GetDirectoryName(macOsDirectory);
        string? bundleDirectory = Path.GetDirectoryName(contentsDirectory);
        // Folder names must match case exactly, but the .app suffix is compared ignoring case.
        return accountHome && Path.GetFileName(macOsDirectory) == "MacOS"
            && Path.GetFileName(contentsDirectory) == "Contents"
            && bundleDirectory?.EndsWith(".app", StringComparison.OrdinalIgnoreCase) == true
            ? new BundleRelaunchTarget(bundleDirectory)
            : ExecutableRelaunchTarget.Of(processPath, commandLineArguments);
    }

    /// <summary>
    /// Whether <c>HOME</c> names the account's home directory. This is also true when either of the two is unknown.
    /// </summary>
    /// <returns>Whether this process reports the account home as its own.</returns>
    internal static bool RunsWithAccountHome()
    {
        // The home check decides whether the bundle may be relaunched; under a different HOME the
        // executable is restarted with its arguments.
        string? home = Environment.GetEnvironmentVariable("HOME");
        string? account = PosixAccount.Home();
        // Both paths are made full and stripped of a trailing separator, so "/Users/a/" equals
        // "/Users/a". Symbolic links are not resolved, and the comparison is case-sensitive.
        return home is null || account is null || string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(home)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(account)),
            StringComparison.Ordinal);
    }
}
