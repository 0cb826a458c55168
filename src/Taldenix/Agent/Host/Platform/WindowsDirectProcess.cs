using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Taldenix.LocalServices.Platform.Windows;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// A command started directly with CreateProcess, outside any container: in a job of its own, so a
/// kill ends everything it started, with its standard streams on pipes or on a pseudo console.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDirectProcess : IWindowsChild
{
    private const int ProcThreadAttributePseudoConsole = 0x0002_0016;
    private const uint CreateSuspended = 0x4u;
    private const uint CreateNoWindow = 0x0800_0000u;

    private readonly SafeWaitHandle job;

    private WindowsDirectProcess(SafeWaitHandle job, int id, Stream? input, Stream? output, Stream? error, Task<int> exited)
    {
        this.job = job;
        Id = id;
        StandardInput = input;
        StandardOutput = output;
        StandardError = error;
        Exited = exited;
    }

    public int? Id { get; }
    public Stream? StandardInput { get; }
    public Stream? StandardOutput { get; }
    public Stream? StandardError { get; }
    public Task<int> Exited { get; }

    /// <summary>
    /// Starts <paramref name="line"/> in <paramref name="workingDirectory"/> with exactly
    /// <paramref name="environment"/>. With a console the child's streams are the console's, and
    /// the console's own ends are released once the child holds them; without one the child
    /// inherits its three pipe ends and nothing else, and no console window opens.
    /// </summary>
    internal static unsafe WindowsDirectProcess Start(
        string line, string workingDirectory, Dictionary<string, string> environment, WindowsPseudoConsole? console)
    {
        (SafeFileHandle Read, SafeFileHandle Write)[] pipes = console is null
            ? [WindowsProcessInterop.Pipe(false), WindowsProcessInterop.Pipe(false), WindowsProcessInterop.Pipe(false)]
            : [];
        // The child's ends: the read end of its input, the write ends of its output and error.
        SafeFileHandle[] ends = console is null ? [pipes[0].Read, pipes[1].Write, pipes[2].Write] : [];
        SafeWaitHandle? job = null;
        nint attributes = 0, commandLine = 0, block = 0;
        var initialized = false;
        try
        {
            job = WindowsProcessInterop.CreateJob();
            foreach (var end in ends)
            {
                if (!WindowsNative.SetHandleInformation(end, WindowsNative.HandleFlagInherit, WindowsNative.HandleFlagInherit))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            nuint size = 0;
            // The first call only measures the list; it fails by design.
            WindowsSpawn.InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal((nint)size);
            if (!WindowsSpawn.InitializeProcThreadAttributeList(attributes, 1, 0, ref size))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            initialized = true;
            var handles = ends.Select(end => end.DangerousGetHandle()).ToArray();
            commandLine = Marshal.StringToHGlobalUni(line);
            // Sorted without regard to case, each entry ended by a null and the block by another.
            block = Marshal.StringToHGlobalUni(string.Concat(environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => $"{pair.Key}={pair.Value}\0")) + "\0");
            // The list points into the handle array, so it stays pinned until CreateProcess has run.
            fixed (nint* inherited = handles)
            {
                var updated = console is null
                    ? WindowsSpawn.UpdateProcThreadAttribute(attributes, 0, WindowsSpawn.ProcThreadAttributeHandleList,
                        (nint)inherited, (nuint)(handles.Length * nint.Size), 0, 0)
                    : WindowsSpawn.UpdateProcThreadAttribute(attributes, 0, ProcThreadAttributePseudoConsole,
                        console.Handle, (nuint)nint.Size, 0, 0);
                if (!updated) throw new Win32Exception(Marshal.GetLastPInvokeError());
                var startup = new WindowsSpawn.StartupInfoEx
                {
                    Startup = new WindowsSpawn.StartupInfo { Size = (uint)Marshal.SizeOf<WindowsSpawn.StartupInfoEx>() },
                    Attributes = attributes,
                };
                if (console is null)
                {
                    startup.Startup.Flags = WindowsSpawn.UseStdHandles;
                    (startup.Startup.Input, startup.Startup.Output, startup.Startup.Error) = (handles[0], handles[1], handles[2]);
                }
                var flags = WindowsSpawn.ExtendedStartupInfoPresent | WindowsSpawn.CreateUnicodeEnvironment | CreateSuspended
                    | (console is null ? CreateNoWindow : 0u);
                if (!WindowsSpawn.CreateProcess(null!, commandLine, 0, 0, console is null, flags, block, workingDirectory,
                        ref startup, out var information))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                var process = new SafeProcessHandle(information.Process, true);
                using (var thread = new SafeWaitHandle(information.Thread, true))
                {
                    // Suspended until it is in the job, so nothing it starts escapes the job.
                    try { WindowsProcessInterop.RunInJob(job, process, thread); }
                    catch { WindowsProcessInterop.TerminateQuietly(process); process.Dispose(); throw; }
                }
                var id = checked((int)information.ProcessId);
                console?.ReleaseConsoleEnds();
                foreach (var end in ends) end.Dispose();
                return console is null
                    ? new WindowsDirectProcess(job, id, new FileStream(pipes[0].Write, FileAccess.Write, 1, false),
                        new FileStream(pipes[1].Read, FileAccess.Read, 4096, false), new FileStream(pipes[2].Read, FileAccess.Read, 4096, false),
                        ExitCodeAsync(process, id))
                    : new WindowsDirectProcess(job, id, null, null, null, ExitCodeAsync(process, id));
            }
        }
        catch
        {
            job?.Dispose();
            foreach (var (read, write) in pipes) { read.Dispose(); write.Dispose(); }
            throw;
        }
        finally
        {
            if (initialized) WindowsSpawn.DeleteProcThreadAttributeList(attributes);
            if (attributes != 0) Marshal.FreeHGlobal(attributes);
            if (commandLine != 0) Marshal.FreeHGlobal(commandLine);
            if (block != 0) Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>Ends the child and everything it started. A failure is rethrown as InvalidOperationException, which the session's catch filters expect.</summary>
    public void Kill()
    {
        try { WindowsProcessInterop.TerminateJob(job); }
        catch (Win32Exception exception) { throw new InvalidOperationException($"The command could not be stopped: {exception.Message}", exception); }
    }

    // The process handle belongs to the observation, which closes it once the exit code is read.
    private static async Task<int> ExitCodeAsync(SafeProcessHandle process, int id)
        => (await WindowsDetachedLauncher.ObserveAsync(process, id).ConfigureAwait(false)).ExitCode.GetValueOrDefault();

    public void Dispose() => job.Dispose();
}
