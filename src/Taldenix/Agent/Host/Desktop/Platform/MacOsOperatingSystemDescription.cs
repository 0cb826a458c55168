using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Taldenix.Agent.Host.Core.Agent;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// The macOS identity of this host, read from the running system: the macOS version and the Darwin kernel release.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacOsOperatingSystemDescription : IOperatingSystemDescription
{
    /// <inheritdoc />
    public string Describe() => $"macOS {Environment.OSVersion.Version} (Darwin {KernelRelease()})";

    /// <summary>
    /// Reads a system value by its name.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "sysctlbyname", SetLastError = true)]
    private static extern int SysctlByName(byte[] name, [Out] byte[] value, ref nuint length, IntPtr newValue, nuint newLength);

    private static string KernelRelease()
    {
        // sysctlbyname takes a C string, so the name carries its own terminator.
        byte[] name = "kern.osrelease\0"u8.ToArray();
        // Room enough for any kernel release string.
        byte[] value = new byte[64];
        // On input the length is the buffer's capacity; on return it is the bytes written. For
        // example, "23.1.0" returns 7.
        nuint length = (uint)value.Length;
        // A release longer than the buffer makes the call fail, and this throws rather than
        // cutting the text short.
        if (SysctlByName(name, value, ref length, IntPtr.Zero, 0) is not 0)
        {
            throw new InvalidOperationException($"sysctl kern.osrelease failed with errno {Marshal.GetLastPInvokeError()}.");
        }

        // The reported length counts the terminator.
        return Encoding.ASCII.GetString(value, 0, (int)(length - 1));
    }
}
