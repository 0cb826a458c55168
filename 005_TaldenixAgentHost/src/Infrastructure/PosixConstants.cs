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
    /// Only the macOS values, though the record is also marked for Linux; ReadEndOfStreamError
    /// stays null here.
    /// </summary>
    internal static PosixConstants Current { get; } =
        new PosixConstants(
            TryAgainError: 35,
            CurrentDirectory: -2,
            EffectiveAccess: 0x10,
            ReadEndOfStreamError: null);
}
