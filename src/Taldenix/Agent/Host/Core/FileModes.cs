/*
 * Holds one process-wide IFileModes backend: Use installs or replaces it with a volatile write,
 * and Current throws until a backend has been installed.
 */
#nullable enable
namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Ambient provider for the host's operating-system file modes.
/// </summary>
public static class FileModes
{
    private static IFileModes? current;

    public static void Use(IFileModes modes) => Volatile.Write(
        ref current, modes ?? throw new ArgumentNullException(nameof(modes)));

    public static IFileModes Current => Volatile.Read(ref current) ?? throw new InvalidOperationException(
        "No file-mode backend is installed; the platform module installs one at startup.");
}
