namespace Taldenix.Agent.Host.Desktop.Platform;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>libc's <c>_exit</c>, which ends the process at once without running exit handlers.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacImmediateExit : IImmediateExit
{
    /// <summary>
    /// _exit skips atexit handlers and buffered output flushing, so callers must flush anything
    /// they need first.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_exit")]
    private static extern void ExitImmediately(int code);

    public void Exit(int code)
    {
        ExitImmediately(code);
    }
}
