/*
 * Gives a session store directory a stable identity and holds an exclusive flock on a lock file
 * inside it for as long as the lease lives. Identify resolves the directory to its physical path,
 * device and inode. Acquire then opens and checks the lock file, locks it without waiting, and
 * returns a lease whose Dispose unlocks and closes it. The database file beside the lock is
 * checked for link aliases before and after locking.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Session;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Holds the agent's durable mutual exclusion while sessions are open.</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class SessionStoreFileLease(SafeFileHandle descriptor, SessionStoreIdentity identity) : ISessionStoreLease
{
    internal const string FileName = "agent-ds.sqlite3.lock";
    public SessionStoreIdentity Identity { get; } = identity;

    /// <summary>
    /// fcntl with command 1 (F_GETFD) returns the descriptor flags, and bit 1 is FD_CLOEXEC, so
    /// true means programs started by exec do not inherit the locked descriptor.
    /// </summary>
    internal bool IsCloseOnExec => (Native.DescriptorFlags(descriptor, 1) & 1) == 1;
    internal SafeFileHandle Descriptor => descriptor;

    /// <summary>
    /// Creating the directory first lets realpath succeed. realpath resolves every symbolic link
    /// into the buffer and returns a null pointer on failure, and the stat that follows rejects
    /// anything that is not a directory.
    /// </summary>
    internal static SessionStoreIdentity Identify(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var absolute = Path.GetFullPath(directory);
        Directory.CreateDirectory(absolute);
        var buffer = new byte[4096];
        if (Native.RealPath(Bytes(absolute), buffer) == 0)
            throw Error("resolve physical store directory", absolute);
        var physical = System.Text.Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        if (Native.Status(Bytes(physical), followLinks: true, out var status) != 0)
            throw Error("inspect physical store directory", physical);
        if ((status.Mode & 0xF000) != 0x4000) throw new IOException($"The session store path is not a directory: {physical}");
        return new(physical, status.Device, status.Inode);
    }

    internal static SessionStoreFileLease Acquire(SessionStoreIdentity identity)
    {
        var database = Path.Combine(identity.Directory, "agent-ds.sqlite3");
        ValidateDatabaseLeaf(database);
        var path = Path.Combine(identity.Directory, FileName);
        // By the flag values, the file is created with mode 0600 if absent, a symbolic link at the
        // lock path fails the open, and the descriptor is close-on-exec.
        var opened = Native.OpenLockFile(Bytes(path));
        if (opened < 0) throw Error("open session-store ownership file", path);
        // From here the handle owns the descriptor, and the catch below closes it on every failure
        // path.
        var descriptor = new SafeFileHandle(opened, ownsHandle: true);
        try
        {
            if (Native.Status(descriptor, out var before) != 0) throw Error("inspect session-store ownership file", path);
            // An existing file keeps its own mode and owner despite O_CREAT. So it must be
            // regular, have one link, belong to the effective user and have no group or other
            // permission bits.
            if ((before.Mode & 0xF000) != 0x8000 || before.Links != 1 || before.User != Native.EffectiveUser() || (before.Mode & 0x3F) != 0)
                throw new IOException($"The session-store ownership file must be a single regular owner-private file: {path}");
            // Operation 6 is LOCK_EX | LOCK_NB: errno 4 (EINTR) retries, a lock that is already
            // held raises SessionStoreInUseException at once, and any other errno becomes an
            // IOException.
            while (Native.Lock(descriptor, 6) != 0)
            {
                var errno = Marshal.GetLastPInvokeError();
                if (errno == 4) continue;
                if (errno == Native.WouldBlock) throw new SessionStoreInUseException(identity.Directory);
                throw Error("acquire session-store ownership", path, errno);
            }
            // Checking again once the lock is held means the database that is accepted is the one
            // seen while owning the store.
            ValidateDatabaseLeaf(database);
            return new SessionStoreFileLease(descriptor, identity);
        }
        catch
        {
            descriptor.Dispose();
            throw;
        }
    }

    /// <summary>
    /// lstat does not follow a link at the path, so a symbolic link has a non-regular type and is
    /// rejected, as is a file with several hard links. errno 2 (ENOENT) means there is no database
    /// yet, which passes.
    /// </summary>
    internal static void ValidateDatabaseLeaf(string file)
    {
        if (Native.Status(Bytes(file), followLinks: false, out var status) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            if (errno == 2) return;
            throw Error("inspect session database identity", file, errno);
        }
        if ((status.Mode & 0xF000) != 0x8000 || status.Links != 1)
            throw new IOException($"The session database must be a regular file without symbolic or hardlink aliases: {file}");
    }

    private static byte[] Bytes(string path) => System.Text.Encoding.UTF8.GetBytes(path + "\0");

    /// <summary>
    /// Without an explicit errno it reads the last P/Invoke error, so it must be called right after
    /// the failing native call.
    /// </summary>
    private static IOException Error(string operation, string path, int? error = null)
        => new($"Could not {operation} at {path} (errno {error ?? Marshal.GetLastPInvokeError()}).");

    /// <summary>
    /// A second call returns at the IsClosed check; otherwise operation 8 (LOCK_UN) releases the
    /// lock before the handle closes.
    /// </summary>
    public void Dispose()
    {
        if (descriptor.IsClosed) return;
        Native.Lock(descriptor, 8);
        descriptor.Dispose();
    }

    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("linux")]
    private static class Native
    {
        private const string Library = "/usr/lib/libSystem.B.dylib";
        internal static int WouldBlock => OperatingSystem.IsLinux() ? 11 : 35;

        [DllImport(Library, EntryPoint = "open", SetLastError = true)]
        private static extern int OpenX64(byte[] path, int flags, uint mode);
        /// <summary>
        /// On Apple arm64, variadic arguments go on the stack, so six unused register slots fill x2
        /// to x7 and push the mode into the stack slot that open reads.
        /// </summary>
        [DllImport(Library, EntryPoint = "open", SetLastError = true)]
        private static extern int OpenArm64(byte[] path, int flags, nuint x2, nuint x3, nuint x4, nuint x5, nuint x6, nuint x7, uint mode);
        [DllImport(Library, EntryPoint = "fstat", SetLastError = true)]
        private static extern int FileStatusArm64(SafeFileHandle descriptor, out RawStatus status);
        /// <summary>
        /// x86_64 macOS uses the $INODE64 variants; Linux and arm64 macOS use the plain entry
        /// points bound to the Arm64-named imports.
        /// </summary>
        [DllImport(Library, EntryPoint = "fstat$INODE64", SetLastError = true)]
        private static extern int FileStatusX64(SafeFileHandle descriptor, out RawStatus status);
        [DllImport(Library, EntryPoint = "stat", SetLastError = true)]
        private static extern int StatArm64(byte[] path, out RawStatus status);
        [DllImport(Library, EntryPoint = "stat$INODE64", SetLastError = true)]
        private static extern int StatX64(byte[] path, out RawStatus status);
        [DllImport(Library, EntryPoint = "lstat", SetLastError = true)]
        private static extern int LinkStatusArm64(byte[] path, out RawStatus status);
        [DllImport(Library, EntryPoint = "lstat$INODE64", SetLastError = true)]
        private static extern int LinkStatusX64(byte[] path, out RawStatus status);
        [DllImport(Library, EntryPoint = "realpath", SetLastError = true)]
        internal static extern nint RealPath(byte[] path, [Out] byte[] resolved);
        [DllImport(Library, EntryPoint = "flock", SetLastError = true)]
        internal static extern int Lock(SafeFileHandle descriptor, int operation);
        [DllImport(Library, EntryPoint = "geteuid")]
        internal static extern uint EffectiveUser();
        [DllImport(Library, EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int DescriptorFlags(SafeFileHandle descriptor, int command);

        private static bool Arm64 => RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

        // Linux takes O_RDWR|O_CREAT|O_NONBLOCK|O_NOFOLLOW|O_CLOEXEC under its own numbers, through
        // the ordinary variadic call on either architecture.
        internal static int OpenLockFile(byte[] path) => OperatingSystem.IsLinux() ? OpenX64(path, Arm64 ? 0x88842 : 0xA0842, 0x180u) : Arm64 ? OpenArm64(path, 0x1000306, 0, 0, 0, 0, 0, 0, 0x180u) : OpenX64(path, 0x1000306, 0x180u);
        internal static int Status(byte[] path, bool followLinks, out EntryStatus status)
        {
            var raw = new RawStatus();
            var result = OperatingSystem.IsLinux() ? (followLinks ? StatArm64(path, out raw) : LinkStatusArm64(path, out raw))
                : followLinks ? (Arm64 ? StatArm64(path, out raw) : StatX64(path, out raw)) : (Arm64 ? LinkStatusArm64(path, out raw) : LinkStatusX64(path, out raw));
            status = Entry(raw);
            return result;
        }
        internal static int Status(SafeFileHandle handle, out EntryStatus status)
        {
            var raw = new RawStatus();
            var result = Arm64 || OperatingSystem.IsLinux() ? FileStatusArm64(handle, out raw) : FileStatusX64(handle, out raw);
            status = Entry(raw);
            return result;
        }

        /// <summary>
        /// Linux device numbers are 64-bit, and the x86_64 link count is 64-bit and is narrowed
        /// here to uint.
        /// </summary>
        private static EntryStatus Entry(RawStatus raw) => !OperatingSystem.IsLinux() ? new(raw.Device, raw.Inode, raw.Mode, raw.Links, raw.User)
            : Arm64 ? new((long)raw.LinuxDevice, raw.Inode, raw.LinuxArm64Mode, raw.LinuxArm64Links, raw.LinuxArm64User)
            : new((long)raw.LinuxDevice, raw.Inode, raw.LinuxX64Mode, (uint)raw.LinuxX64Links, raw.LinuxX64User);

        /// <summary>
        /// One 144-byte buffer overlays every layout read here; only the fields for the running
        /// system and architecture hold meaningful values.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        private struct RawStatus
        {
            [FieldOffset(0)] internal int Device;
            [FieldOffset(4)] internal ushort Mode;
            [FieldOffset(6)] internal ushort Links;
            [FieldOffset(8)] internal ulong Inode;
            [FieldOffset(16)] internal uint User;
            // Linux: st_dev and st_ino lead; x86_64 then has a 64-bit st_nlink before st_mode and
            // st_uid, arm64 a 32-bit st_mode, st_nlink and st_uid.
            [FieldOffset(0)] internal ulong LinuxDevice;
            [FieldOffset(16)] internal ulong LinuxX64Links;
            [FieldOffset(24)] internal uint LinuxX64Mode;
            [FieldOffset(28)] internal uint LinuxX64User;
            [FieldOffset(16)] internal uint LinuxArm64Mode;
            [FieldOffset(20)] internal uint LinuxArm64Links;
            [FieldOffset(24)] internal uint LinuxArm64User;
        }
    }
}
