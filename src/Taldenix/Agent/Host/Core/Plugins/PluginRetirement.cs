/*
 * Supervises the teardown of one plugin generation along two detached tasks. The constructor
 * starts WatchAsync, which waits out the grace period, and Start launches RunAsync, which walks
 * the teardown phases and publishes each one through Phase. Both paths share one cleanup
 * cancellation through CancelCleanupAsync, so whichever path gets there first cancels the token
 * and the other awaits the same task. RunAsync ends by stopping and awaiting the watchdog,
 * disposing both token sources and resolving Completion. Completion resolves only once Start has
 * run.
 */
using System.Diagnostics;
using Taldenix.Agent.Plugin;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Detached deadline and cleanup supervisor for one retiring generation.
/// </summary>
/// <remarks>
/// Teardown runs in order: drain the generation, admit and await OnShutdown,
/// call Stop, drain recorded invocations, cancel the cleanup token, then
/// release resources. The cleanup token is also cancelled when the grace
/// period expires. Request cancellation via
/// <see cref="PluginGenerationLifetime.Lifetime"/> remains separate.
/// </remarks>
internal sealed class PluginRetirement : IAsyncDisposable
{
    private readonly PluginGenerationLifetime generation;
    private readonly Task watchdog;
    private readonly CancellationTokenSource cleanup = new();
    private readonly CancellationTokenSource stopWatchdog = new();
    /// <summary>
    /// Resolves true when the grace period expires first and false when RunAsync stops the
    /// watchdog. Asynchronous continuations keep awaiters from running inline on the thread that
    /// sets the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> deadline = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long started = Stopwatch.GetTimestamp();
    private readonly object cancellationGate = new();
    /// <summary>
    /// Holds the single cleanup cancellation task once it is created; guarded by cancellationGate.
    /// </summary>
    private Task? cleanupCancellation;
    /// <summary>
    /// The first RunAsync step drains without calling EnterPhase, so this initial value covers it.
    /// </summary>
    private string phase = "Drain";

    internal PluginRetirement(
        PluginGenerationLifetime generation,
        TimeSpan gracePeriod)
    {
        this.generation = generation;
        GracePeriod = gracePeriod;
        CleanupToken = cleanup.Token;
        // The watchdog starts here, so the grace period counts from construction, not from Start.
        watchdog = Detached(WatchAsync);
    }

    internal TimeSpan GracePeriod { get; }

    internal CancellationToken CleanupToken { get; }

    internal Task<bool> Deadline => deadline.Task;

    internal Task Completion => completion.Task;

    internal string Phase => Volatile.Read(ref phase);

    public ValueTask DisposeAsync() => new(Completion);

    internal TimeSpan Remaining
    {
        get
        {
            // With a 30 s grace period and 45 s elapsed, the difference is -15 s and is clamped to
            // zero.
            var remaining = GracePeriod - Stopwatch.GetElapsedTime(started);
            return remaining > TimeSpan.Zero
                ? remaining
                : TimeSpan.Zero;
        }
    }

    internal void Start(
        Func<CancellationToken, ValueTask>? shutdown,
        Func<CancellationToken, ValueTask>? stop)
    {
        _ = Detached(() => RunAsync(shutdown, stop));
    }

    private static Task Detached(Func<Task> work)
    {
        // Suppressing flow keeps the detached work from inheriting the caller's AsyncLocal values.
        // SuppressFlow throws if flow is already suppressed, which is why that case is checked
        // first.
        if (ExecutionContext.IsFlowSuppressed()) return Task.Run(work);
        using var _ = ExecutionContext.SuppressFlow();
        return Task.Run(work);
    }

    private async Task WatchAsync()
    {
        try
        {
            while (Remaining is { } remaining
                && remaining > TimeSpan.Zero)
            {
                // Each wait is capped at one day, because Task.Delay rejects delays above
                // int.MaxValue milliseconds. The loop reads Remaining again after every wake.
                await Task.Delay(
                    remaining < TimeSpan.FromDays(1)
                        ? remaining
                        : TimeSpan.FromDays(1),
                    stopWatchdog.Token).ConfigureAwait(false);
            }
            // Cancellation starts before Deadline resolves and is awaited only after the expiry
            // warning is recorded.
            var cancellation = CancelCleanupAsync();
            deadline.TrySetResult(true);
            generation.Record(
                LogEventLevel.Warning,
                "Retirement",
                "PluginManager",
                "Deadline",
                "Expired");
            await cancellation.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (stopWatchdog.IsCancellationRequested)
        {
            // Reached only when RunAsync cancelled stopWatchdog, meaning teardown settled before
            // the grace period ran out.
            deadline.TrySetResult(false);
        }
    }

    private Task CancelCleanupAsync()
    {
        // If the watchdog and RunAsync both arrive here, the one holding the lock first creates
        // the task and the other receives the same one.
        lock (cancellationGate)
            return cleanupCancellation ??= CancelCleanupCoreAsync();
    }

    private async Task CancelCleanupCoreAsync()
    {
        try
        {
            await cleanup.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception cancellationFailure)
        {
            // Exceptions from CancelAsync, such as ones thrown by registered token callbacks, are
            // recorded and not rethrown, so neither caller faults.
            generation.Record(
                LogEventLevel.Error,
                "Retirement",
                "PluginManager",
                "CancelCleanup",
                "Failed",
                error: cancellationFailure);
        }
    }

    private async Task RunAsync(
        Func<CancellationToken, ValueTask>? shutdown,
        Func<CancellationToken, ValueTask>? stop)
    {
        try
        {
            // Waits for in-flight invocations before any cleanup hook is admitted.
            await generation.DrainAsync().ConfigureAwait(false);
            EnterPhase(nameof(AgentPlugin.OnShutdown));
            await InvokeAsync(nameof(AgentPlugin.OnShutdown), shutdown)
                .ConfigureAwait(false);
            // Drops the delegate reference once it has run.
            shutdown = null;
            EnterPhase(nameof(AgentPlugin.Stop));
            await InvokeAsync(nameof(AgentPlugin.Stop), stop)
                .ConfigureAwait(false);
            stop = null;
            EnterPhase("CleanupDrain");
            await generation.DrainAsync().ConfigureAwait(false);
            EnterPhase("CleanupCancellation");
            await CancelCleanupAsync().ConfigureAwait(false);
            EnterPhase("ResourceRelease");
            await generation.ReleaseResourcesAsync().ConfigureAwait(false);
            EnterPhase("Settled");
            // The watchdog is stopped and awaited before the token sources it uses are disposed.
            await stopWatchdog.CancelAsync().ConfigureAwait(false);
            await watchdog.ConfigureAwait(false);
            cleanup.Dispose();
            stopWatchdog.Dispose();
            generation.Record(
                LogEventLevel.Debug,
                "Retirement",
                "PluginManager",
                "Complete",
                "Settled");
            completion.TrySetResult();
        }
        catch (Exception failure)
        {
            // A failure in any phase skips the remaining phases. Completion then faults, so
            // DisposeAsync throws.
            generation.Record(
                LogEventLevel.Error,
                "Retirement",
                "PluginManager",
                "Complete",
                "Failed",
                error: failure);
            completion.TrySetException(
                new InvalidOperationException(
                    "Retirement coordination failed " +
                    ExceptionLogText.Cause(failure)));
        }
    }

    private void EnterPhase(string next) => Volatile.Write(ref phase, next);

    private async Task InvokeAsync(
        string name,
        Func<CancellationToken, ValueTask>? hook)
    {
        // A null hook is skipped without admission or a drain.
        if (hook is null) return;
        if (!generation.TryEnter(
                PluginInvocationKind.Cleanup,
                out var invocation))
        {
            // RunAsync catches this and turns it into a failed Completion.
            throw new InvalidOperationException(
                "Cleanup admission requires prior calls to have settled.");
        }

        long start = Stopwatch.GetTimestamp();
        using (invocation)
        {
            generation.Record(
                LogEventLevel.Information,
                name,
                "PluginManager",
                "Enter",
                "Entered",
                invocationId: invocation.Id);
            // Hook exceptions are logged, not rethrown, so a failing OnShutdown still lets Stop
            // run.
            try
            {
                await hook(CleanupToken).ConfigureAwait(false);
                generation.Record(
                    LogEventLevel.Information,
                    name,
                    "PluginManager",
                    "Exit",
                    "Completed",
                    invocationId: invocation.Id,
                    elapsedMs:
                        Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            }
            catch (Exception failure)
            {
                generation.Record(
                    LogEventLevel.Error,
                    name,
                    "PluginManager",
                    "Exit",
                    "Failed",
                    invocationId: invocation.Id,
                    elapsedMs:
                        Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                    error: failure);
            }
        }
        // Runs after the invocation is disposed and waits for recorded invocations to settle
        // before the next phase.
        await generation.DrainAsync().ConfigureAwait(false);
    }
}
