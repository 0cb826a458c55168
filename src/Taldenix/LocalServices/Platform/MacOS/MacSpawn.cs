/*
 * Binds libSystem's posix_spawn family so that a caller can build an attribute object and a list
 * of file actions, start a program with them, and later reap it with waitpid. The attribute and
 * action values are opaque pointer-sized handles: the init calls fill them, the destroy calls
 * release them, and every setter takes them by reference. Most of these calls report failure by
 * returning an error number, which Check turns into an exception. WaitPid is the only binding that
 * captures errno, because it signals failure with -1.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.MacOS;

/// <summary>
/// Source-generated libSystem calls for the process-spawn API.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class MacSpawn
{
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    [LibraryImport(LibSystem, EntryPoint = "posix_spawnattr_init")]
    internal static partial int InitializeAttributes(out nint attributes);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawnattr_destroy")]
    internal static partial int DestroyAttributes(ref nint attributes);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawnattr_setflags")]
    internal static partial int SetFlags(ref nint attributes, short flags);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawnattr_setsigmask")]
    internal static partial int SetSignalMask(ref nint attributes, ref uint mask);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawnattr_setsigdefault")]
    internal static partial int SetSignalDefaults(ref nint attributes, ref uint mask);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_init")]
    internal static partial int InitializeActions(out nint actions);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_destroy")]
    internal static partial int DestroyActions(ref nint actions);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_addchdir_np", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int ChangeDirectory(ref nint actions, string path);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_addopen", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int OpenDescriptor(ref nint actions, int descriptor, string path, int flags, ushort mode);

    /// <summary>
    /// The arguments and environment are raw pointers to null-terminated string arrays that the
    /// caller marshals and frees itself. Only the executable path is converted to UTF-8 here. The
    /// return value is an error number, not -1 with errno.
    /// </summary>
    [LibraryImport(LibSystem, EntryPoint = "posix_spawn", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int Spawn(out int processId, string path, ref nint actions, ref nint attributes, nint arguments, nint environment);

    /// <summary>
    /// This only records the action. The descriptor is duplicated inside the child when Spawn runs,
    /// so the source handle must stay open until then.
    /// </summary>
    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_adddup2")]
    internal static partial int DuplicateDescriptor(ref nint actions, SafeFileHandle source, int destination);

    [LibraryImport(LibSystem, EntryPoint = "posix_spawn_file_actions_addinherit_np")]
    internal static partial int InheritDescriptor(ref nint actions, int descriptor);

    [LibraryImport(LibSystem, EntryPoint = "waitpid", SetLastError = true)]
    internal static partial int WaitPid(int pid, out int status, int options);

    /// <summary>
    /// A zero result means success. Any other value is the error number itself, which goes straight
    /// to MacNative.Error without consulting errno.
    /// </summary>
    internal static void Check(int error, string operation)
    {
        if (error != 0)
            throw MacNative.Error(operation, error);
    }
}
