namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>
/// The core's way of asking whether a resolved path is a regular file. The platform module
/// installs the probe.
/// </summary>
public interface IRegularFileProbe
{
    /// <summary>Whether the path names a regular file.</summary>
    bool IsRegularFile(string path);
}

/// <summary>The seam's holder; set once at host startup, atomically under concurrent reads.</summary>
public static class RegularFile
{
    /// <summary>
    /// Reads and the single write go through Volatile so a reader on another thread sees the
    /// installed probe.
    /// </summary>
    private static IRegularFileProbe? probe;

    /// <summary>Installs the probe the tools consult. Called once during application startup.</summary>
    public static void UseProbe(IRegularFileProbe regularFiles) =>
        System.Threading.Volatile.Write(ref probe, regularFiles ?? throw new ArgumentNullException(nameof(regularFiles)));

    /// <summary>Whether the path is a regular file, according to the installed probe.</summary>
    public static bool Is(string path)
    {
        // Rejects a null or empty path before the probe is consulted.
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Without an installed probe this throws, so UseProbe must run before any tool checks a
        // file.
        return (System.Threading.Volatile.Read(ref probe) ?? throw new InvalidOperationException(
                "No regular-file probe is installed; the platform module installs one before any file is opened."))
            .IsRegularFile(path);
    }
}
