/*
 * Flushes a directory so entries created or renamed in it persist: the path goes to libc open, the
 * descriptor is fsync'ed and then closed, and a failed open or fsync becomes an IOException that
 * carries the errno.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Makes a directory's new entries durable: the directory itself is opened and fsync'ed.</summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixDirectorySync : IDirectorySync
{
    public void Sync(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        // Opened with flags 0; a negative descriptor means the open failed, and nothing is closed
        // in that case.
        int descriptor = Open(directory, 0);
        if (descriptor < 0)
            throw new IOException($"Could not open {directory} to sync it (errno {Marshal.GetLastPInvokeError()}).");
        try
        {
            // The errno is read straight after the failing call, before close runs.
            if (FileSync(descriptor) != 0)
                throw new IOException($"Could not sync {directory} (errno {Marshal.GetLastPInvokeError()}).");
        }
        finally
        {
            // The descriptor is closed whether or not the fsync succeeded.
            Close(descriptor);
        }
    }

    /// <summary>
    /// LPUTF8Str passes the path as UTF-8, and SetLastError lets Marshal.GetLastPInvokeError report
    /// the errno.
    /// </summary>
    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static extern int FileSync(int descriptor);

    [DllImport("libc", EntryPoint = "close")]
    private static extern int Close(int descriptor);
}
