/*
 * Opens or creates a directory by absolute path, keeps its descriptor, and resolves every
 * child-file operation against that descriptor with the at-variants of open, mkdir, rename and
 * unlink. Open validates the path and either adopts an existing directory or walks down from the
 * deepest existing ancestor, creating the missing components. The constructor passes the handle to
 * MacNative.InspectPrivate and refuses non-local file systems. Files are written by creating a
 * randomly named temporary in the directory and renaming it into place, so a reader opening the
 * name sees either the previous file or the complete new one.
 */
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Taldenix.LocalServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed partial class MacPrivateDirectory : IDisposable
{
    /// <summary>
    /// Error codes are compared against Marshal.GetLastPInvokeError after a failed native call. The
    /// open flags below are combined per call, and RenameExclusive is also used by
    /// MacServiceFileSystem.
    /// </summary>
    const int ErrorNoEntry = 2;
    const int ErrorExists = 17;
    const int OpenReadWrite = 0x2;
    const int OpenNoFollow = 0x100;
    const int OpenDirectory = 0x100000;
    const int OpenCloseOnExec = 0x1000000;
    const int OpenNoFollowAny = 0x20000000;
    internal const uint RenameExclusive = 4;

    /// <summary>
    /// Owned directory descriptor that every relative operation below resolves child names against;
    /// Dispose closes it.
    /// </summary>
    readonly SafeFileHandle handle;

    /// <summary>
    /// Takes ownership of an already opened descriptor. If inspection or the local-file-system
    /// check throws, the caller still owns the handle, and Adopt and CreateFromPermittedAncestor
    /// close it in their finally blocks.
    /// </summary>
    MacPrivateDirectory(string path, SafeFileHandle handle)
    {
        Path = path;
        this.handle = handle;

        var status = MacNative.InspectPrivate(handle, directory: true);
        // Device and inode come from the open descriptor, so they identify the directory actually
        // opened even if the path is later renamed or replaced.
        Device = status.Device;
        Inode = status.Inode;

        CheckLocalFileSystem(handle);
    }

    /// <summary>Refuses a directory on a network or other non-local file system (MNT_LOCAL unset).</summary>
    private static void CheckLocalFileSystem(SafeFileHandle handle)
    {
        if (MacNative.Fstatfs(handle, out var status) != 0)
            throw MacNative.Error("fstatfs", Marshal.GetLastPInvokeError());
        if ((status.Flags & 0x1000) == 0)
            throw new IOException("Local service storage must be on a local file system.");
    }

    public string Path { get; }
    public int Device { get; }
    public ulong Inode { get; }

    internal SafeFileHandle Handle => handle;

    /// <summary>
    /// Open returns null only when create is false and the directory is missing, so OpenExisting
    /// can return null and OpenOrCreate never does.
    /// </summary>
    public static MacPrivateDirectory OpenOrCreate(string path) => Open(path, create: true);

    internal static MacPrivateDirectory OpenExisting(string path) => Open(path, create: false);

    static MacPrivateDirectory Open(string path, bool create)
    {
        MacNative.RequirePlatform();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relative paths and embedded NUL are refused before any native call. Splitting drops
        // empty segments, so "//a///b" yields [a, b], while "/" yields no parts and "/a/../b"
        // contains a traversal part; both of those are rejected below.
        if (!System.IO.Path.IsPathFullyQualified(path) || path.Contains('\0'))
            throw new ArgumentException("A service directory requires an absolute path.", nameof(path));
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(part => part is "." or ".."))
            throw new ArgumentException("A service directory cannot contain traversal components.", nameof(path));

        // OpenNoFollowAny applies to the whole path, so no component of it is followed through a
        // symbolic link.
        const int flags = OpenDirectory | OpenNoFollowAny | OpenCloseOnExec;
        var fd = MacNative.Open(path, flags);
        if (fd >= 0)
            return Adopt(path, fd);

        var error = Marshal.GetLastPInvokeError();
        // Only ErrorNoEntry leads to creation or to a null result; any other open failure is
        // thrown.
        if (error != ErrorNoEntry)
            throw MacNative.Error("open directory", error);
        if (!create)
            return null;

        // Existing ancestors are resolved once and then pinned. Only
        // components missing from that established ancestor are created;
        // no pathname is revalidated after future mutations.
        return CreateFromPermittedAncestor(path, parts, flags);
    }

    /// <summary>
    /// Finds the deepest existing ancestor by trying ever shorter prefixes, then creates and opens
    /// each missing component relative to the previous descriptor. Example: for /a/b/c/d with only
    /// /a/b present, index 3 tries /a/b/c (missing), then index 2 opens /a/b and sets firstMissing
    /// to 2, so c and then d are created. The loop stops at index 1 and never tries the root, so
    /// "/x", or any path whose first component is missing, throws the no-ancestor IOException.
    /// </summary>
    static MacPrivateDirectory CreateFromPermittedAncestor(string path, string[] parts, int flags)
    {
        SafeFileHandle ancestor = null;
        int firstMissing = 0;
        try
        {
            for (var index = parts.Length - 1; index >= 1; index--)
            {
                var resolved = MacNative.Open("/" + string.Join("/", parts, 0, index), flags);
                if (resolved >= 0)
                {
                    ancestor = new SafeFileHandle(resolved, true);
                    firstMissing = index;
                    break;
                }
                var error = Marshal.GetLastPInvokeError();
                if (error != ErrorNoEntry)
                    throw MacNative.Error("open directory", error);
            }
            if (ancestor is null)
                throw new IOException("A service directory requires an existing permitted ancestor.");

            // Ownership moves from ancestor to current and ancestor is cleared, so only the inner
            // finally closes the descriptor and the outer one does not close it a second time.
            var current = ancestor;
            ancestor = null;
            try
            {
                for (var index = firstMissing; index < parts.Length; index++)
                {
                    var component = parts[index];
                    // A component that already exists, whether made earlier or by a concurrent
                    // caller, is accepted. It is then opened without following a final symbolic
                    // link, so a link in its place makes the open fail instead of being traversed.
                    var made = MacNative.MakeDirectoryAt(current, component, 448u);
                    if (made != 0)
                    {
                        var error = Marshal.GetLastPInvokeError();
                        if (error != ErrorExists)
                            throw MacNative.Error("mkdirat", error);
                    }

                    var descriptor = MacNative.OpenAt(current, component,
                        OpenDirectory | OpenNoFollow | OpenCloseOnExec);
                    if (descriptor < 0)
                        throw MacNative.Error("open directory", Marshal.GetLastPInvokeError());

                    var child = new SafeFileHandle(descriptor, true);
                    // Each parent descriptor is closed as soon as its child is open, so the walk
                    // holds at most one parent and one child at a time.
                    current.Dispose();
                    current = child;
                }

                // current is cleared only after the constructor succeeds, so the finally does not
                // close a handle the new object owns; if the constructor throws, the finally
                // closes it.
                var directory = new MacPrivateDirectory(System.IO.Path.GetFullPath(path), current);
                current = null;
                return directory;
            }
            finally { current?.Dispose(); }
        }
        finally { ancestor?.Dispose(); }
    }

    /// <summary>
    /// handle is cleared only after construction succeeds, so a throwing constructor leaves the
    /// descriptor closed by the finally.
    /// </summary>
    static MacPrivateDirectory Adopt(string path, int fd)
    {
        var handle = new SafeFileHandle(fd, true);
        try
        {
            // The stored Path is the normalized full path, not necessarily the string passed in.
            var directory = new MacPrivateDirectory(System.IO.Path.GetFullPath(path), handle);
            handle = null;
            return directory;
        }
        finally { handle?.Dispose(); }
    }

    /// <summary>
    /// Opens a child file read-write and creates it on first use. Creation publishes through an
    /// exclusive rename, so when two callers race, both end up opening the winning file. The caller
    /// owns the returned handle; it is closed here only if inspection rejects it.
    /// </summary>
    internal SafeFileHandle OpenPermanentFile(string name)
    {
        RequireChildName(name);
        ObjectDisposedException.ThrowIf(handle.IsClosed, this);

        const int flags = OpenReadWrite | OpenNoFollow | OpenCloseOnExec;
        var descriptor = MacNative.OpenAt(handle, name, flags);
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorNoEntry)
                throw MacNative.Error("open permanent file", error);
            CreatePermanentFile(name);
            // The second open finds either the file this call published or the one a concurrent
            // caller published first. A failure here is thrown, not retried.
            descriptor = MacNative.OpenAt(handle, name, flags);
            if (descriptor < 0)
                throw MacNative.Error("open created file", Marshal.GetLastPInvokeError());
        }

        var file = new SafeFileHandle(descriptor, true);
        try
        {
            MacNative.InspectPrivate(file, directory: false);
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Performs the same open as OpenPermanentFile without creating anything: a missing file yields
    /// null, and any other open error or a failed inspection throws.
    /// </summary>
    internal SafeFileHandle OpenExistingPermanentFile(string name)
    {
        RequireChildName(name);
        ObjectDisposedException.ThrowIf(handle.IsClosed, this);
        var descriptor = MacNative.OpenAt(handle, name,
            OpenReadWrite | OpenNoFollow | OpenCloseOnExec);
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            return error == ErrorNoEntry ? null
                : throw MacNative.Error("open permanent file", error);
        }

        var file = new SafeFileHandle(descriptor, true);
        try { MacNative.InspectPrivate(file, directory: false); return file; }
        catch { file.Dispose(); throw; }
    }

    /// <summary>
    /// Builds a file under a random temporary name and moves it to name without replacing anything.
    /// On success the file is published. ErrorExists means another file already holds the name, so
    /// the temporary is unlinked and the method returns normally. Any other error is captured, the
    /// temporary is unlinked, and the error is rethrown with its original stack, or wrapped
    /// together with a removal failure in an AggregateException.
    /// </summary>
    void CreatePermanentFile(string name)
    {
        // The trailing NUL makes the buffer a C string; after the call, the generated name is read
        // back from this buffer up to that NUL.
        var template = System.Text.Encoding.UTF8.GetBytes(".create-XXXXXX\0");
        var created = MacNative.CreateTemporaryAt(
            handle, template, 0, OpenCloseOnExec);
        if (created < 0)
            throw MacNative.Error("create private file", Marshal.GetLastPInvokeError());

        // The using closes the new descriptor on every exit; a published file stays reachable
        // through its name.
        using var file = new SafeFileHandle(created, true);
        var written = System.Text.Encoding.UTF8.GetString(template,
            0, Array.IndexOf(template, (byte)0));
        var published = false;
        Exception failure = null;
        try
        {
            MacNative.InspectPrivate(file, directory: false);
            if (MacNative.RenameAt(handle, written, handle, name, RenameExclusive) == 0)
            {
                published = true;
                return;
            }
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorExists)
                throw MacNative.Error("publish permanent file", error);
        }
        catch (Exception exception) { failure = exception; }

        // Atomic no-replace publication lets a lost open/create race preserve
        // the winner instead of turning a legitimate concurrent open into failure.
        if (!published && MacNative.UnlinkAt(handle, written, 0) != 0)
        {
            var removal = MacNative.Error("remove creation file", Marshal.GetLastPInvokeError());
            if (failure is not null) throw new AggregateException(failure, removal);
            throw removal;
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Accepts only one non-blank path component. ".", "..", any "/" and NUL are refused, so the
    /// relative calls resolve the name inside this directory.
    /// </summary>
    internal static void RequireChildName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name is "." or ".." || name.Contains('/') || name.Contains('\0'))
            throw new ArgumentException("A private directory child must be a single path component.", nameof(name));
    }

    /// <summary>
    /// Closes the directory descriptor; Path, Device and Inode stay readable afterwards.
    /// </summary>
    public void Dispose() => handle.Dispose();

    /// <summary>
    /// Reads a whole small file into one buffer. A missing file returns null, and a length of zero
    /// or above maximumBytes is rejected before reading. Example: with maximumBytes 4096, a
    /// 5000-byte file throws InvalidDataException, while a 32-byte file fills a 32-byte array. The
    /// length is measured again afterwards, so a file that grew or shrank during the read is
    /// rejected rather than returned partly.
    /// </summary>
    internal byte[] ReadPrivateFile(string name, int? maximumBytes)
    {
        RequireChildName(name);
        // No read-write flag is passed, so the file is opened for reading only.
        var fd = MacNative.OpenAt(handle, name,
            OpenNoFollow | OpenCloseOnExec);
        if (fd < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            return error == ErrorNoEntry ? null : throw MacNative.Error("read discovery file", error);
        }

        using var file = new SafeFileHandle(fd, true);
        MacNative.InspectPrivate(file, directory: false);
        var before = RandomAccess.GetLength(file);
        if (before <= 0 || maximumBytes is { } maximum && before > maximum)
            throw new InvalidDataException("A discovery file is outside its size limit.");
        var bytes = new byte[(int)before];
        for (var offset = 0; offset < bytes.Length;)
        {
            // RandomAccess.Read may return fewer bytes than requested, so offset advances by each
            // count until the buffer is full; a zero count means the file ended early.
            var count = RandomAccess.Read(file, bytes.AsSpan(offset), offset);
            if (count == 0) throw new EndOfStreamException("The discovery file is truncated.");
            offset += count;
        }
        if (RandomAccess.GetLength(file) != before)
            throw new IOException("The discovery file changed while being read.");
        return bytes;
    }

    /// <summary>
    /// Replaces name with new content. The bytes go to a temporary file that is flushed to disk,
    /// then a plain rename overwrites any existing file of that name, and the directory descriptor
    /// is passed to MacNative.FullFsync. Empty data and data above maximumBytes are refused before
    /// anything is created.
    /// </summary>
    internal void PublishPrivateFile(string name, ReadOnlySpan<byte> bytes, int? maximumBytes)
    {
        RequireChildName(name);
        if (bytes.Length == 0 || maximumBytes is { } maximum && bytes.Length > maximum)
            throw new InvalidDataException("A discovery file is outside its size limit.");
        var template = System.Text.Encoding.UTF8.GetBytes(".publish-XXXXXX\0");
        var temporaryDescriptor = MacNative.CreateTemporaryAt(
            handle, template, 0, OpenCloseOnExec);
        if (temporaryDescriptor < 0)
            throw MacNative.Error("create discovery file", Marshal.GetLastPInvokeError());
        using var temporary = new SafeFileHandle(temporaryDescriptor, true);
        var temporaryName = System.Text.Encoding.UTF8.GetString(template,
            0, Array.IndexOf(template, (byte)0));
        var succeeded = false;
        Exception failure = null;
        try
        {
            MacNative.InspectPrivate(temporary, directory: false);
            RandomAccess.Write(temporary, bytes, 0);
            RandomAccess.FlushToDisk(temporary);
            if (MacNative.RenameAt(handle, temporaryName, handle, name, 0) != 0)
                throw MacNative.Error("publish discovery file", Marshal.GetLastPInvokeError());
            MacNative.FullFsync(handle);
            succeeded = true;
        }
        catch (Exception exception) { failure = exception; }
        // When the write, flush, rename or directory sync fails, the temporary name is unlinked; a
        // removal failure is combined with the original error.
        if (!succeeded && MacNative.UnlinkAt(handle, temporaryName, 0) != 0)
        {
            var removal = MacNative.Error("remove discovery temporary file", Marshal.GetLastPInvokeError());
            if (failure is not null) throw new AggregateException(failure, removal);
            throw removal;
        }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Deleting an absent child is not an error, so repeated cleanup of the same name succeeds.
    /// </summary>
    internal void RemoveChild(string name)
    {
        RequireChildName(name);
        if (MacNative.UnlinkAt(handle, name, 0) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorNoEntry) throw MacNative.Error("remove owned endpoint file", error);
        }
    }
}
