using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static partial class CliProcessTermination
{
    private const int SigTerm = 15;
    private const int SigKill = 9;
    private const int NoSuchProcess = 3;
    /// <summary>
    /// SIGCONT is 18 on Linux and 19 on macOS and BSD.
    /// </summary>
    private static readonly int SigCont = OperatingSystem.IsLinux() ? 18 : 19;
    /// <summary>
    /// Upper limit on waiting for exit; once it passes, WaitForExitAsync throws
    /// CliProcessTerminationException.
    /// </summary>
    internal static readonly TimeSpan ExitBound = TimeSpan.FromSeconds(5);

    [UnsupportedOSPlatform("windows")]
    [LibraryImport("libc", SetLastError = true)]
    private static partial int kill(int pid, int signal);

    public static void Isolate(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // On Unix this passes POSIX_SPAWN_SETSID from .NET itself; .NET 11.0.7 has no
        // supported setsid wrapper and ProcessStartInfo does not expose a user PGID hook.
        // Windows processes are terminated as a tree below, so DetachedProcess is unnecessary.
        if (!OperatingSystem.IsWindows()) startInfo.StartDetached = true;
    }

    /// <summary>Forces the provider-owned process or process group closed.</summary>
    public static void Signal(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // A process that has already exited needs no signal; on Windows, a race with exit is
        // absorbed by the catch below.
        if (process.HasExited) return;
        if (OperatingSystem.IsWindows())
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) when (process.HasExited) { }
            return;
        }
        // .NET 11's Process.Kill uses the guarded native unary kill for the direct
        // leader. The child is configured above with POSIX_SPAWN_SETSID, so its own
        // session and process group both begin at its PID. Prefer a negative PID for
        // that actual isolated group, with the guarded leader kill as a fallback only
        // if group delivery fails while the leader still exists.
        if (kill(-process.Id, SigKill) == 0) return;
        var groupError = Marshal.GetLastPInvokeError();
        // ESRCH means the group is already gone, which counts as success.
        if (groupError == NoSuchProcess) return;
        var groupFailure = new Win32Exception(groupError);
        try { process.Kill(); }
        catch (InvalidOperationException) when (process.HasExited) { }
        catch (Exception leaderFailure) when (leaderFailure is InvalidOperationException or Win32Exception)
        {
            throw new AggregateException(groupFailure, leaderFailure);
        }
        // The leader kill worked, but group delivery failed, so the group error is still raised.
        throw groupFailure;
    }

    /// <summary>
    /// Sends TERM to the owned process group, falling back to the leader, then resumes the
    /// signal target with CONT. The final wait is deliberately owned by the caller.
    /// </summary>
    public static void Terminate(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Windows has no graceful TERM here; callers rely on Signal instead.
        if (OperatingSystem.IsWindows()) return;
        if (process.HasExited) return;
        var errors = new List<Exception>();
        var target = -process.Id;
        if (kill(target, SigTerm) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error == NoSuchProcess) return;
            errors.Add(new Win32Exception(error));
            // The CLI can create its own child groups, which are outside this process's
            // POSIX process-group target. Signal the leader before the unconditional wait.
            target = process.Id;
            if (kill(target, SigTerm) != 0)
            {
                error = Marshal.GetLastPInvokeError();
                if (error != NoSuchProcess) errors.Add(new Win32Exception(error));
            }
        }
        // SIGTTOU/SIGTTIN can suspend either this leader or a same-group descendant. Resume
        // the actual signal target after TERM and before the caller's finite KILL promotion.
        if (kill(target, SigCont) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != NoSuchProcess) errors.Add(new Win32Exception(error));
        }
        // A single error is rethrown with its original stack; several are combined.
        if (errors.Count == 1) ExceptionDispatchInfo.Throw(errors[0]);
        if (errors.Count > 1) throw new AggregateException(errors);
    }

    /// <summary>Kills the process, waits for its exit, then propagates any signal error.</summary>
    public static async Task KillAsync(Process process)
    {
        Exception? signalFailure = null;
        try { Signal(process); }
        catch (Exception error) { signalFailure = error; }
        // The wait runs even if the signal failed, so the process is not left unobserved before
        // errors are raised.
        try { await WaitForExitAsync(process).ConfigureAwait(false); }
        catch (Exception waitFailure) when (signalFailure is not null)
        {
            throw new AggregateException(signalFailure, waitFailure);
        }
        if (signalFailure is not null) ExceptionDispatchInfo.Throw(signalFailure);
    }

    public static async Task WaitForExitAsync(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        using var bound = new CancellationTokenSource(ExitBound);
        try
        {
            await process.WaitForExitAsync(bound.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (bound.IsCancellationRequested)
        {
            throw new CliProcessTerminationException(process.Id);
        }
    }
}

internal sealed partial class CliProcessTerminationException : Exception
{
    public CliProcessTerminationException(int processId)
        : base($"The CLI process {processId} did not exit within {CliProcessTermination.ExitBound.TotalSeconds:0} seconds after it was signalled.") =>
        ProcessId = processId;

    public int ProcessId { get; }
}
