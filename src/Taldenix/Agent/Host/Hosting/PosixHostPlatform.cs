namespace Taldenix.Agent.Host.Hosting;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The POSIX side of the host platform: the protocol output on a descriptor
/// of its own and the native library name suffix.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixHostPlatform : IHostPlatform
{
    private const int StandardOutput = 1;
    private const int StandardError = 2;

    /// <inheritdoc />
    public Stream TakeProtocolOutput()
    {
        // dup stdout before stderr takes over fd 1, so a native write to
        // stdout lands on stderr instead of in the protocol output.
        int protocol = PosixInterop.DuplicateDescriptor(StandardOutput);
        // If the dup succeeds but the redirect fails, the duplicated descriptor is neither closed
        // nor returned.
        if (protocol < 0 || PosixInterop.DuplicateTo(StandardError, StandardOutput) < 0)
        {
            throw new IOException(
                $"Could not separate stdout from protocol output (errno {Marshal.GetLastPInvokeError()}).");
        }

        // Managed Console output follows the same redirection, so only the returned stream reaches
        // the original stdout.
        Console.SetOut(Console.Error);
        // Unbuffered, so each protocol write reaches the descriptor at once; the stream owns and
        // closes the duplicated descriptor.
        return new FileStream(new SafeFileHandle(protocol, ownsHandle: true), FileAccess.Write, bufferSize: 0);
    }

    /// <inheritdoc />
    public string NativeLibrarySuffix => ".dylib";
}
