/*
 * Signals and observes the process groups in an owned child's session, using kill with negated ids
 * to address whole groups. Signal reaches the session's other groups first and then the child's
 * own group, falling back to its pid, and throws the first failure only after every target has
 * been tried. SettleSessionAsync kills any remaining groups every 10 ms until none are found.
 * ESRCH is treated as already gone, and EPERM is tolerated where a group can still be seen but not
 * signalled.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal static class PosixProcessSignals
{
    /// <summary>
    /// Each failure is recorded but does not stop the remaining targets; the first one is rethrown
    /// at the end.
    /// </summary>
    internal static void Signal(IProcessTable processes, Process process, int signal, bool includeSession = false)
    {
        IOException? failure = null;
        if (includeSession)
            foreach (var group in SessionGroups(processes, process.Id))
                if (group != process.Id)
                {
                    try { Send(-group, signal); }
                    catch (IOException exception) { failure ??= exception; }
                }
        try
        {
            // A negative identifier denotes the child's process group.
            if (!Send(-process.Id, signal, process) && !process.HasExited)
                Send(process.Id, signal);
        }
        catch (IOException exception) { failure ??= exception; }
        if (failure is not null)
            throw failure;
    }

    /// <summary>
    /// Signal 0 only probes whether the group exists. EPERM means it exists without being
    /// signallable, and any other errno throws.
    /// </summary>
    internal static bool GroupExists(int id)
    {
        if (PosixInterop.Kill(-id, 0) == 0)
            return true;
        var error = Marshal.GetLastPInvokeError();
        if (error == PosixInterop.NoSuchProcess)
            return false;
        if (error == PosixInterop.PermissionDenied)
            return true;
        throw new IOException($"Could not observe owned process group {id} (errno {error}).");
    }

    /// <summary>
    /// Each pass gathers the session's groups plus the root's own group if it still exists, sends
    /// kill to each one, and sleeps 10 ms. It returns once a pass finds nothing, and EPERM is
    /// logged only once per call.
    /// </summary>
    internal static async Task SettleSessionAsync(IProcessTable processes, int id)
    {
        var reported = false;
        while (true)
        {
            var groups = SessionGroups(processes, id);
            if (GroupExists(id))
                groups.Add(id);
            if (groups.Count == 0)
                return;
            foreach (var group in groups)
            {
                // The errno is read right after the call, before anything else can overwrite it.
                var result = PosixInterop.Kill(-group, Signals.Kill) == 0 ? 0 : Marshal.GetLastPInvokeError();
                if (result is not 0 and not PosixInterop.NoSuchProcess and not PosixInterop.PermissionDenied)
                    throw new IOException($"Could not settle owned process group {group} (errno {result}).");
                if (result == PosixInterop.PermissionDenied && !reported)
                {
                    reported = true;
                    Serilog.Log.ForContext("OsProcessGroupId", group)
                        .Debug("Owned process group signal returned EPERM after root exit; retaining ownership until disappearance");
                }
            }
            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists the distinct groups of the pids the table reports for the session, keeping a group
    /// only when the pid's session id re-reads as sessionId, since the pid may have changed in
    /// between. Pids that vanish or are inaccessible are skipped, and a group id of zero is
    /// dropped.
    /// </summary>
    private static HashSet<int> SessionGroups(IProcessTable processes, int sessionId)
    {
        var groups = new HashSet<int>();
        foreach (var pid in processes.InSession(sessionId))
        {
            var group = PosixInterop.GetGroupId(pid);
            if (group > 0 && ReadSessionId(pid) == sessionId)
                groups.Add(group);
            else if (group < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error is PosixInterop.NoSuchProcess or PosixInterop.PermissionDenied)
                    continue;
                throw new IOException("Could not observe an owned process group.");
            }
        }
        return groups;
    }

    /// <summary>
    /// Returns the negative result for ESRCH or EPERM, which never matches a positive session id.
    /// </summary>
    internal static int ReadSessionId(int pid)
    {
        var sid = PosixInterop.GetSessionId(pid);
        if (sid < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error is not PosixInterop.NoSuchProcess and not PosixInterop.PermissionDenied)
                throw new IOException("Could not observe a process session.");
        }
        return sid;
    }

    /// <summary>
    /// Returns false when the target is gone. EPERM counts as gone only when a root is given and
    /// has exited, and every other failure throws.
    /// </summary>
    private static bool Send(int id, int signal, Process? root = null)
    {
        if (PosixInterop.Kill(id, signal) == 0)
            return true;
        var error = Marshal.GetLastPInvokeError();
        // ESRCH/EPERM after root disappearance cannot identify or signal a
        // descendant. Any failure while the root remains live is real.
        if (error == PosixInterop.NoSuchProcess || (error == PosixInterop.PermissionDenied && root?.HasExited == true))
            return false;
        throw new IOException($"Could not signal owned process {id} (errno {error}).");
    }
}

/// <summary>The signal numbers the owned sessions send; both are the same on macOS and Linux.</summary>
internal static class Signals
{
    internal const int Terminate = 15;
    internal const int Kill = 9;
}
