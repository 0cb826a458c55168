using System.IO;

namespace Taldenix.Agent.Host.Core;

/// <summary>Reads and writes unix file modes.</summary>
public interface IFileModes
{
    /// <summary>
    /// Returns null when no mode can be read.
    /// </summary>
    UnixFileMode? Read(string path);

    void Write(string path, UnixFileMode mode);

    /// <summary>
    /// Narrows the mode so only the owner has access.
    /// </summary>
    void RestrictToOwner(string path);

    /// <summary>
    /// Puts the source's mode onto the target.
    /// </summary>
    void Copy(string source, string target);
}
