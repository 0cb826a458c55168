using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.Agent.Host.Platform;

/// <summary>The kernel32 calls the Windows console and process pieces share: anonymous pipes,
/// the pseudo console that reads one pipe and writes the other, and the job a direct child runs in.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsProcessInterop
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        internal int Length;
        internal nint Descriptor;
        internal int InheritHandle;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, int size);

    [DllImport("kernel32.dll", EntryPoint = "CreatePseudoConsole")]
    private static extern int CreateConsole(int size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);

    [DllImport("kernel32.dll", EntryPoint = "ResizePseudoConsole")]
    private static extern int ResizeConsole(nint console, int size);

    [DllImport("kernel32.dll", EntryPoint = "ClosePseudoConsole")]
    private static extern void CloseConsole(nint console);

    [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", SetLastError = true)]
    private static extern SafeWaitHandle CreateJobObject(nint attributes, nint name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeWaitHandle job, SafeProcessHandle process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(SafeWaitHandle job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(SafeWaitHandle thread);

    /// <summary>A new pipe as its read and its write end; an inheritable pipe's ends pass to a child.</summary>
    internal static (SafeFileHandle Read, SafeFileHandle Write) Pipe(bool inheritable)
    {
        var attributes = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), InheritHandle = inheritable ? 1 : 0 };
        if (!CreatePipe(out var read, out var write, ref attributes, 0)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return (read, write);
    }

    /// <summary>A pseudo console of the given cells that reads <paramref name="input"/> and writes <paramref name="output"/>.</summary>
    internal static nint CreatePseudoConsole(short columns, short rows, SafeFileHandle input, SafeFileHandle output)
    {
        var result = CreateConsole(Coordinates(columns, rows), input, output, 0, out var console);
        if (result != 0) Marshal.ThrowExceptionForHR(result);
        return console;
    }

    internal static void ResizePseudoConsole(nint console, short columns, short rows)
    {
        var result = ResizeConsole(console, Coordinates(columns, rows));
        if (result != 0) Marshal.ThrowExceptionForHR(result);
    }

    internal static void ClosePseudoConsoleHandle(nint console) => CloseConsole(console);

    /// <summary>A new job, unnamed; closing it leaves its processes running.</summary>
    internal static SafeWaitHandle CreateJob()
    {
        var job = CreateJobObject(0, 0);
        if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return job;
    }

    /// <summary>Puts a suspended process in <paramref name="job"/>, then lets its first thread run.</summary>
    internal static void RunInJob(SafeWaitHandle job, SafeProcessHandle process, SafeWaitHandle thread)
    {
        if (!AssignProcessToJobObject(job, process) || ResumeThread(thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>Ends every process in <paramref name="job"/> with exit code 1.</summary>
    internal static void TerminateJob(SafeWaitHandle job)
    {
        if (!TerminateJobObject(job, 1)) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>Ends one process with exit code 1, ignoring a failure: for a start that is being undone.</summary>
    internal static void TerminateQuietly(SafeProcessHandle process) => TerminateProcess(process, 1);

    // COORD passed by value: X in the low word, Y in the high word.
    private static int Coordinates(short columns, short rows) => (ushort)columns | (rows << 16);
}
