using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The constants .NET has no named equivalent for. <c>errno</c> numbers and
/// <c>*at</c>(2) values are defined per platform: on macOS EAGAIN is 35,
/// AT_FDCWD is -2 and AT_EACCESS is 0x10.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed record PosixConstants(
    int TryAgainError,
    int CurrentDirectory,
    int EffectiveAccess,
    int? ReadEndOfStreamError)
{
    /// <summary>
    /// The running system's values: on Linux EAGAIN is 11, AT_FDCWD is -100, AT_EACCESS is 0x200,
    /// and a terminal read past the closed end reports EIO (5); on macOS that read returns zero.
    /// </summary>
    internal static PosixConstants Current { get; } = OperatingSystem.IsLinux()
        ? new PosixConstants(
            TryAgainError: 11,
            CurrentDirectory: -100,
            EffectiveAccess: 0x200,
            ReadEndOfStreamError: 5)
        : new PosixConstants(
            TryAgainError: 35,
            CurrentDirectory: -2,
            EffectiveAccess: 0x10,
            ReadEndOfStreamError: null);
}
