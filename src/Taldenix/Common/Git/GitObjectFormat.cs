using System.Collections.Immutable;

namespace Taldenix.Common.Git;

/// <summary>
/// The Git hash algorithm a writing session or object format commits to.
/// </summary>
/// <remarks>
/// SHA-1 and SHA-256 are the only formats Git defines. Every caller names the format it means,
/// so "auto-detect" never becomes a value a writer has to silently interpret as SHA-1.
/// </remarks>
public enum GitObjectFormat
{
    /// <summary>
    /// Git's original 160-bit hash.
    /// </summary>
    Sha1,

    /// <summary>
    /// Git's 256-bit hash.
    /// </summary>
    Sha256,
}
