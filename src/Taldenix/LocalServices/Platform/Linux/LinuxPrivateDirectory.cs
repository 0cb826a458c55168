/*
 * Gives service code a directory that it holds by open descriptor, and does all later file work
 * relative to that descriptor. OpenOrCreate and OpenExisting walk an absolute path one component
 * at a time from the root, using no-follow opens and optionally creating directories. They keep
 * the final descriptor together with its device and inode. Private files are then opened, read,
 * published or removed by single-component names that RequireName checks. Publishing writes a
 * uniquely named temporary entry, flushes it to disk and renames it into place.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

internal sealed class LinuxPrivateDirectory : ServiceDirectory
{
    private const int ReadWrite = 0x2;
    private const int Create = 0x40;
    private const int Exclusive = 0x80;
    private const int NonBlocking = 0x800;
    private const int CloseOnExec = 0x80000;
    private const uint PrivateFileMode = 0x180;
    private const uint RenameNoReplace = 1;
    private const ulong FileTypeMask = 0xF000;
    private const ulong DirectoryType = 0x4000;
    private const ulong RegularFileType = 0x8000;

    /// <summary>
    /// Reads the device and inode once through InspectPrivate; OpenOrCreate and OpenExisting close
    /// the handle if this throws.
    /// </summary>
    private LinuxPrivateDirectory(string path, SafeFileHandle handle)
    {
        Path = path;
        Handle = handle;
        var status = LinuxNative.InspectPrivate(handle, true);
        Device = status.Device;
        Inode = status.Inode;
    }

    /// <summary>
    /// Owned by this instance and closed by Dispose; every relative operation, and the socket path
    /// LinuxServiceListener builds, depends on it staying open.
    /// </summary>
    internal SafeFileHandle Handle { get; }
    /// <summary>
    /// Device and Inode together identify the directory; LinuxServiceOwner compares them to reject
    /// a store that is the runtime directory itself.
    /// </summary>
    internal ulong Device { get; }
    internal ulong Inode { get; }
    internal override string Path { get; }

    /// <summary>
    /// Creates missing components and requires the final entry to be a directory. Path stores the
    /// fully qualified form of the argument, not a value read back from the descriptor.
    /// </summary>
    internal static LinuxPrivateDirectory OpenOrCreate(string path)
    {
        LinuxNative.RequirePlatform();
        var handle = OpenPath(path, true, true);
        try { return new(global::System.IO.Path.GetFullPath(path), handle); } catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Returns null only when an open reports a missing component; any other failure, including a
    /// wrong file type, throws.
    /// </summary>
    internal static LinuxPrivateDirectory? OpenExisting(string path)
    {
        LinuxNative.RequirePlatform();
        var handle = Walk(path, true, false, true);
        if (handle is null)
        {
            return null;
        }
        try { return new(global::System.IO.Path.GetFullPath(path), handle); } catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Walk cannot return null here because missingReturnsNull is false; a missing component throws
    /// instead.
    /// </summary>
    internal static SafeFileHandle OpenPath(string path, bool directory, bool createDirectories = false)
    {
        return Walk(path, directory, createDirectories, false)!;
    }

    private static SafeFileHandle? Walk(string path, bool directory, bool createDirectories, bool missingReturnsNull)
    {
        // Rejects relative paths and embedded NUL characters before any system call is made.
        if (!global::System.IO.Path.IsPathFullyQualified(path) || path.Contains('\0'))
        {
            throw new ArgumentException("A service path must be absolute.", nameof(path));
        }
        // Empty entries are dropped, so "/a//b/" yields ["a","b"]; "/" yields none, and the root
        // descriptor itself is then checked against the requested type.
        string[] components = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (components.Any(p => p is "." or ".."))
        {
            throw new ArgumentException("A service path cannot contain traversal.", nameof(path));
        }
        int fd = LinuxNative.Open("/", LinuxNative.Directory | CloseOnExec, 0);
        if (fd < 0)
        {
            throw LinuxNative.Error("open root", Marshal.GetLastPInvokeError());
        }
        var current = new SafeFileHandle(fd, true);
        try
        {
            for (int index = 0; index < components.Length; index++)
            {
                // Every component but the last must be a directory, and the last one must be a
                // directory only when directory is true. For "/run/a/svc" with directory false,
                // "run" and "a" open as directories, while "svc" opens non-blocking and must then
                // pass the regular-file check.
                bool intermediate = index < components.Length - 1 || directory;
                // With createDirectories set, mkdirat is tried for every component, the last one
                // included, before that component is opened; the 0x1C0 mode applies only to newly
                // made directories.
                if (createDirectories && LinuxNative.MakeDirectoryAt(current, components[index], 0x1C0) != 0)
                {
                    int code = Marshal.GetLastPInvokeError();
                    if (code != 17)
                    {
                        throw LinuxNative.Error("mkdirat", code);
                    }
                }
                // Each open is relative to the previous descriptor and uses NoFollow, so the full
                // path string is never resolved in one call.
                fd = LinuxNative.OpenAt(current, components[index], LinuxNative.NoFollow | CloseOnExec | (intermediate ? LinuxNative.Directory : NonBlocking), 0);
                if (fd < 0)
                {
                    int code = Marshal.GetLastPInvokeError();
                    if (missingReturnsNull && code == LinuxNative.Missing)
                    {
                        return null;
                    }
                    throw LinuxNative.Error("open service path", code);
                }
                // The parent descriptor is released only after its child has opened; if an open
                // fails, the finally block closes whatever current still holds.
                current.Dispose();
                current = new(fd, true);
            }
            if (LinuxNative.Fstat(current, out var status) != 0)
            {
                throw LinuxNative.Error("inspect service path", Marshal.GetLastPInvokeError());
            }
            // The type bits must match exactly: a directory request needs DirectoryType and a file
            // request needs RegularFileType, so any other file type is rejected.
            ulong fileType = status.Mode & FileTypeMask;
            if (fileType != (directory ? DirectoryType : RegularFileType))
            {
                throw new InvalidDataException("A service path has an unsupported file type.");
            }
            // Clearing current hands the descriptor to the caller, so the finally block leaves it
            // open.
            var result = current;
            current = null!;
            return result;
        }
        finally
        {
            current?.Dispose();
        }
    }

    /// <summary>
    /// First tries an exclusive create with PrivateFileMode; if the open reports
    /// LinuxNative.Exists, it reopens the existing name read-write without creating it. Either way
    /// InspectPrivate runs before the handle is returned, and the descriptor is closed if it
    /// throws.
    /// </summary>
    internal SafeFileHandle OpenPermanentFile(string name)
    {
        RequireName(name);
        int fd = LinuxNative.OpenAt(Handle, name, ReadWrite | LinuxNative.NoFollow | CloseOnExec | Create | Exclusive, PrivateFileMode);
        if (fd < 0 && Marshal.GetLastPInvokeError() == LinuxNative.Exists)
        {
            fd = LinuxNative.OpenAt(Handle, name, ReadWrite | LinuxNative.NoFollow | CloseOnExec, 0);
        }
        if (fd < 0)
        {
            throw LinuxNative.Error("open permanent file", Marshal.GetLastPInvokeError());
        }
        var result = new SafeFileHandle(fd, true);
        try { LinuxNative.InspectPrivate(result); return result; } catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Unlike OpenPermanentFile, this never creates an entry: a missing name yields null and any
    /// other open error throws.
    /// </summary>
    internal SafeFileHandle? OpenExistingPermanentFile(string name)
    {
        RequireName(name);
        int fd = LinuxNative.OpenAt(Handle, name, ReadWrite | LinuxNative.NoFollow | CloseOnExec, 0);
        if (fd < 0)
        {
            int code = Marshal.GetLastPInvokeError();
            return code == LinuxNative.Missing ? null : throw LinuxNative.Error("open permanent file", code);
        }
        var result = new SafeFileHandle(fd, true);
        try
        {
            LinuxNative.InspectPrivate(result);
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The file is opened and then closed at once, so an entry that exists but fails InspectPrivate
    /// throws instead of returning false.
    /// </summary>
    internal override bool HasPrivateFile(string name)
    {
        using var handle = OpenExistingPermanentFile(name);
        return handle is not null;
    }

    internal override byte[]? ReadPrivateFile(string name, int? maximumBytes)
    {
        RequireName(name);
        // Opened with no write flag and with NonBlocking; the size is read from the stream only
        // after InspectPrivate has run.
        int fd = LinuxNative.OpenAt(Handle, name, LinuxNative.NoFollow | CloseOnExec | NonBlocking, 0);
        if (fd < 0)
        {
            int code = Marshal.GetLastPInvokeError();
            return code == LinuxNative.Missing ? null : throw LinuxNative.Error("read private file", code);
        }
        using var handle = new SafeFileHandle(fd, true);
        LinuxNative.InspectPrivate(handle);
        using var stream = new FileStream(handle, FileAccess.Read);
        // Empty files are rejected, and maximumBytes caps the size when it is given: with a limit
        // of 4096, a 5000-byte file throws. With null, the only bound is the int cast below.
        if (stream.Length <= 0 || maximumBytes.HasValue && stream.Length > maximumBytes.GetValueOrDefault())
        {
            throw new InvalidDataException("A private metadata file is outside its size limit.");
        }
        var result = new byte[(int)stream.Length];
        stream.ReadExactly(result);
        // Compares the stream's current length with the number of bytes read; a mismatch throws
        // IOException.
        return stream.Length == result.Length ? result : throw new IOException("The private metadata changed during reading.");
    }

    internal override void PublishPrivateFile(string name, ReadOnlySpan<byte> bytes, int? maximumBytes)
    {
        RequireName(name);
        // Same size rule as ReadPrivateFile, so an empty payload is refused.
        if (bytes.Length == 0 || maximumBytes.HasValue && bytes.Length > maximumBytes.GetValueOrDefault())
        {
            throw new InvalidDataException("A private metadata file is outside its size limit.");
        }
        // The N format yields 32 hex digits; Exclusive makes the create fail rather than reuse an
        // entry that already has this name.
        string temporary = $".publish-{Guid.NewGuid():N}";
        int fd = LinuxNative.OpenAt(Handle, temporary, ReadWrite | LinuxNative.NoFollow | CloseOnExec | Create | Exclusive, PrivateFileMode);
        if (fd < 0)
        {
            throw LinuxNative.Error("create private metadata", Marshal.GetLastPInvokeError());
        }
        using var handle = new SafeFileHandle(fd, true);
        try
        {
            LinuxNative.InspectPrivate(handle);
            // The data is written at offset 0 and flushed to disk before the rename, so the final
            // name only appears with complete content; the directory fsync afterwards persists the
            // rename itself.
            RandomAccess.Write(handle, bytes, 0);
            RandomAccess.FlushToDisk(handle);
            // Passes 0 as the flags, where PublishDirectory passes RenameNoReplace.
            if (LinuxNative.RenameAt(Handle, temporary, Handle, name, 0) != 0)
            {
                throw LinuxNative.Error("publish private metadata", Marshal.GetLastPInvokeError());
            }
            if (LinuxNative.Fsync(Handle) != 0)
            {
                throw LinuxNative.Error("fsync directory after publish", Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            // Runs on every exit; if a step before the rename failed, it deletes the partly
            // written temporary entry.
            RemoveChild(temporary);
        }
    }

    internal override void RemovePrivateFile(string name) => RemoveChild(name);

    internal void RemoveChild(string name)
    {
        RequireName(name);
        // An unlink failure with code 2 is not reported; any other failure throws.
        if (LinuxNative.UnlinkAt(Handle, name, 0) != 0 && Marshal.GetLastPInvokeError() != 2)
        {
            throw LinuxNative.Error("remove private entry", Marshal.GetLastPInvokeError());
        }
    }

    internal override IServicePackageLease? TryAcquire(string name, bool shared = false) => LinuxFileLease.TryAcquire(this, name, shared);
    internal override bool IsLeaseHeld(string name) => LinuxFileLease.IsHeldElsewhere(this, name);

    /// <summary>
    /// Both names must be single components of this directory; the rename passes RenameNoReplace,
    /// and any nonzero result throws.
    /// </summary>
    internal override void PublishDirectory(string temporaryName, string finalName)
    {
        RequireName(temporaryName);
        RequireName(finalName);
        if (LinuxNative.RenameAt(Handle, temporaryName, Handle, finalName, RenameNoReplace) != 0)
        {
            throw LinuxNative.Error("publish immutable service build", Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>
    /// For example "a/b", "..", " " and null all throw ArgumentException.
    /// </summary>
    private static void RequireName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Contains('/') || name.Contains('\0'))
        {
            throw new ArgumentException("A private entry must be a single path component.", nameof(name));
        }
    }

    /// <summary>
    /// Closes only the directory descriptor; handles returned by the other methods belong to their
    /// callers.
    /// </summary>
    public override void Dispose()
    {
        Handle.Dispose();
    }
}
