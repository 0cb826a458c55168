/*
 * Wraps a started Windows child, either a sandboxed container process or a direct process
 * optionally attached to a pseudo console, as a session that tracks its state, pumps its output
 * into a retaining or discarding sink, and enforces a shutdown deadline. The constructor builds
 * the output pipes, the disarmed watchdog timer and the exit observer, all without the caller's
 * execution context. State is one snapshot guarded by a lock: stopping moves it to Stopping, the
 * exit observer moves it to Exited, and each change is published through the change feed. Disposal
 * kills the child, waits for Exit and for the task given to OwnExitObservation, then tears down
 * timer, streams, console and child in order; without that task, disposal faults.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Microsoft.Mxc.Sdk.V1;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace Taldenix.Agent.Host.Platform;

[SupportedOSPlatform("windows")]
internal sealed class WindowsProcessSession : IStartingProcess
{
    private readonly IWindowsChild child;
    private readonly WindowsPseudoConsole? console;
    private readonly Lock gate = new();
    private readonly ChangeFeed<ProcessSnapshot> changes = new("Changed", nameof(WindowsProcessSession), Log.Logger);
    private readonly Timer watchdog;
    private readonly Stream input;
    private readonly Stream rawOutput;
    private readonly Stream? rawError;
    private readonly ProcessOutputPipe output;
    private readonly ProcessOutputPipe? error;
    /// <summary>
    /// Monotonic origin for the deadline, so deadlines are offsets from session start and do not
    /// depend on wall-clock changes.
    /// </summary>
    private readonly long started = Stopwatch.GetTimestamp();
    private ProcessSnapshot current;
    /// <summary>
    /// Absolute deadline as time elapsed since started; it only ever moves earlier.
    /// </summary>
    private TimeSpan? deadline;
    /// <summary>
    /// Attached once through OwnExitObservation and awaited during disposal.
    /// </summary>
    private Task? exitObservation;
    /// <summary>
    /// Set by the first DisposeAsync; later calls return this same task.
    /// </summary>
    private Task? disposal;

    internal Task<ProcessExit> Exit { get; }
    public Task Startup => Task.CompletedTask;

    public void OwnExitObservation(Task observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (gate)
        {
            // Only one observation task may be attached; a second call throws rather than
            // replacing the first.
            if (exitObservation is not null)
            {
                throw new InvalidOperationException("Process exit observation is already owned.");
            }
            exitObservation = observation;
        }
    }
    public ExecutionPolicy Policy { get; }
    public IProcessOutput Output { get; }
    /// <summary>
    /// Under a pseudo console, input and output are reachable only through Terminal.
    /// </summary>
    public Stream? StandardInput => Terminal is null ? input : null;
    public Stream? StandardOutput => Terminal is null ? output : null;
    /// <summary>
    /// Null under a pseudo console, because the console yields a single combined output stream.
    /// </summary>
    public Stream? StandardError => error;
    public IPseudoTerminal? Terminal { get; }

    private WindowsProcessSession(
        IWindowsChild child,
        WindowsPseudoConsole? console,
        ExecutionPolicy policy,
        ResourceOwner owner,
        string workingDirectory,
        ProcessOutputRetention retention)
    {
        this.child = child;
        this.console = console;
        Policy = policy;
        // Console streams take precedence over the child's; a missing required stream makes
        // construction throw.
        input = console?.Input ?? child.StandardInput ?? throw new InvalidOperationException("The child has no standard input.");
        rawOutput = console?.Output ?? child.StandardOutput ?? throw new InvalidOperationException("The child has no standard output.");
        // Standard error is required only in redirected mode.
        rawError = console is null ? child.StandardError ?? throw new InvalidOperationException("The child has no standard error.") : null;
        current = new ProcessSnapshot(
            Guid.NewGuid(),
            owner,
            child.Id,
            workingDirectory,
            console is null ? ProcessIoMode.Redirected : ProcessIoMode.PseudoConsole,
            DateTimeOffset.UtcNow,
            null,
            ProcessState.Running);
        // Number of pipes feeding the sink: stdout and stderr when redirected, one combined stream
        // under a console.
        int expected = console is null ? 2 : 1;
        // No retention gets a sink that does not keep output; otherwise the history is created
        // with a limit of 1024 * 1024.
        var sink = retention == ProcessOutputRetention.None
            ? (IProcessOutputSink)new DisabledProcessOutput(current.Id, expected)
            : new ProcessOutputHistory(current.Id, 1024 * 1024, expected);
        Output = sink;
        output = Unflowed(() => new ProcessOutputPipe(rawOutput, sink, console is null ? BackgroundOutputChannel.Stdout : BackgroundOutputChannel.Combined));
        if (rawError is not null)
        {
            error = Unflowed(() => new ProcessOutputPipe(rawError, sink, BackgroundOutputChannel.Stderr));
        }

        if (console is not null)
        {
            Terminal = new TerminalAccess(this, console);
        }
        // Created disarmed; ArmShutdownDeadlineAsync arms it.
        watchdog = Unflowed(() => new Timer(OnDeadline, null, Timeout.Infinite, Timeout.Infinite));
        // Exit observation starts here, so the Exited transition happens even if nobody waits on
        // it.
        Exit = Unflowed(ObserveExitAsync);
    }

    internal static async Task<IStartingProcess> StartSandboxedAsync(
        ContainerRequest request,
        ExecutionPolicy policy,
        ResourceOwner owner,
        string workingDirectory,
        ProcessOutputRetention retention,
        CancellationToken cancellationToken)
    {
        var sandboxed = await WindowsSandboxedChild.StartAsync(request, cancellationToken).ConfigureAwait(false);
        // If construction throws, for example on a missing stream, the sandboxed child is killed
        // and disposed so it is not left running without an owner.
        try { return new WindowsProcessSession(sandboxed, null, policy, owner, workingDirectory, retention); }
        catch { sandboxed.Kill(); sandboxed.Dispose(); throw; }
    }

    internal static IStartingProcess StartDirect(
        WindowsDirectProcess child,
        WindowsPseudoConsole? console,
        ExecutionPolicy policy,
        ResourceOwner owner,
        string workingDirectory,
        ProcessOutputRetention retention)
        => new WindowsProcessSession(child, console, policy, owner, workingDirectory, retention);

    public Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(current);
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<ProcessSnapshot, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Cancellation only abandons this wait; the process and the Exit task are unaffected.
    /// </summary>
    public Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default) => Exit.WaitAsync(cancellationToken);

    public Task ArmShutdownDeadlineAsync(TimeSpan remaining, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfLessThan(remaining, TimeSpan.Zero);
        lock (gate)
        {
            // An exited process needs no deadline, so the call is a no-op.
            if (current.State == ProcessState.Exited) return Task.CompletedTask;
            var elapsed = Stopwatch.GetElapsedTime(started);
            // Saturates instead of overflowing: with 10 s elapsed and remaining equal to
            // TimeSpan.MaxValue, the candidate becomes TimeSpan.MaxValue.
            var candidate = remaining > TimeSpan.MaxValue - elapsed ? TimeSpan.MaxValue : elapsed + remaining;
            // Only an earlier deadline replaces the active one: with 30 s active, a 40 s candidate
            // is ignored, while a 20 s candidate rearms the timer.
            if (deadline is { } active && active <= candidate) return Task.CompletedTask;
            deadline = candidate;
            // The timer period is capped at one day; OnDeadline rearms for what is left, so a
            // three-day deadline fires and rechecks after each day.
            watchdog.Change(remaining < TimeSpan.FromDays(1) ? remaining : TimeSpan.FromDays(1), Timeout.InfiniteTimeSpan);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// No graceful stop is attempted; a request kills the child just like a forced stop.
    /// </summary>
    public Task RequestStopAsync(CancellationToken cancellationToken = default) => ForceStopAsync(cancellationToken);

    public Task ForceStopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EndTree();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Kills the child on every call until it has exited, but moves the state to Stopping and
    /// publishes the change only once.
    /// </summary>
    private void EndTree()
    {
        ProcessSnapshot? changed = null;
        lock (gate)
        {
            if (current.State == ProcessState.Exited) return;
            child.Kill();
            if (current.State != ProcessState.Stopping)
            {
                changed = current = current with { State = ProcessState.Stopping };
            }
        }
        // Published outside the lock so subscriber work never runs while holding gate.
        if (changed is not null) Raise(changed);
    }

    private void OnDeadline(object? state)
    {
        lock (gate)
        {
            if (current.State == ProcessState.Exited || deadline is not { } absolute)
            {
                return;
            }
            // A capped or stale timer can fire before the deadline; a positive remainder just
            // rearms the timer.
            var remaining = absolute - Stopwatch.GetElapsedTime(started);
            if (remaining > TimeSpan.Zero)
            {
                watchdog.Change(remaining < TimeSpan.FromDays(1) ? remaining : TimeSpan.FromDays(1), Timeout.InfiniteTimeSpan);
                return;
            }
        }
        // Runs after the lock is released; EndTree takes gate itself.
        try { EndTree(); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            // Logged, not rethrown, because this runs as a timer callback; the session still holds
            // the child.
            Log.ForContext("ProcessId", current.Id).Error(exception, "Owned process deadline termination failed; ownership is retained");
        }
    }

    private async Task<ProcessExit> ObserveExitAsync()
    {
        // A fault from child.Exited propagates to Exit and skips the Exited transition.
        var code = await child.Exited.ConfigureAwait(false);
        ProcessSnapshot exited;
        ProcessExit result;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            exited = current = current with { State = ProcessState.Exited, Exited = now };
            // Disarms the watchdog so a pending deadline cannot fire after exit.
            watchdog.Change(Timeout.Infinite, Timeout.Infinite);
            result = new ProcessExit(code, now);
        }
        Raise(exited);
        return result;
    }

    private void Raise(ProcessSnapshot snapshot)
        => changes.SendAsync(snapshot);

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (gate)
        {
            if (disposal is not null) return new ValueTask(disposal);
            // Continuations run asynchronously, so awaiters do not resume inline on the teardown
            // path.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        // Teardown runs detached from the caller's execution context; callers observe it through
        // the completion task.
        _ = Unflowed(() => CompleteDisposalAsync(completion));
        return new ValueTask(completion.Task);
    }

    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            try { EndTree(); }
            catch (Exception exception) when (exception is InvalidOperationException or IOException)
            {
                // An already-exited target completes the following wait; a stop that never acknowledged death leaves ownership retained.
                Log.ForContext("ProcessId", current.Id).Debug(exception, "Owned process disposal stop failed; waiting for observed exit");
            }
            // Waits for real exit before releasing anything, then for the attached observer, so no
            // consumer is still reading state when resources close.
            await Exit.ConfigureAwait(false);
            await (exitObservation ?? throw new InvalidOperationException("Process exit observation was not attached.")).ConfigureAwait(false);
            await watchdog.DisposeAsync().ConfigureAwait(false);
            // Input and the pipe wrappers close first, then the console, which lets the pumps
            // finish before the raw streams beneath them are disposed.
            input.Dispose();
            output.Dispose();
            error?.Dispose();
            console?.Close();
            await Task.WhenAll(output.Drain, error?.Drain ?? Task.CompletedTask).ConfigureAwait(false);
            rawOutput.Dispose();
            rawError?.Dispose();
            child.Dispose();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // Any teardown failure faults the disposal task, and later DisposeAsync calls return
            // that same faulted task.
            completion.TrySetException(exception);
        }
    }

    private static T Unflowed<T>(Func<T> create)
    {
        // Keeps the independent pipe pumps, watchdog, exit observer, and disposal free of the caller's ambient execution context.
        if (ExecutionContext.IsFlowSuppressed()) return create();
        using var flow = ExecutionContext.SuppressFlow();
        return create();
    }

    /// <summary>
    /// Exposes the console input and the session's output pipe rather than the raw console stream,
    /// so terminal reads still feed the output sink.
    /// </summary>
    private sealed class TerminalAccess(WindowsProcessSession owner, WindowsPseudoConsole console) : IPseudoTerminal
    {
        public Stream Input => console.Input;
        public Stream Output => owner.output;

        public Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (owner.gate)
            {
                // Resizing is rejected once the process has exited or disposal has begun, checked
                // under the session lock so it cannot race the start of disposal.
                ObjectDisposedException.ThrowIf(owner.current.State == ProcessState.Exited || owner.disposal is not null, this);
                console.Resize(size);
            }
            return Task.CompletedTask;
        }
    }
}
