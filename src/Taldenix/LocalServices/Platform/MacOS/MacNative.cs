/*
 * Binds the libSystem calls that the macOS local-service code uses, and wraps a few of them with
 * checks. Most members are raw descriptor-relative imports that report failure through the last
 * P/Invoke error, which callers turn into an IOException through Error. UserTemporaryDirectory,
 * FullFsync and InspectPrivate add the policy: a normalized per-user temp path, a retrying drive
 * flush, and the rule that a service path is user-owned, private, singly linked and free of
 * extended ACLs. RequirePlatform limits the process to macOS on x64 or arm64, the two cases that
 * the Fstat and Fstatfs wrappers choose between.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

[SupportedOSPlatform("macos")]
internal static partial class MacNative
{
    /// <summary>
    /// These flag and errno values go to the native calls, or are compared with their results, as
    /// raw integers, so each must match the Darwin header value.
    /// </summary>
    internal const int ReadWrite = 0x0002;
    internal const int NoFollow = 0x00000100;
    internal const int NoFollowAny = 0x20000000;
    internal const int Directory = 0x00100000;
    internal const int CloseOnExec = 0x01000000;
    internal const int ExclusiveNonblocking = 4 | 2;
    internal const int Missing = 2;
    internal const int Exists = 17;
    internal const int WouldBlock = 35;
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    [LibraryImport(LibSystem, EntryPoint = "geteuid")]
    internal static partial uint EffectiveUserId();

    /// <summary>
    /// The template is a byte array rather than a marshalled string, so it must carry its own NUL
    /// terminator. Because it is [In, Out], the generated name is written back into it. The return
    /// is the new descriptor, or a negative value on failure.
    /// </summary>
    [LibraryImport(LibSystem, EntryPoint = "mkostempsat_np", SetLastError = true)]
    internal static partial int CreateTemporaryAt(
        SafeFileHandle directory,
        [In, Out] byte[] template,
        int suffixLength,
        int flags);

    [LibraryImport(LibSystem, EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int Open(string path, int flags);

    [LibraryImport(LibSystem, EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int OpenAt(SafeFileHandle directory, string name, int flags);

    [LibraryImport(LibSystem, EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int MakeDirectoryAt(SafeFileHandle directory, string name, uint mode);

    [LibraryImport(LibSystem, EntryPoint = "renameatx_np", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int RenameAt(SafeFileHandle fromDirectory, string from, SafeFileHandle toDirectory, string to, uint flags);

    [LibraryImport(LibSystem, EntryPoint = "unlinkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int UnlinkAt(SafeFileHandle directory, string name, int flags);

    [LibraryImport(LibSystem, EntryPoint = "fsync", SetLastError = true)]
    internal static partial int Fsync(SafeFileHandle descriptor);

    [LibraryImport(LibSystem, EntryPoint = "confstr", SetLastError = true)]
    private static partial nuint ConfigurationString(
        int name,
        [Out] byte[] buffer,
        nuint length);

    /// <summary>
    /// Reads the per-user temp directory through confstr into a 1024-byte buffer. It returns the
    /// path without trailing slashes and in its /private spelling.
    /// </summary>
    internal static string UserTemporaryDirectory()
    {
        var buffer = new byte[1024];
        // confstr returns the needed length including the terminating NUL, or 0 on error, so 0 is
        // the only failure value checked here.
        var actual = ConfigurationString(65537, buffer, (nuint)buffer.Length);
        if ((nint)actual == 0)
        {
            throw Error("confstr(_CS_DARWIN_USER_TEMP_DIR)", Marshal.GetLastPInvokeError());
        }

        // A larger count means the buffer holds only a truncated prefix, so the value is rejected
        // rather than used cut short.
        if (actual > (nuint)buffer.Length)
        {
            throw new IOException("The user temporary directory is longer than PATH_MAX.");
        }

        // Subtracting 1 drops the NUL. For example, a returned "/var/folders/x/T/" has 18 bytes
        // with its NUL, so 17 bytes are decoded and trimmed to "/var/folders/x/T".
        var result = Encoding.UTF8.GetString(buffer, 0, (int)actual - 1).TrimEnd('/');
        // Darwin's runtime-directory helper exposes the same object
        // below /private/var/folders while returning its /var spelling.
        if (result.StartsWith("/var/", StringComparison.Ordinal))
        {
            result = "/private" + result;
        }

        // A value made only of slashes trims to an empty string and fails this check too.
        if (!Path.IsPathFullyQualified(result))
        {
            throw new IOException("The user temporary directory is not an absolute path.");
        }
        return result;
    }

    [LibraryImport(LibSystem, EntryPoint = "fcntl", SetLastError = true)]
    private static partial int FcntlWithoutArgument(
        SafeFileHandle descriptor,
        int command);

    /// <summary>
    /// Repeats the drive-flush fcntl until it returns 0. An interrupted call is retried, a file
    /// system that rejects the operation ends the loop without error, and any other errno is
    /// thrown.
    /// </summary>
    internal static void FullFsync(SafeFileHandle descriptor)
    {
        const int Synchronize = 51;
        while (FcntlWithoutArgument(descriptor, Synchronize) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            switch (error)
            {
                case 45:
                    // Some file systems only guarantee the advertised fsync
                    // behavior and reject the stronger Darwin operation.
                    return;
                // A signal before the drive flush starts is ordinary.
                case 4:
                    continue;
                default:
                    throw Error("F_FULLFSYNC", error);
            }
        }
    }

    [LibraryImport(LibSystem, EntryPoint = "flock", SetLastError = true)]
    internal static partial int Flock(
        SafeFileHandle descriptor,
        int operation);

    [LibraryImport(LibSystem, EntryPoint = "ioctl", SetLastError = true)]
    internal static partial int IoctlWithoutArgument(
        SafeFileHandle descriptor,
        ulong request);

    [LibraryImport(LibSystem, EntryPoint = "fstat", SetLastError = true)]
    private static partial int FstatNative(
        SafeFileHandle descriptor,
        out FileStatus status);

    [LibraryImport(LibSystem, EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static partial int FstatIntel(
        SafeFileHandle descriptor,
        out FileStatus status);

    /// <summary>
    /// X64 processes bind the $INODE64 export so that both architectures fill the same 144-byte
    /// FileStatus layout. Every other architecture takes the plain symbol.
    /// </summary>
    internal static int Fstat(SafeFileHandle descriptor, out FileStatus status) =>
        RuntimeInformation.ProcessArchitecture != Architecture.X64
            ? FstatNative(descriptor, out status)
            : FstatIntel(descriptor, out status);

    [LibraryImport(LibSystem, EntryPoint = "fstatfs", SetLastError = true)]
    private static partial int FstatfsNative(
        SafeFileHandle descriptor,
        out FileSystemStatus status);

    [LibraryImport(LibSystem, EntryPoint = "fstatfs$INODE64", SetLastError = true)]
    private static partial int FstatfsIntel(
        SafeFileHandle descriptor,
        out FileSystemStatus status);

    /// <summary>
    /// Makes the same architecture split as Fstat, here for the 2168-byte FileSystemStatus.
    /// </summary>
    internal static int Fstatfs(
        SafeFileHandle descriptor,
        out FileSystemStatus status) =>
        RuntimeInformation.ProcessArchitecture != Architecture.X64
            ? FstatfsNative(descriptor, out status)
            : FstatfsIntel(descriptor, out status);

    [LibraryImport(LibSystem, EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static partial nint GetAcl(
        SafeFileHandle descriptor,
        int type);

    [LibraryImport(LibSystem, EntryPoint = "acl_free", SetLastError = true)]
    private static partial int FreeAcl(nint acl);

    [LibraryImport(LibSystem, EntryPoint = "getpeereid", SetLastError = true)]
    internal static partial int GetPeerIdentity(
        SafeSocketHandle socket,
        out uint userId,
        out uint groupId);

    /// <summary>
    ///     Only the current thread enters the new directory. Other threads
    ///     keep their original working directory.
    /// </summary>
    [LibraryImport(LibSystem, EntryPoint = "pthread_fchdir_np", SetLastError = true)]
    internal static partial int ThreadChangeDirectory(int descriptor);

    /// <summary>
    /// Accepts only macOS on x64 or arm64, which are the two cases that the stat wrappers' symbol
    /// choice covers.
    /// </summary>
    internal static void RequirePlatform()
    {
        if (!OperatingSystem.IsMacOS() ||
            RuntimeInformation.ProcessArchitecture is not
                (Architecture.X64 or Architecture.Arm64))
        {
            throw new PlatformNotSupportedException(
                "Local service ownership requires macOS arm64 or x64.");
        }
    }

    /// <summary>
    /// Puts the operation name and errno in the message and wraps the errno in a Win32Exception as
    /// the inner exception.
    /// </summary>
    internal static IOException Error(string operation, int error) =>
        new($"Local service {operation} failed (errno {error}).",
            new Win32Exception(error));

    /// <summary>
    /// Checks an open descriptor against the private-path rule and returns its status. A mismatch
    /// throws UnauthorizedAccessException, and a system-call failure throws IOException.
    /// </summary>
    internal static FileStatus InspectPrivate(
        SafeFileHandle descriptor,
        bool directory,
        bool readOnly = false,
        bool executable = false)
    {
        if (Fstat(descriptor, out var status) != 0)
        {
            throw Error("fstat", Marshal.GetLastPInvokeError());
        }

        const int Regular = 0x8000;
        const int Directory = 0x4000;
        const int Type = 0xf000;
        var expected = directory ? Directory : Regular;
        // Permission bits are grouped as owner, group and others, so group and others must be
        // zero. For example, a writable directory must be exactly 0b111_000_000 and a read-only
        // plain file 0b100_000_000. The exact compare against the low 12 bits also rejects setuid,
        // setgid and sticky bits.
        var mode = readOnly
            ? directory || executable ? 0b101_000_000 : 0b100_000_000
            : directory ? 0b111_000_000 : 0b110_000_000;
        // The link count is checked only for regular files, since a count above one means the same
        // data is reachable through another name.
        if ((status.Mode & Type) != expected ||
            (status.Mode & 4095) != mode ||
            status.UserId != EffectiveUserId() ||
            (!directory && status.LinkCount != 1))
        {
            throw new UnauthorizedAccessException(
                "The service path must be user-owned, private and of the" +
                " expected type; regular files must have one link.");
        }

        // A nonzero pointer means the descriptor carries an extended ACL. It is freed before the
        // rejection so that the native allocation is not leaked.
        var acl = GetAcl(descriptor, MacNative.NoFollow);
        if (acl != 0)
        {
            if (FreeAcl(acl) != 0)
            {
                throw Error("acl_free", Marshal.GetLastPInvokeError());
            }
            throw new UnauthorizedAccessException(
                "A service-private path must not have an extended ACL.");
        }

        // A zero result counts as "no ACL" only when the errno equals NoEntry. Any other errno is
        // reported as a failed lookup.
        const int NoEntry = 2;
        var error = Marshal.GetLastPInvokeError();
        if (error != NoEntry)
        {
            throw Error("acl_get_fd_np", error);
        }

        return status;
    }

    /// <summary>
    /// The explicit offsets declare only the fields read here. Size reserves the whole native
    /// struct so that fstat does not write past this value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 144)]
    internal struct FileStatus
    {
        [FieldOffset(0)]
        internal int Device;

        [FieldOffset(4)]
        internal ushort Mode;

        [FieldOffset(6)]
        internal ushort LinkCount;

        [FieldOffset(8)]
        internal ulong Inode;

        [FieldOffset(16)]
        internal uint UserId;
    }

    /// <summary>
    /// As with FileStatus, only Flags and the 16-byte Name buffer are mapped inside the full native
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 2168)]
    internal unsafe struct FileSystemStatus
    {
        [FieldOffset(64)]
        internal uint Flags;

        [FieldOffset(72)]
        internal fixed byte Name[16];
    }
}
