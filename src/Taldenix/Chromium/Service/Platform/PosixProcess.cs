using System;
using System.Runtime.InteropServices;

namespace Taldenix.Chromium.Service.Platform;

/// <summary>
/// The POSIX process calls of the service: the Chromium temporary-folder
/// name and the crash-handler signals.
/// </summary>
internal static partial class PosixProcess
{
    /// <summary>
    /// The macOS system library that carries the C runtime calls setenv and sigaction.
    /// </summary>
    private const string LibC = "/usr/lib/libSystem.B.dylib";
    /// <summary>
    /// Room for one sigaction record; only its first eight bytes, the handler pointer, are read
    /// here.
    /// </summary>
    private const int ActionSize = 256;
    /// <summary>
    /// Signals 1 through 31 are saved and restored; slot 0 of Saved stays unused.
    /// </summary>
    private const int LastSignal = 31;

    [LibraryImport(LibC, EntryPoint = "setenv", SetLastError = true)]
    internal static partial int Setenv(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value,
        int overwrite);

    [LibraryImport(LibC, EntryPoint = "sigaction", SetLastError = true)]
    private static unsafe partial int Sigaction(int signal, byte* action, byte* previous);

    /// <summary>
    /// Indexed by signal number, so it needs LastSignal + 1 slots; a null slot means nothing to put
    /// back.
    /// </summary>
    private static readonly byte[][] Saved = new byte[32][];

    internal static void SetChromiumTemporaryDirectory(string path)
    {
        // Chromium builds its temporary-folder name from this variable.
        if (Setenv("MAC_CHROMIUM_TMPDIR", path, 1) != 0)
        {
            // Without this folder Chromium cannot be started as set up, so the failure stops
            // preparation.
            throw new InvalidOperationException(
                $"The service could not set Chromium's temporary folder (error {Marshal.GetLastPInvokeError()}).");
        }
    }

    internal static unsafe void SaveSignals()
    {
        // Runs before Chromium initializes, so the handlers captured are the ones present before
        // its crash handler.
        for (var signal = 1; signal <= LastSignal; signal++)
        {
            var current = new byte[ActionSize];
            fixed (byte* pointer = current)
            {
                // A null new action only reads the current one and changes nothing.
                if (Sigaction(signal, null, pointer) != 0)
                {
                    continue; // The signal cannot be queried; there is nothing to save.
                }
            }

            // The default action (SIG_DFL = 0) and the ignore action
            // (SIG_IGN = 1) are not handlers to restore.
            Saved[signal] = BitConverter.ToUInt64(current, 0) > 1 ? current : null;
        }
    }

    /// <summary>
    /// Any handler Chromium installed after SaveSignals is overwritten by the saved one.
    /// </summary>
    internal static unsafe void RestoreSignals()
    {
        for (var signal = 1; signal <= LastSignal; signal++)
        {
            var action = Saved[signal];
            if (action is not null)
            {
                fixed (byte* pointer = action)
                {
                    // The first failure throws, leaving later signals as Chromium set them.
                    if (Sigaction(signal, pointer, null) != 0)
                    {
                        throw new InvalidOperationException(
                            $"The service could not restore the handler of signal {signal} (error {Marshal.GetLastPInvokeError()}).");
                    }
                }
            }
        }
    }
}
