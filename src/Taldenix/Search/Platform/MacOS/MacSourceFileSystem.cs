/*
 * Supplies the macOS side of the source filesystem through direct libSystem calls. Probe reads an
 * entry with lstat and records its kind, size, modification time, mount point and a
 * device/inode/birth-time identity. PathKey folds Unicode normalization and case only when the
 * nearest existing ancestor answers zero to pathconf name 11. OpenRegular checks the file type on
 * the opened descriptor itself. MacFiles holds every native lookup, choosing entry points by
 * process architecture, and MacVolumeWatch turns DiskArbitration disk events into the changed
 * callback.
 */
namespace Taldenix.Search.Platform.MacOS;

using System.Runtime.InteropServices;
using Taldenix.Search.Platform.SystemIO;

/// <summary>
/// Provides the exact-match filesystem identity based on macOS volume encoding and case policy.
/// </summary>
public sealed class MacSourceFileSystem : SourceFileSystem
{
    protected override PathProbe Probe(string locator)
    {
        var full = FullPath(locator);
        // lstat does not follow a final symbolic link, so a link is reported as Link rather than
        // as its target.
        if (MacFiles.Lstat(full, out var status) != 0)
        {
            // Valid only because the Lstat imports set SetLastError; reading it after any other
            // call would return an unrelated code.
            var error = Marshal.GetLastPInvokeError();
            // Only codes 2 and 20 count as Missing; every other failure, such as a permission
            // error, becomes Unavailable.
            var state = error is 2 or 20 ? PathProbeState.Missing : PathProbeState.Unavailable;
            return new PathProbe(
                state,
                null,
                "The filesystem entry is unavailable.");
        }

        // The mask keeps only the type bits of Mode, and any value the switch does not list is
        // classed as Other.
        var kind = (status.Mode & 61440) switch
        {
            32768 => SourceEntryKind.File,
            16384 => SourceEntryKind.Folder,
            40960 => SourceEntryKind.Link,
            _ => SourceEntryKind.Other,
        };
        // Kind comes from the unresolved entry, but the stored path is the realpath result, so a
        // link keeps kind Link while its path names the target.
        var resolved = MacFiles.Resolve(full);
        // For device 5, inode 42, birth 1000 s and 123 ns the identity is "5:42:1000:123". The
        // modification time converts nanoseconds to 100 ns ticks, so 250 ns adds 2 ticks and the
        // remainder is dropped. Size stays null for anything but a file.
        return new PathProbe(
            PathProbeState.Supported,
            new SourcePath(
                resolved,
                PathKey(resolved),
                $"{status.Device}:{status.Inode}:{status.BirthSeconds}:{status.BirthNanoseconds}",
                kind,
                kind == SourceEntryKind.File ? status.Size : null,
                DateTimeOffset.FromUnixTimeSeconds(status.ModifiedSeconds).AddTicks(status.ModifiedNanoseconds / 100),
                MacFiles.MountPoint(resolved)),
            null);
    }

    /// <summary>
    /// Works for paths that do not exist yet by testing the nearest existing ancestor, so a new
    /// file gets the same key rule as its folder.
    /// </summary>
    protected override string PathKey(string locator)
    {
        var full = MacFiles.Resolve(FullPath(locator));
        var existing = full;
        // Path.GetDirectoryName returns null above the root, which ends the walk when no ancestor
        // can be read.
        while (existing is not null && MacFiles.Lstat(existing, out _) != 0)
            existing = Path.GetDirectoryName(existing);

        // A nonzero pathconf answer, or no existing ancestor, keeps the resolved path exactly;
        // otherwise it is normalized to form C and upper-cased, so "/a/Foo" and "/a/FOO" share a
        // key.
        return existing is null || MacFiles.PathConf(existing, 11) != 0
            ? full
            : full.Normalize().ToUpperInvariant();
    }

    protected override Stream OpenRegular(string locator)
    {
        // Any negative descriptor is a failure, and no handle exists yet to clean up.
        var descriptor = MacFiles.Open(locator, 16777476);
        if (descriptor < 0)
            throw new IOException("The source file could not be opened.");

        // From here the handle owns the descriptor, so disposing it closes the descriptor.
        var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(descriptor, ownsHandle: true);
        try
        {
            // fstat inspects the descriptor just opened, so the type check applies to the same
            // entry that will be read.
            if (MacFiles.Fstat(handle, out var status) != 0 || (status.Mode & 61440) != 32768)
                throw new IOException("The source entry is not a readable regular file.");

            // On success the FileStream takes over the handle; only failure paths dispose it here.
            return new FileStream(handle, FileAccess.Read);
        }
        catch
        {
            // Closes the descriptor before rethrowing, since no stream will own it.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only the changed action reaches the watcher; failed is not passed on.
    /// </summary>
    protected override IDisposable WatchVolumes(Action changed, Action failed) => new MacVolumeWatch(changed);

    /// <summary>
    /// Sets the owner to read, write and execute, and group and others to read and execute.
    /// </summary>
    public override void AllowExecution(string locator) =>
        File.SetUnixFileMode(
            locator,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
}

internal static partial class MacFiles
{
    private const string Lib = "/usr/lib/libSystem.B.dylib";

    /// <summary>
    /// The size covers the whole native record the call writes, while only the fields read here are
    /// mapped at fixed offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 144)]
    internal struct Status
    {
        [FieldOffset(0)] internal int Device;
        [FieldOffset(4)] internal ushort Mode;
        [FieldOffset(8)] internal ulong Inode;
        [FieldOffset(48)] internal long ModifiedSeconds;
        [FieldOffset(56)] internal long ModifiedNanoseconds;
        [FieldOffset(80)] internal long BirthSeconds;
        [FieldOffset(88)] internal long BirthNanoseconds;
        [FieldOffset(96)] internal long Size;
    }

    /// <summary>
    /// Calls the Apple64 entry whose inline <c>stat</c> layout includes Darwin's birth time.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "lstat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LstatArm(string path, out Status status);

    /// <summary>
    /// Uses the official alternate-symbol mechanism for Intel's non-inline <c>stat$INODE64</c> ABI.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "lstat$INODE64", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LstatIntel(string path, out Status status);

    [LibraryImport(Lib, EntryPoint = "fstat", SetLastError = true)]
    private static partial int FstatArm(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out Status status);

    [LibraryImport(Lib, EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static partial int FstatIntel(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out Status status);

    [LibraryImport(Lib, EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int Open(string path, int flags);

    [LibraryImport(Lib, EntryPoint = "pathconf", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial long PathConf(string path, int name);

    [LibraryImport(Lib, EntryPoint = "free")]
    private static partial void Free(nint memory);

    /// <summary>
    /// An X64 process uses the $INODE64 symbol, and every other architecture uses the plain symbol,
    /// which keeps the Status layout consistent.
    /// </summary>
    internal static int Lstat(string path, out Status status) =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? LstatIntel(path, out status)
            : LstatArm(path, out status);

    internal static int Fstat(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out Status status) =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? FstatIntel(handle, out status)
            : FstatArm(handle, out status);

    [LibraryImport(Lib, EntryPoint = "realpath", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint RealPath(string path, nint buffer);

    [LibraryImport(Lib, EntryPoint = "statfs", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int StatFsArm(string path, byte* status);

    [LibraryImport(Lib, EntryPoint = "statfs$INODE64", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int StatFsIntel(string path, byte* status);

    internal static string Resolve(string path)
    {
        // Passing a null buffer makes realpath allocate the result, so it must be released with
        // free; on failure the input path is returned unchanged.
        var memory = RealPath(path, 0);
        if (memory == 0)
            return path;

        try
        {
            return Marshal.PtrToStringUTF8(memory)!;
        }
        finally
        {
            Free(memory);
        }
    }

    internal static unsafe string MountPoint(string path)
    {
        const int PathOffset = 88;
        // The stack buffer receives the whole statfs record, and the call must succeed before any
        // part of it is read.
        var status = stackalloc byte[2168];
        var result = RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? StatFsIntel(path, status)
            : StatFsArm(path, status);
        if (result != 0)
            throw new IOException("The containing filesystem is unavailable.");

        // Returns the NUL-terminated UTF-8 string stored at offset 88 of the record.
        return Marshal.PtrToStringUTF8((nint)(status + PathOffset))!;
    }
}

// DiskArbitration is the documented nonprivileged external-volume observer.
internal sealed class MacVolumeWatch : IDisposable
{
    private const string DA = "/System/Library/Frameworks/DiskArbitration.framework/DiskArbitration";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string Dispatch = "/usr/lib/system/libdispatch.dylib";

    private readonly nint session;
    private readonly nint queue;
    private readonly nint keys;
    /// <summary>
    /// The delegates stay in fields so they outlive every native registration that holds their
    /// function pointers.
    /// </summary>
    private readonly DiskCallback appeared, disappeared;
    private readonly DescriptionCallback description;
    /// <summary>
    /// An empty callback whose only use is to be run synchronously on the queue during Dispose.
    /// </summary>
    private readonly QueueCallback barrier = _ => { };
    private bool disposed;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DiskCallback(nint disk, nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DescriptionCallback(nint disk, nint keys, nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void QueueCallback(nint context);

    [DllImport(DA)] private static extern nint DASessionCreate(nint allocator);
    [DllImport(DA)] private static extern void DASessionSetDispatchQueue(nint session, nint queue);
    [DllImport(DA)] private static extern void DARegisterDiskAppearedCallback(nint session, nint match, DiskCallback callback, nint context);
    [DllImport(DA)] private static extern void DARegisterDiskDisappearedCallback(nint session, nint match, DiskCallback callback, nint context);
    [DllImport(DA)] private static extern void DARegisterDiskDescriptionChangedCallback(nint session, nint match, nint keys, DescriptionCallback callback, nint context);
    [DllImport(DA)] private static extern void DAUnregisterCallback(nint session, nint callback, nint context);
    [DllImport(CF)] private static extern nint CFArrayCreate(nint allocator, [In] nint[] values, nint count, nint callbacks);
    [DllImport(CF)] private static extern void CFRelease(nint value);
    [DllImport(Dispatch)] private static extern nint dispatch_queue_create([MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint attributes);
    [DllImport(Dispatch)] private static extern void dispatch_sync_f(nint queue, nint context, QueueCallback callback);
    [DllImport(Dispatch)] private static extern void dispatch_release(nint queue);

    /// <summary>
    /// Every disk appeared, disappeared or description-changed event calls changed with no details,
    /// so callers must rescan themselves.
    /// </summary>
    internal MacVolumeWatch(Action changed)
    {
        appeared = (_, _) => changed();
        disappeared = (_, _) => changed();
        description = (_, _, _) => changed();
        session = DASessionCreate(0);
        if (session == 0)
            throw new IOException("Volume notifications are unavailable.");

        try
        {
            queue = dispatch_queue_create("taldenix.search.volumes", 0);
            if (queue == 0)
                throw new IOException("Volume notifications are unavailable.");

            nint framework = NativeLibrary.Load(DA);
            nint keyAddress;
            // GetExport yields the address of the exported variable, and ReadIntPtr loads the key
            // object stored there.
            try { keyAddress = Marshal.ReadIntPtr(NativeLibrary.GetExport(framework, "kDADiskDescriptionVolumePathKey")); }
            finally { NativeLibrary.Free(framework); }
            // A one-element array limits description-change events to changes of that single key.
            keys = CFArrayCreate(0, [keyAddress], 1, 0);
            if (keys == 0)
                throw new IOException("Volume notifications are unavailable.");

            DARegisterDiskAppearedCallback(session, 0, appeared, 0);
            DARegisterDiskDisappearedCallback(session, 0, disappeared, 0);
            DARegisterDiskDescriptionChangedCallback(session, 0, keys, description, 0);
            // Events start arriving on the queue only after all three registrations are in place.
            DASessionSetDispatchQueue(session, queue);
        }
        catch
        {
            // Partial DiskArbitration setup must not leave cleanup handles stranded.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Also runs from a failed constructor, so the queue and keys handles are checked for zero
    /// before use.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        // Unregistration finds each callback by the same function pointer that was registered,
        // which requires the same delegate instance.
        DAUnregisterCallback(session, Marshal.GetFunctionPointerForDelegate(appeared), 0);
        DAUnregisterCallback(session, Marshal.GetFunctionPointerForDelegate(disappeared), 0);
        DAUnregisterCallback(session, Marshal.GetFunctionPointerForDelegate(description), 0);
        // Detaching the queue stops new events, and the empty synchronous call on the serial queue
        // then waits for any callback already running to finish.
        DASessionSetDispatchQueue(session, 0);
        if (queue != 0)
            dispatch_sync_f(queue, 0, barrier);
        if (keys != 0)
            CFRelease(keys);
        // The session is released last, after its callbacks are removed and its queue is drained.
        CFRelease(session);
        if (queue != 0)
            dispatch_release(queue);
        // Keeps the delegates reachable until every native use of their pointers has ended.
        GC.KeepAlive(appeared);
        GC.KeepAlive(disappeared);
        GC.KeepAlive(description);
        GC.KeepAlive(barrier);
    }
}
