/*
 * Declares the kernel32 entry points and structure layouts for starting a process through
 * CreateProcessW with an extended startup info, so that the child inherits only the handles named
 * in a process-thread attribute list. Win32 expects this order: InitializeProcThreadAttributeList
 * is called once to learn the list size and again on memory of that size, and
 * UpdateProcThreadAttribute adds the handle list. The list pointer then goes into
 * StartupInfoEx.Attributes, CreateProcess runs with ExtendedStartupInfoPresent, and
 * DeleteProcThreadAttributeList frees the list. WaitForSingleObject and GetExitCodeProcess then
 * observe the child's exit through a SafeProcessHandle.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices.Platform.Windows;

/// <summary>CreateProcess with an explicit inherited-handle list, and process exit observation.</summary>
internal static class WindowsSpawn
{
    /// <summary>
    /// Attribute id for UpdateProcThreadAttribute; the flags that follow are either OR-ed into
    /// CreateProcess's creationFlags or, for UseStdHandles, into StartupInfo.Flags.
    /// </summary>
    internal const int ProcThreadAttributeHandleList = 0x0002_0002;
    internal const uint UseStdHandles = 0x100u;
    internal const uint CreateUnicodeEnvironment = 0x400u;
    internal const uint ExtendedStartupInfoPresent = 0x0008_0000u;
    internal const uint CreateBreakawayFromJob = 0x0100_0000u;

    /// <summary>
    /// Field order and sizes must match the native STARTUPINFOW exactly, because the struct is
    /// passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StartupInfo
    {
        internal uint Size;
        internal nint Reserved;
        internal nint Desktop;
        internal nint Title;
        internal uint X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute;
        internal uint Flags;
        internal ushort ShowWindow;
        internal ushort Reserved2Size;
        internal nint Reserved2;
        /// <summary>
        /// Input, Output and Error are used only when Flags contains UseStdHandles; to be
        /// inherited, these handles must also appear in the handle list.
        /// </summary>
        internal nint Input;
        internal nint Output;
        internal nint Error;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct StartupInfoEx
    {
        /// <summary>
        /// With ExtendedStartupInfoPresent, Startup.Size has to hold the size of this whole struct,
        /// not just the inner one.
        /// </summary>
        internal StartupInfo Startup;
        internal nint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessInformation
    {
        /// <summary>
        /// Raw handles that CreateProcess returns to the caller, who must close them.
        /// </summary>
        internal nint Process;
        internal nint Thread;
        internal uint ProcessId;
        internal uint ThreadId;
    }

    /// <summary>
    /// Called with a zero list and a zero size, this call fails and writes the required byte size
    /// into size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nuint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nuint size,
        nint previousValue, nint returnSize);

    [DllImport("kernel32.dll")]
    internal static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsProcessInJob(nint process, nint job, [MarshalAs(UnmanagedType.Bool)] out bool result);

    /// <summary>
    /// The command line is passed as a pointer because CreateProcessW may write into that buffer,
    /// which an immutable managed string cannot allow.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CreateProcess(string application, nint commandLine, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint creationFlags, nint environment, string currentDirectory,
        ref StartupInfoEx startup, out ProcessInformation information);

    /// <summary>
    /// Returns zero once the process has exited; other values mean a timeout or a failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    /// <summary>
    /// While the process runs, the reported exit code is STILL_ACTIVE, so this is meaningful only
    /// after the wait has signalled.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);
}
