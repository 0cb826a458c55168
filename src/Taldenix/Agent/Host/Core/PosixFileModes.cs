/*
 * Maps file mode reads, writes and copies straight onto the .NET Unix file mode calls, and narrows
 * a path to owner-only access.
 */
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Core;

/// <summary>Reads, copies and restricts file modes on the POSIX desktop platforms (macOS and Linux).</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
public sealed class PosixFileModes : IFileModes
{
    public UnixFileMode? Read(string path) => File.GetUnixFileMode(path);

    public void Write(string path, UnixFileMode mode) => File.SetUnixFileMode(path, mode);

    /// <summary>
    /// Directories keep the owner execute bit, which is needed to enter them; files get owner read
    /// and write only.
    /// </summary>
    public void RestrictToOwner(string path)
        => File.SetUnixFileMode(path, Directory.Exists(path)
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            : UnixFileMode.UserRead | UnixFileMode.UserWrite);

    public void Copy(string source, string target) => File.SetUnixFileMode(target, File.GetUnixFileMode(source));
}
