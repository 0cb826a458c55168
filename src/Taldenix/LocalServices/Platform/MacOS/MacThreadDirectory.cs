/*
 * Runs a callback while the calling thread's working directory is set to an owned directory, so
 * relative paths resolved during the callback are resolved inside it. The directory handle is
 * pinned for the duration. The thread is switched with pthread_fchdir_np and switched back to the
 * process-wide directory afterwards, whether the callback returns or throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.LocalServices.Platform.MacOS;

/// <summary>
/// Temporarily aligns the one-shot spawn thread's relative actions with an owned directory.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacThreadDirectory
{
    internal static T Run<T>(MacPrivateDirectory directory, System.Func<T> action)
    {
        SafeHandle handle = directory.Handle;
        bool referenced = false;
        // Adding a reference keeps the descriptor from being closed and its number reused while
        // that raw number is in use below. The referenced flag records whether the finally block
        // owes a release.
        handle.DangerousAddRef(ref referenced);
        try
        {
            if (MacNative.ThreadChangeDirectory((int)handle.DangerousGetHandle()) != 0)
                throw MacNative.Error("pthread_fchdir_np", Marshal.GetLastPInvokeError());
            T result;
            try { result = action(); }
            catch
            {
                // A failed reset throws from here and replaces the callback's exception.
                Reset();
                throw;
            }
            Reset();
            return result;
        }
        finally
        {
            if (referenced)
                handle.DangerousRelease();
        }
    }

    private static void Reset()
    {
        // Passing -1 drops the per-thread directory, so the thread resolves relative paths against
        // the process working directory again.
        if (MacNative.ThreadChangeDirectory(-1) != 0)
            throw MacNative.Error("pthread_fchdir_np reset", Marshal.GetLastPInvokeError());
    }
}
