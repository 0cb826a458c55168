/*
 * Declares source-generated bindings to the glibc posix_spawn family and to waitpid. It also
 * declares Check, which turns the error number these spawn calls return into an exception.
 * Attribute and file-action objects live in memory the caller supplies. They are initialized,
 * given flags, signal sets and file actions, passed to Spawn, and then destroyed.
 */
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Linux;

internal static partial class LinuxSpawn
{
    /// <summary>
    /// Each attribute or action argument points to posix_spawnattr_t or posix_spawn_file_actions_t
    /// storage owned by the caller. The init call must come before any other use of that storage,
    /// and the destroy call must come after the last use.
    /// </summary>
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawnattr_init")] internal static partial int InitializeAttributes(nint attributes);
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawnattr_destroy")] internal static partial int DestroyAttributes(nint attributes);
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawnattr_setflags")] internal static partial int SetFlags(nint attributes, short flags);
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawnattr_setsigmask")] internal static partial int SetSignalMask(nint attributes, nint signals);
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawnattr_setsigdefault")] internal static partial int SetSignalDefaults(nint attributes, nint signals);

    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_init")] internal static partial int InitializeActions(nint actions);
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_destroy")] internal static partial int DestroyActions(nint actions);
    /// <summary>
    /// Entry points ending in _np are glibc non-portable extensions, so these imports resolve only
    /// against a libc that exports them.
    /// </summary>
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_addclosefrom_np")]
    internal static partial int CloseFrom(nint actions, int from);

    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_addchdir_np", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int ChangeDirectory(nint actions, string path);

    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_addopen", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int OpenDescriptor(nint actions, int descriptor, string path, int flags, uint mode);

    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int Spawn(out int processId, string path, nint actions, nint attributes, nint arguments, nint environment);

    /// <summary>
    /// The SafeFileHandle is marshalled as its raw descriptor for the duration of the call. The
    /// dup2 itself is only recorded here and takes place in the child when Spawn runs.
    /// </summary>
    [LibraryImport("libc.so.6", EntryPoint = "posix_spawn_file_actions_adddup2")]
    internal static partial int DuplicateDescriptor(nint actions, SafeFileHandle descriptor, int destination);

    /// <summary>
    /// Unlike the posix_spawn calls, waitpid reports failure by returning -1 and setting errno, so
    /// SetLastError captures errno for Marshal.GetLastPInvokeError.
    /// </summary>
    [LibraryImport("libc.so.6", EntryPoint = "waitpid", SetLastError = true)]
    internal static partial int WaitPid(int processId, out int status, int options);

    /// <summary>
    /// The posix_spawn functions return the error number directly rather than setting errno. Zero
    /// means success, and any other value is passed on as the error code.
    /// </summary>
    internal static void Check(int error, string operation)
    {
        if (error != 0)
        {
            throw LinuxNative.Error(operation, error);
        }
    }
}
