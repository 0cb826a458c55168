/*
 * Keeps an idle-sleep guard in step with the work the agent is doing, by re-checking after every
 * session or worker event. StartAsync subscribes to both event streams and applies once right
 * away. Each event calls RequestCheck, which marks a check as due and starts the background
 * RunDueChecksAsync loop if none is running. That loop calls ApplyAsync, which polls a census
 * under the gate and calls Hold or Release on the guard. DisposeAsync unsubscribes, stops the
 * loop, waits for it, and releases a guard that is still held.
 */
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Glue between session and worker events, an activity census and an OS-specific
/// idle-sleep guard. Any session or worker change schedules a check; checks run
/// one at a time, at most once per check interval, and hold the guard while a
/// session is busy or a background worker is active.
/// </summary>
public sealed class AgentWorkIdleSleep : IAsyncDisposable
{
    public const string Reason = "Taldenix is working";
    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromSeconds(5);

    private readonly Func<CancellationToken, Task<ActivityCensusResult>> poll;
    private readonly IIdleSleepActivity activity;
    private readonly ISessionEvents events;
    private readonly TimeSpan checkInterval;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Set to 1 by every request and swapped back to 0 by the loop before each check. Many requests
    /// therefore merge into one check, and a request that arrives during a check or its delay still
    /// causes one more check.
    /// </summary>
    private int checkDue;
    /// <summary>
    /// Set to 1 while a RunDueChecksAsync task owns the loop. Every change goes through a
    /// compare-exchange, so at most one loop task runs at a time.
    /// </summary>
    private int checkLoopRunning;
    private IPluginRegistration? sessions;
    private IPluginRegistration? workers;
    private Task checks = Task.CompletedTask;
    private int started;
    private int disposed;
    /// <summary>
    /// Read and written only while the gate is taken, so calls to Hold and Release strictly
    /// alternate.
    /// </summary>
    private bool held;

    public AgentWorkIdleSleep(
        Func<CancellationToken, Task<ActivityCensusResult>> poll,
        IIdleSleepActivity activity,
        ISessionEvents events,
        TimeSpan? checkInterval = null)
    {
        this.checkInterval = checkInterval ?? DefaultCheckInterval;
        this.poll = poll;
        this.activity = activity;
        this.events = events;
    }

    public async Task StartAsync()
    {
        if (Interlocked.Exchange(ref this.started, 1) != 0)
        {
            return;
        }

        this.sessions = await this.events
            .SubscribeSessionsAsync(
                (_, _) => this.RequestCheck(),
                default)
            .ConfigureAwait(false);
        this.workers = await this.events
            .SubscribeWorkersAsync(
                (_, _) => this.RequestCheck(),
                default)
            .ConfigureAwait(false);
        // Sets the guard from the current state, without waiting for a first event.
        await this.ApplyAsync(CancellationToken.None).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }

        if (this.sessions is not null)
        {
            await this.sessions.DisposeAsync().ConfigureAwait(false);
        }
        if (this.workers is not null)
        {
            await this.workers.DisposeAsync().ConfigureAwait(false);
        }

        // Cancelling first cuts short the loop's delay or poll, so the loop task awaited next ends
        // promptly.
        await this.stopping.CancelAsync().ConfigureAwait(false);
        await Volatile.Read(in this.checks).ConfigureAwait(false);
        // Taking the gate waits out an ApplyAsync that is in progress, for example one started by
        // StartAsync. Any later ApplyAsync sees the disposed flag and returns.
        await this.gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!this.held)
            {
                return;
            }

            this.activity.Release();
            this.held = false;
        }
        finally
        {
            this.gate.Release();
        }
    }

    private ValueTask RequestCheck()
    {
        Volatile.Write(ref this.checkDue, 1);
        if (Interlocked.CompareExchange(ref this.checkLoopRunning, 1, 0) == 0)
        {
            Volatile.Write(
                ref this.checks,
                Task.Run(this.RunDueChecksAsync));
        }

        return ValueTask.CompletedTask;
    }

    private async Task RunDueChecksAsync()
    {
        var stop = this.stopping.Token;
        try
        {
            while (true)
            {
                // Each pass takes the due flag. The delay after each check spaces checks at least
                // checkInterval apart, which is 5 seconds by default.
                while (Interlocked.Exchange(ref this.checkDue, 0) == 1)
                {
                    try
                    {
                        await this.ApplyAsync(stop).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (
                        exception is not OperationCanceledException || !stop.IsCancellationRequested)
                    {
                        // Any failure other than cancellation during shutdown is logged, and the
                        // loop continues.
                        Log.Warning(
                            "The idle-sleep check failed ({ErrorType}); the next change checks again",
                            exception.GetType().FullName);
                    }

                    await Task.Delay(this.checkInterval, stop).ConfigureAwait(false);
                }

                // Clearing the flag and then reading checkDue again closes a gap. A request could
                // set checkDue after the last swap, see the loop still running and start nothing.
                // The loop then takes itself over again and keeps going. It exits if no check is
                // due or another request has already started a new loop.
                Volatile.Write(ref this.checkLoopRunning, 0);
                if (Volatile.Read(in this.checkDue) != 1 ||
                    Interlocked.CompareExchange(ref this.checkLoopRunning, 1, 0) != 0)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    private async Task ApplyAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(in this.disposed) != 0)
        {
            return;
        }

        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because disposal may have begun while this call waited for the gate.
            if (Volatile.Read(in this.disposed) != 0)
            {
                return;
            }

            var census = await this.poll(cancellationToken).ConfigureAwait(false);
            // An unknown census leaves the guard as it is.
            if (!census.Known)
            {
                return;
            }

            // The guard should be held if at least one session is busy or at least one worker is
            // active.
            var shouldHold = census.BusySessionIds.Count > 0 || census.ActiveWorkerIds.Count > 0;
            if (shouldHold && !this.held)
            {
                this.activity.Hold(Reason);
                this.held = true;
            }
            else if (!shouldHold && this.held)
            {
                this.activity.Release();
                this.held = false;
            }
        }
        finally
        {
            this.gate.Release();
        }
    }
}
