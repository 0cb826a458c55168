/*
 * Runs one POSIX child process, either over redirected pipes or behind a pseudo-terminal, and
 * publishes its lifecycle as immutable snapshots that move from Running to Stopping to Exited.
 * Start launches the prepared process, and the constructor wires the streams, output retention, a
 * one-shot watchdog timer and two background tasks: one waits for exit and settles the session,
 * the other completes the terminal handshake. A stop request sends the terminate signal and arms a
 * grace deadline, and the watchdog escalates to kill when that deadline passes. A lock guards the
 * snapshot, deadline and disposal state. Disposal requires an exit observation attached through
 * OwnExitObservation and waits for exit before releasing handles.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixProcessSession : IStartingProcess
{
    /// <summary>
    /// Guards current, deadline, exitObservation, disposal and deadlineSignalFailed; snapshots
    /// changed under it are raised only after it is released.
    /// </summary>
    private readonly System.Threading.Lock gate = new();
    private readonly ChangeFeed<ProcessSnapshot> changes = new("Changed", nameof(PosixProcessSession), Serilog.Log.Logger);
    private readonly Process process;
    private readonly IProcessLaunch launch;
    private readonly IProcessTable processes;
    private readonly TimeSpan gracePeriod;
    /// <summary>
    /// Monotonic origin for deadlines, so a wall-clock change cannot move a pending kill.
    /// </summary>
    private readonly long started = Stopwatch.GetTimestamp();
    /// <summary>
    /// Created disarmed and only armed by ScheduleUnderLock; ObserveExitAsync disarms it on exit.
    /// </summary>
    private readonly Timer watchdog;
    private readonly Stream input;
    private readonly Stream rawOutput;
    private readonly Stream? rawError;
    private readonly ProcessOutputPipe output;
    private readonly ProcessOutputPipe? error;
    private ProcessSnapshot current;
    /// <summary>
    /// Deadline as elapsed time since started, or null while no shutdown deadline is armed.
    /// </summary>
    private TimeSpan? deadline;
    private Task? exitObservation;
    private Task? disposal;
    /// <summary>
    /// Set after a failed deadline kill so that each 100 ms retry does not log the same error
    /// again.
    /// </summary>
    private bool deadlineSignalFailed;
    /// <summary>
    /// DisposeAsync lets a faulted disposal be retried, and this flag keeps that retry from
    /// releasing the streams and process a second time.
    /// </summary>
    private bool handlesReleased;

    private PosixProcessSession(Process process, IProcessLaunch launch, IProcessTable processes,
        ResourceOwner owner, TimeSpan gracePeriod, ProcessOutputRetention retention)
    {
        this.process = process;
        this.launch = launch;
        this.processes = processes;
        this.gracePeriod = gracePeriod;
        var terminal = launch.Terminal;
        // In terminal mode input and output come from the terminal device and stderr is merged
        // into it, which is why rawError is then null.
        input = terminal?.Input ?? process.StandardInput.BaseStream;
        rawOutput = terminal?.Output ?? process.StandardOutput.BaseStream;
        rawError = terminal is null ? process.StandardError.BaseStream : null;
        current = new ProcessSnapshot(Guid.NewGuid(), owner, process.Id,
            launch.StartInfo.WorkingDirectory, terminal is null ? ProcessIoMode.Pipes : ProcessIoMode.PseudoTerminal,
            DateTimeOffset.UtcNow, null, ProcessState.Running);
        // Two readers feed the sink when stdout and stderr are separate pipes, and one when the
        // terminal supplies a combined stream.
        var maxChunks = terminal is null ? 2 : 1;
        IProcessOutputSink sink = retention is not ProcessOutputRetention.Disabled
            ? new ProcessOutputHistory(current.Id, 1_048_576, maxChunks)
            : new DisabledProcessOutput(current.Id, maxChunks);
        Output = sink;
        output = new(rawOutput, sink, terminal is null ? BackgroundOutputChannel.Stdout : BackgroundOutputChannel.Combined);
        if (rawError is not null)
            error = new(rawError, sink, BackgroundOutputChannel.Stderr);
        if (terminal is not null)
            Terminal = new TerminalAccess(this, terminal);
        // Suppresses ExecutionContext flow so the timer callback and background tasks do not
        // capture the caller's ambient values; the check is needed because SuppressFlow throws
        // when flow is already suppressed.
        using (ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow())
            watchdog = new(OnDeadline, null, Timeout.Infinite, Timeout.Infinite);
        using (ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow())
            Exit = ObserveExitAsync();
        using (ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow())
            Startup = CompleteStartupAsync();
    }

    /// <summary>
    /// Validates arguments, runs prepare, starts the process and reports its pid to the launch. If
    /// any step fails, both the process and the launch are disposed. Cancellation is checked only
    /// before the process starts, because once it has started the session must exist to own it.
    /// </summary>
    internal static PosixProcessSession Start(Func<IProcessLaunch> prepare, IProcessTable processes,
        ResourceOwner owner, TimeSpan gracePeriod, ProcessOutputRetention retention,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(prepare);
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(gracePeriod, TimeSpan.Zero);
        var prepared = prepare();
        var process = new Process { StartInfo = prepared.StartInfo };
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            process.Start();
            prepared.Started(process.Id);
        }
        catch
        {
            process.Dispose();
            prepared.Dispose();
            throw;
        }
        // From here the session owns both the process and the prepared launch.
        return new(process, prepared, processes, owner, gracePeriod, retention);
    }

    internal Task<ProcessExit> Exit { get; }
    public Task Startup { get; }
    /// <summary>
    /// Accepts exactly one observation task; a second call throws. DisposeCoreAsync awaits this
    /// task and throws if none was attached.
    /// </summary>
    public void OwnExitObservation(Task observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        using var _ = gate.EnterScope();
        if (exitObservation is not null)
            throw new InvalidOperationException("Process exit observation is already owned.");
        exitObservation = observation;
    }

    public Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = gate.EnterScope();
        // current is replaced with a new record under the lock and never mutated, so the returned
        // value stays consistent.
        return Task.FromResult(current);
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<ProcessSnapshot, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    public ExecutionPolicy Policy => launch.Policy;
    /// <summary>
    /// In terminal mode these pipe streams are null and all I/O goes through Terminal.
    /// </summary>
    public Stream? StandardInput => Terminal is null ? input : null;
    public Stream? StandardOutput => Terminal is null ? output : null;
    public Stream? StandardError => error;
    public IPseudoTerminal? Terminal { get; }
    public IProcessOutput Output { get; }

    /// <summary>
    /// Terminal handshake: the launcher writes the byte 'R' on its stdout pipe. End of stream or
    /// any other byte raises IOException. The finally block releases the slave end and closes the
    /// launcher pipes in every case, because terminal I/O never uses them.
    /// </summary>
    private async Task CompleteStartupAsync()
    {
        var terminal = launch.Terminal;
        if (terminal is null)
            return;
        try
        {
            var ready = new byte[1];
            if (await process.StandardOutput.BaseStream
                    .ReadAsync(ready, CancellationToken.None).ConfigureAwait(false) != 1 || ready[0] != 'R')
                throw new IOException("The terminal launcher exited before attaching its controlling terminal.");
        }
        finally
        {
            terminal.ReleaseSlave();
            process.StandardInput.Dispose();
            process.StandardOutput.Dispose();
            process.StandardError.Dispose();
        }
    }

    /// <summary>
    /// Cancellation abandons only this wait; the process keeps running.
    /// </summary>
    public Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default)
        => Exit.WaitAsync(cancellationToken);

    public Task ArmShutdownDeadlineAsync(TimeSpan remaining, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArmShutdownDeadline(remaining);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The deadline can only move earlier. Armed at 2 s elapsed with 10 s it is 12 s; a later call
    /// at 5 s with 10 s proposes 15 s and is ignored; a call at 5 s with 3 s proposes 8 s and
    /// reschedules. A negative value throws, zero fires at once, and an overflowing sum clamps to
    /// TimeSpan.MaxValue.
    /// </summary>
    private void ArmShutdownDeadline(TimeSpan remaining)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(remaining, TimeSpan.Zero);
        using var _ = gate.EnterScope();
        if (current.State is ProcessState.Exited)
            return;
        var requested = Stopwatch.GetElapsedTime(started);
        var proposed = remaining > TimeSpan.MaxValue - requested ? TimeSpan.MaxValue : requested + remaining;
        if (deadline is { } existing && existing <= proposed)
            return;
        deadline = proposed;
        ScheduleUnderLock(remaining);
    }

    public Task RequestStopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Arming the deadline before signalling keeps the watchdog's kill in place even when
        // SignalStop throws.
        ArmShutdownDeadline(gracePeriod);
        SignalStop(force: false);
        return Task.CompletedTask;
    }

    public Task ForceStopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A forced stop arms no deadline and sends kill directly.
        SignalStop(force: true);
        return Task.CompletedTask;
    }

    private void SignalStop(bool force)
    {
        ProcessSnapshot? snapshot = null;
        try
        {
            using var _ = gate.EnterScope();
            // A graceful stop acts only while Running, so a repeated request during Stopping does
            // nothing, while a forced stop still sends kill during Stopping.
            if (current.State is ProcessState.Exited || (!force && current.State is not ProcessState.Running))
                return;
            if (current.State is not ProcessState.Stopping)
                snapshot = current = current with { State = ProcessState.Stopping };
            // Signalling inside the lock keeps the state check and the signal atomic with respect
            // to ObserveExitAsync marking the process Exited; the finally block raises Stopping
            // even if the signal throws.
            PosixProcessSignals.Signal(processes, process, force ? Signals.Kill : Signals.Terminate, includeSession: true);
        }
        finally
        {
            if (snapshot is not null)
                Raise(snapshot);
        }
    }

    /// <summary>
    /// Waits are capped at one day to stay within the timer's range, and OnDeadline re-checks the
    /// remaining time, so a longer deadline is reached in steps.
    /// </summary>
    private void ScheduleUnderLock(TimeSpan remaining)
        => watchdog.Change(remaining < TimeSpan.FromDays(1) ? remaining : TimeSpan.FromDays(1), Timeout.InfiniteTimeSpan);

    /// <summary>
    /// Timer callback. If it wakes with 3 s still remaining it reschedules for 3 s; once the
    /// deadline has passed it marks the process Stopping and sends kill to the whole session.
    /// </summary>
    private void OnDeadline(object? state)
    {
        ProcessSnapshot? snapshot = null;
        using (gate.EnterScope())
        {
            if (current.State is ProcessState.Exited || deadline is not { } due)
                return;
            var remaining = due - Stopwatch.GetElapsedTime(started);
            if (remaining > TimeSpan.Zero)
            {
                ScheduleUnderLock(remaining);
                return;
            }
            if (current.State is not ProcessState.Stopping)
                snapshot = current = current with { State = ProcessState.Stopping };
            try
            {
                PosixProcessSignals.Signal(processes, process, Signals.Kill, includeSession: true);
                // Cleared on success so that a later failure is logged again.
                deadlineSignalFailed = false;
            }
            catch (IOException exception)
            {
                if (!deadlineSignalFailed)
                {
                    deadlineSignalFailed = true;
                    Serilog.Log.ForContext("ProcessId", current.Id)
                        .ForContext("PluginId", current.Owner.PluginId)
                        .ForContext("GenerationId", current.Owner.GenerationId)
                        .Error(exception, "Owned process deadline termination failed; ownership is retained");
                }
                // Retries the kill every 100 ms until it succeeds or the exit observation marks
                // the process Exited.
                ScheduleUnderLock(TimeSpan.FromMilliseconds(100));
            }
        }
        if (snapshot is not null) Raise(snapshot);
    }

    /// <summary>
    /// Once the root exits, remaining session groups are killed and awaited before the snapshot
    /// becomes Exited, so Exited also means no owned descendants remain; the watchdog is then
    /// disarmed under the lock.
    /// </summary>
    private async Task<ProcessExit> ObserveExitAsync()
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        // Delay settlement: quick commands produce almost no descendants and
        // must retain their immediate completion time rather than waiting one
        // fixed interval before their owner barrier can close.
        await PosixProcessSignals.SettleSessionAsync(processes, process.Id).ConfigureAwait(false);
        ProcessSnapshot snapshot;
        ProcessExit result;
        using (gate.EnterScope())
        {
            var exited = DateTimeOffset.UtcNow;
            snapshot = current = current with { State = ProcessState.Exited, Exited = exited };
            watchdog.Change(Timeout.Infinite, Timeout.Infinite);
            result = new(process.ExitCode, exited);
        }
        Raise(snapshot);
        return result;
    }

    /// <summary>
    /// Hands the snapshot to the change feed without awaiting the returned task.
    /// </summary>
    private void Raise(ProcessSnapshot snapshot)
        => changes.SendAsync(snapshot);

    /// <summary>
    /// Output goes through the session's pipe so that terminal output also reaches the retention
    /// sink; Input writes straight to the device.
    /// </summary>
    private sealed class TerminalAccess(PosixProcessSession owner, IPseudoTerminalDevice terminal) : IPseudoTerminal
    {
        public Stream Input => terminal.Input;
        public Stream Output => owner.output;
        public Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var _ = owner.gate.EnterScope();
            // Resizing is refused once the process has exited or disposal has begun.
            ObjectDisposedException.ThrowIf(owner.current.State is ProcessState.Exited ||
                owner.disposal is not null, this);
            terminal.Resize(size);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Concurrent and repeated calls share one disposal task, and a faulted one is cleared so the
    /// next call retries. RunContinuationsAsynchronously keeps the callers' continuations off the
    /// thread that completes disposal.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        using (gate.EnterScope())
        {
            if (disposal?.IsFaulted == true)
                disposal = null;
            if (disposal is not null)
                return new(disposal);
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        if (ExecutionContext.IsFlowSuppressed())
            CompleteDisposalAsync(completion);
        else using (ExecutionContext.SuppressFlow())
            CompleteDisposalAsync(completion);
        return new(completion.Task);
    }

    /// <summary>
    /// Nothing awaits the returned task; success or failure reaches callers only through
    /// completion.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// The order matters: request a stop, wait for Exit and the owned observation, tolerate a
    /// failed handshake, dispose the timer, close the writers, drain the readers, then release the
    /// raw streams and process. The launch is disposed on every attempt.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        try
        {
            // A failed signal is only logged because the grace deadline is already armed, so the
            // watchdog keeps retrying the kill while Exit is awaited.
            await RequestStopAsync().ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            Serilog.Log.ForContext("ProcessId", current.Id)
                .Debug(exception, "Owned process disposal signal failed; waiting for observed exit");
        }
        await Exit.ConfigureAwait(false);
        await (exitObservation ?? throw new InvalidOperationException("Process exit observation was not attached."))
            .ConfigureAwait(false);
        try
        {
            await Startup.ConfigureAwait(false);
        }
        catch (IOException)
        {
            // A closed handoff after an early exit is surfaced through Exit;
            // disposal continues through the same reclamation barrier below.
        }
        await watchdog.DisposeAsync().ConfigureAwait(false);
        if (!handlesReleased)
        {
            input.Dispose();
            output.Dispose();
            error?.Dispose();
            // Draining finishes before the raw streams close, so the readers consume any output
            // still buffered.
            await Task.WhenAll(output.Drain, error?.Drain ?? Task.CompletedTask).ConfigureAwait(false);
            rawOutput.Dispose();
            rawError?.Dispose();
            process.Dispose();
            handlesReleased = true;
        }
        launch.Dispose();
    }
}
