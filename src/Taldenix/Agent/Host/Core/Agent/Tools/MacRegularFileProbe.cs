/*
 * Decides whether a path names a regular file by calling the C library stat and masking the file
 * type bits of the mode it returns. A failed call, such as for a missing path, gives false instead
 * of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>Tells a regular file from a FIFO, socket or other special file.</summary>
[SupportedOSPlatform("macos")]
public sealed class MacRegularFileProbe : IRegularFileProbe
{
    private const int FileTypeMask = 0xF000, RegularType = 0x8000, ModeOffset = 4;
    private const string Library = "/usr/lib/libSystem.B.dylib";

    public bool IsRegularFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var status = new byte[512];
        var name = System.Text.Encoding.UTF8.GetBytes(path + '\0');
        // x86_64 needs the $INODE64 entry point to get the same status layout that arm64 gives
        // under plain stat.
        int result = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? StatX64(name, status) : Stat(name, status);
        return result == 0 && (BitConverter.ToUInt16(status, ModeOffset) & FileTypeMask) == RegularType;
    }

    [DllImport(Library, EntryPoint = "stat")]
    private static extern int Stat(byte[] path, [Out] byte[] status);

    [DllImport(Library, EntryPoint = "stat$INODE64")]
    private static extern int StatX64(byte[] path, [Out] byte[] status);
}
