using System.Diagnostics;
using System.ComponentModel;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>
/// The identity that makes adopting a running process safe.
/// </summary>
/// <remarks>
/// <para>
/// The creation time is the security edge. A pidfile names a dead PostgreSQL
/// whose number a stranger may hold; matching the instant, truncated to the
/// second the pidfile's own timestamp carries, separates the two.
/// </para>
/// <para>
/// A live number whose creation time does not match is untrusted and left alone.
/// </para>
/// </remarks>
internal sealed record ProcessIdentity(int ProcessId, long StartTimeUtcTicks)
{
    /// <summary>
    /// The pidfile keeps whole seconds, so the live process's tick-precise start time can differ
    /// from the recorded one by up to a second; for example, recorded 10.000 s and live 10.734 s is
    /// a difference of 0.734 s, which matches.
    /// </summary>
    internal bool MatchesWithinOneSecond(long otherStartTimeUtcTicks) =>
        Math.Abs(StartTimeUtcTicks - otherStartTimeUtcTicks) <= TimeSpan.TicksPerSecond;
}

/// <summary>
/// Names one postmaster process, and the data directory it serves, for a later stop
/// request.
/// </summary>
internal sealed record PostmasterIdentity(ProcessIdentity Process, string DataDirectory);

/// <summary>
/// Starting, identifying, and terminating the bundled programs. It owns no
/// cluster lifecycle: that belongs to <c>ClusterEngine</c>.
/// </summary>
internal static class InlineProcesses
{
    private const string OrphanStage = "orphan cleanup";

    /// <summary>
    /// Starts one bundled program with its arguments, clean environment, and redirected
    /// output.
    /// </summary>
    /// <param name="executable">The absolute path of the program, inside the build's directory.</param>
    /// <param name="arguments">The program's arguments, passed without shell quoting.</param>
    /// <param name="workingDirectory">The working directory for the program.</param>
    /// <param name="environment">The exact environment the program runs under.</param>
    /// <returns>The started process; the caller owns it and must dispose it.</returns>
    /// <exception cref="ArgumentException"><paramref name="executable"/> is relative.</exception>
    /// <exception cref="IOException">The program cannot be started, or it did not start.</exception>
    internal static Process Start(
        string executable,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment)
    {
        // A relative path would resolve against the working directory or the search path and could
        // start a program outside the bundle.
        if (!Path.IsPathFullyQualified(executable))
        {
            throw new ArgumentException("A bundled program is started by its absolute path.", nameof(executable));
        }

        ProcessStartInfo start = new(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (string argument in arguments)
        {
            // ArgumentList passes each argument as one entry, so data paths with spaces need no
            // quoting.
            start.ArgumentList.Add(argument);
        }

        // Clearing first means the child sees only the given variables, nothing inherited from the
        // host, such as PG variables that would redirect a tool.
        start.Environment.Clear();
        foreach ((string key, string value) in environment)
        {
            start.Environment[key] = value;
        }

        try
        {
            // Process.Start can return null without throwing; both outcomes are reported as
            // IOException.
            return Process.Start(start) ?? throw new IOException(executable + " did not start.");
        }
        catch (Win32Exception error)
        {
            throw new IOException(executable + " could not be started: " + error.Message, error);
        }
    }

    /// <summary>
    /// The identity of a process, once its handle exists.
    /// </summary>
    /// <param name="process">A handle whose process is still running.</param>
    /// <returns>Its PID paired with its creation instant, as UTC ticks.</returns>
    internal static ProcessIdentity Identity(Process process) =>
        new(process.Id, process.StartTime.ToUniversalTime().Ticks);

    /// <summary>
    /// Adopts the live process a pidfile names, or reports it gone.
    /// </summary>
    /// <param name="identity">The pidfile's recorded PID and creation instant.</param>
    /// <returns>A handle on the process, which the caller owns and must dispose; or null when no such process is running.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// The PID is live but its creation time does not match, so the process may belong
    /// to a stranger and is left alone.
    /// </exception>
    internal static Process? OpenMatching(ProcessIdentity identity)
    {
        Process? adopted;
        try
        {
            // GetProcessById throws ArgumentException when no process has that number, which means
            // the pidfile's postmaster is gone.
            adopted = Process.GetProcessById(identity.ProcessId);
        }
        catch (ArgumentException)
        {
            return null;
        }

        try
        {
            // Reading StartTime can throw InvalidOperationException when the process has exited,
            // or Win32Exception when access is denied; each is handled below.
            long startedTicks = adopted.StartTime.ToUniversalTime().Ticks;
            if (identity.MatchesWithinOneSecond(startedTicks))
            {
                return adopted;
            }

            // A mismatched process is never signalled; the handle is released and the open fails
            // so nothing acts on a stranger's PID.
            adopted.Dispose();
            throw StartFailed(
                OrphanStage,
                $"process {identity.ProcessId} is live but its creation time does not match " +
                "postmaster.pid, so it was left alone");
        }
        catch (InvalidOperationException)
        {
            // The PID exited between the lookup and the query.
            adopted.Dispose();
            return null;
        }
        catch (Win32Exception error)
        {
            adopted.Dispose();
            throw StartFailed(
                OrphanStage,
                $"process {identity.ProcessId} is live but its creation time could not be read " +
                $"({error.Message}), so it was left alone",
                error);
        }
    }

    /// <summary>
    /// Stops the postmaster whose identity it is handed: a fast shutdown request first,
    /// and an immediate one when the postmaster outlives a bounded grace.
    /// </summary>
    /// <param name="identity">The recorded pidfile PID and creation time.</param>
    /// <param name="signal">Delivers a shutdown request; ordinarily <c>ClusterEngine.SignalPostmasterAsync</c>.</param>
    /// <param name="token">Abandons the stop, whose own deadlines apply after it.</param>
    /// <remarks>
    /// Fast mode is the ordinary stop; the immediate request follows only after the
    /// grace has passed, and it makes the next start run crash recovery.
    /// </remarks>
    /// <returns>A task that completes once the postmaster is gone.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// The PID is live but its creation time does not match the identity.
    /// </exception>
    /// <exception cref="IOException">
    /// The immediate stop did not exit within its deadline.
    /// </exception>
    internal static async Task StopPostmasterAsync(
        PostmasterIdentity identity,
        Func<Process, PostmasterSignal, Task> signal,
        CancellationToken token)
    {
        using Process? live = OpenMatching(identity.Process);
        if (live == null)
        {
            return;
        }

        // The fast request rolls back open sessions and checkpoints, so it gets the grace period
        // before anything harsher.
        await signal(live, PostmasterSignal.FastShutdown).ConfigureAwait(false);

        // The grace is linked to the caller's token, so caller cancellation propagates while the
        // grace's own timeout falls through to the immediate stop.
        using (CancellationTokenSource grace = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            grace.CancelAfter(ServiceProtocol.GracefulDrainDeadline);
            try
            {
                await live.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The grace passed with the postmaster still running.
            }
        }

        using Process? still = OpenMatching(identity.Process);
        if (still == null)
        {
            return;
        }

        await signal(still, PostmasterSignal.ImmediateShutdown).ConfigureAwait(false);

        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A caller cancellation during this wait escapes as OperationCanceledException; only the
        // deadline passing becomes the IOException below.
        deadline.CancelAfter(ServiceProtocol.ShutdownDeadline);
        try
        {
            await still.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new IOException($"PostgreSQL process {identity.Process.ProcessId} did not exit after an immediate shutdown request.");
        }
    }

    /// <summary>
    /// Force-terminates a started child whose startup failed after it was spawned.
    /// </summary>
    /// <param name="process">The still-running child to terminate.</param>
    /// <param name="token">Cancels the wait for the child to exit.</param>
    /// <returns>A task that completes once the child has exited.</returns>
    /// <remarks>
    /// Kill rather than a shutdown request: a child whose startup failed holds nothing
    /// to flush. The whole process tree is killed; an already-exited child is accepted.
    /// </remarks>
    internal static async Task TerminateChildAsync(Process process, CancellationToken token)
    {
        // A child that has already exited has nothing to kill, and Kill on it could throw.
        if (process.HasExited)
        {
            return;
        }

        try
        {
            // The whole tree is killed so that helpers spawned by a half-started server do not
            // outlive it.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        await process.WaitForExitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the start failure with its stage name, preserving the underlying cause.
    /// </summary>
    /// <param name="stage">Which bundled program or supervision step failed.</param>
    /// <param name="reason">Why it failed.</param>
    /// <param name="cause">The underlying exception, or none.</param>
    /// <returns>The failure to throw.</returns>
    internal static PostgreSqlInlineException StartFailed(string stage, string reason, Exception? cause = null) =>
        new(
            new PostgreSqlError(
                PostgreSqlErrorKind.StartFailed,
                $"PostgreSQL could not start during {stage}: {reason}."),
            cause);
}
