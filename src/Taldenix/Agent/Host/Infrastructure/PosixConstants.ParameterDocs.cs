namespace Taldenix.Agent.Host.Infrastructure;

using System.Runtime.Versioning;

/// <summary>The POSIX constants the file and terminal calls rely on.</summary>
/// <param name="TryAgainError">The `EAGAIN` code a non-blocking terminal read reports while no input is pending.</param>
/// <param name="CurrentDirectory">The `AT_FDCWD` descriptor file calls use to resolve relative paths.</param>
/// <param name="EffectiveAccess">The `AT_EACCESS` flag that asks access checks as the effective user.</param>
/// <param name="ReadEndOfStreamError">The `ENODATA` code this platform reports when a pipe read reaches end of stream; null on
/// platforms where end of stream is reported as a zero-byte read instead.</param>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed record PosixConstants(int TryAgainError, int CurrentDirectory, int EffectiveAccess, int? ReadEndOfStreamError)
{
	/// <summary>The constants of the platform the helper is running on.</summary>
	internal static PosixConstants Current { get; } = new(TryAgainError: 35, CurrentDirectory: -2, EffectiveAccess: 0x0010, ReadEndOfStreamError: null);
}
