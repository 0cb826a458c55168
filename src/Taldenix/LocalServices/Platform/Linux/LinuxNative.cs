/*
 * Wraps glibc calls for the Linux local-service store: flock, fsync, descriptor-relative open,
 * mkdir, rename and unlink, fcntl, fstat and SO_PEERCRED lookup. Fstat picks an
 * architecture-specific stat buffer at runtime and maps it to one FileStatus record.
 * InspectPrivate then checks that record against the effective UID, the expected file type, exact
 * permission bits and link count. The flag values and struct offsets cover only x64 and ARM64, the
 * two architectures RequirePlatform accepts. Failures are reported as IOException values built by
 * Error from an errno.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

/// <summary>P/Invoke declarations and native helper methods for Linux local-service storage and peer identity.</summary>
internal static partial class LinuxNative
{
    /// <summary>
    /// Bound by soname, so every import here resolves against glibc.
    /// </summary>
    private const string LibC = "libc.so.6";

    /// <summary>
    /// Open flags shared by both architectures: read-write, close-on-exec, create and exclusive
    /// create.
    /// </summary>
    internal const int ReadWrite = 0x0002;
    internal const int CloseOnExec = 0x0008_0000;
    internal const int Create = 0x40;
    internal const int Exclusive = 0x80;
    private static readonly bool Arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    /// <summary>
    /// No-follow and directory-only flags differ between ARM64 and x64, so they are chosen at
    /// startup rather than declared const.
    /// </summary>
    internal static readonly int NoFollow = Arm64 ? 0x8000 : 0x2_0000;
    internal static readonly int Directory = Arm64 ? 0x4000 : 0x1_0000;
    /// <summary>
    /// Errno values for a missing entry, an existing entry and would-block, compared against the
    /// last P/Invoke error.
    /// </summary>
    internal const int Missing = 2;
    internal const int Exists = 17;
    internal const int WouldBlock = 11;

    /// <summary>Verifies Linux x64/ARM64 with the layouts used by these P/Invoke calls.</summary>
    internal static void RequirePlatform()
    {
        // The architecture is checked as well as the OS because the flag values and stat layouts
        // below are given only for these two.
        if (!OperatingSystem.IsLinux() || RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64))
        {
            throw new PlatformNotSupportedException("Local service ownership requires Linux x64 or ARM64 with glibc.");
        }
    }

    /// <summary>Returns the caller's effective UID.</summary>
    [LibraryImport(LibC, EntryPoint = "geteuid")]
    internal static partial uint EffectiveUserId();

    /// <summary>
    /// SetLastError lets callers read errno, such as WouldBlock, through
    /// Marshal.GetLastPInvokeError after a -1 return.
    /// </summary>
    [LibraryImport(LibC, EntryPoint = "flock", SetLastError = true)]
    internal static partial int Flock(SafeFileHandle descriptor, int operation);

    [LibraryImport(LibC, EntryPoint = "fsync", SetLastError = true)]
    internal static partial int Fsync(SafeFileHandle descriptor);

    /// <summary>
    /// These raw-pointer overloads take NUL-terminated bytes and do not set SetLastError, so
    /// GetLastPInvokeError does not reflect their failures.
    /// </summary>
    [DllImport(LibC, ExactSpelling = true)]
    internal static extern unsafe int open(byte* path, int flags, uint mode);

    [DllImport(LibC, ExactSpelling = true)]
    internal static extern unsafe int openat(nint directory, byte* name, int flags, uint mode);

    [DllImport(LibC, ExactSpelling = true)]
    internal static extern unsafe int mkdirat(nint directory, byte* name, uint mode);

    [DllImport(LibC, ExactSpelling = true)]
    internal static extern unsafe int renameat2(nint fromDirectory, byte* from, nint toDirectory, byte* to, uint flags);

    [DllImport(LibC, ExactSpelling = true)]
    internal static extern unsafe int unlinkat(nint directory, byte* name, int flags);

    [LibraryImport(LibC, EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int Open(string path, int flags, uint mode);

    [LibraryImport(LibC, EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int OpenAt(SafeFileHandle directory, string name, int flags, uint mode);

    [LibraryImport(LibC, EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int MakeDirectoryAt(SafeFileHandle directory, string name, uint mode);

    [LibraryImport(LibC, EntryPoint = "renameat2", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int RenameAt(SafeFileHandle fromDirectory, string from, SafeFileHandle toDirectory, string to, uint flags);

    [LibraryImport(LibC, EntryPoint = "unlinkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int UnlinkAt(SafeFileHandle directory, string name, int flags);

    [LibraryImport(LibC, EntryPoint = "fcntl", SetLastError = true)]
    internal static partial int SetDescriptorFlags(SafeFileHandle descriptor, int command, int flags);

    [LibraryImport(LibC, EntryPoint = "fstat", SetLastError = true)]
    private static unsafe partial int FstatX64(SafeFileHandle descriptor, out FileStatusX64 status);

    [LibraryImport(LibC, EntryPoint = "fstat", SetLastError = true)]
    private static unsafe partial int FstatArm64(SafeFileHandle descriptor, out FileStatusArm64 status);

    /// <summary>
    /// The length is in/out and must hold the size of PeerCredentials before the call.
    /// </summary>
    [LibraryImport(LibC, EntryPoint = "getsockopt", SetLastError = true)]
    internal static unsafe partial int GetPeerIdentity(SafeSocketHandle socket, int level, int option, out PeerCredentials credentials, ref uint length);

    /// <summary>Platform-neutral status containing owner, type, link and identity fields.</summary>
    internal readonly record struct FileStatus(ulong Device, ulong Inode, ulong LinkCount, uint Mode, uint UserId);

    /// <summary>
    /// Only the leading fields are declared; Size pads the struct to the full native stat size so
    /// that fstat's writes stay inside it. On ARM64 a 32-bit link count follows the mode.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    private struct FileStatusArm64
    {
        [FieldOffset(0)] internal ulong Device;
        [FieldOffset(8)] internal ulong Inode;
        [FieldOffset(16)] internal uint Mode;
        [FieldOffset(20)] internal uint LinkCount;
        [FieldOffset(24)] internal uint UserId;
    }

    /// <summary>
    /// The x64 layout puts a 64-bit link count before the mode, so the offsets differ from the
    /// ARM64 struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 144)]
    private struct FileStatusX64
    {
        [FieldOffset(0)] internal ulong Device;
        [FieldOffset(8)] internal ulong Inode;
        [FieldOffset(16)] internal ulong LinkCount;
        [FieldOffset(24)] internal uint Mode;
        [FieldOffset(28)] internal uint UserId;
    }

    /// <summary>Normalizes the Linux architecture-specific <c>fstat</c> buffers used by storage checks.</summary>
    internal static int Fstat(SafeFileHandle descriptor, out FileStatus status)
    {
        if (Arm64)
        {
            var error = FstatArm64(descriptor, out var native);
            // On failure status is default, so callers must test the return value, which is
            // fstat's 0 or -1 and not the errno.
            status = error == 0 ? new FileStatus(native.Device, native.Inode, native.LinkCount, native.Mode, native.UserId) : default;
            return error;
        }

        var x64Error = FstatX64(descriptor, out var x64);
        status = x64Error == 0 ? new FileStatus(x64.Device, x64.Inode, x64.LinkCount, x64.Mode, x64.UserId) : default;
        return x64Error;
    }

    /// <summary>Builds an <see cref="IOException"/> from the current Linux error number.</summary>
    internal static IOException Error(string operation, int error)
        => new($"Local service {operation} failed (errno {error}).", new Win32Exception(error));

    /// <summary>Runs the single-link, regular-or-directory ownership and mode/directory-type checks through an open descriptor.</summary>
    internal static FileStatus InspectPrivate(SafeFileHandle descriptor, bool directory = false, bool readOnly = false, bool executable = false)
    {
        if (Fstat(descriptor, out var status) != 0)
        {
            // The errno is read right after Fstat, before EffectiveUserId or another call can
            // replace it.
            throw Error("fstat", Marshal.GetLastPInvokeError());
        }

        // Masks the file-type bits; 0x4000 is a directory and 0x8000 a regular file.
        var type = status.Mode & 0xF000u;
        // Read-only file gives 0400, read-only directory or executable gives 0500, a writable
        // directory 0700 and a writable file 0600. The executable flag has no effect unless
        // readOnly is set.
        var requiredMode = readOnly ? (directory || executable ? 0b101_000_000 : 0b100_000_000) : directory ? 0b111_000_000 : 0b110_000_000;
        // The 0x0FFF mask keeps the setuid, setgid and sticky bits, so any of them fails the
        // match. The link count is checked only for files, since a directory's count grows with
        // its subdirectories.
        if (type != (directory ? 0x4000u : 0x8000u) || (status.Mode & 0x0FFFu) != requiredMode || status.UserId != EffectiveUserId() || (!directory && status.LinkCount != 1))
        {
            throw new UnauthorizedAccessException("The service path must be user-owned, private and of the expected type; regular files must have one link.");
        }

        return status;
    }

    /// <summary>Native peer-credential fields from SO_PEERCRED.</summary>
    internal struct PeerCredentials
    {
        /// <summary>
        /// Matches the 12-byte ucred layout, in which the process ID is signed.
        /// </summary>
        internal int ProcessId;
        internal uint UserId;
        internal uint GroupId;
    }
}
