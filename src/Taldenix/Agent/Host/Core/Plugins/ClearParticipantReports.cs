/*
 * Sends the latest clear-participant report, a revision plus a list of ids, to core.sessions from
 * one background loop. Set stores the newest report and Pulse asks for the stored one to be sent
 * again. Both raise a pending flag and complete a shared signal under one lock, so several calls
 * made before the loop wakes collapse into a single send of the newest value. The sessions
 * readiness wake is wired to Pulse, so the report is sent again once core.sessions is ready.
 * DisposeAsync marks the instance stopped, cancels the loop and waits for it to end.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class ClearParticipantReports : IAsyncDisposable
{
    private const string ClearsExport = "sessions.clears";
    private readonly ICoreSessions sessions;
    private readonly IDisposable wake;
    private readonly Task pump;
    private readonly Lock gate = new();
    private readonly CancellationTokenSource stopping = new();
    private TaskCompletionSource signal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The last report given to Set; it stays null until the first Set, so a Pulse before that
    /// sends nothing.
    /// </summary>
    private (long Revision, ImmutableArray<string> Ids)? value;
    private bool pending;
    private bool stopped;

    internal ClearParticipantReports(
        ICoreSessions sessions, PluginManagerRunState runState)
    {
        this.sessions = sessions;
        this.wake = runState.OwnSessionsReadinessWake(Pulse);
        this.pump = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Gives the plugin ids, sorted ordinally, of every family with at least one candidate whose
    /// manifest names a core.sessions dependency listing sessions.clears; a null inventory gives an
    /// empty array.
    /// </summary>
    internal static ImmutableArray<string> Declaring(PluginDiscoverySnapshot? inventory)
    {
        // Closed vocabulary placed on declarations, not behavior inferred from
        // identifiers: only core.sessions exports the clear site.
        return [.. (inventory?.Families ?? ImmutableArray<PluginDiscoveredFamily>.Empty)
            .Where(family => family.Candidates.Any(candidate =>
                candidate.Manifest.Dependencies.Any(dependency =>
                    StringComparer.Ordinal.Equals(dependency.Role, "core.sessions")
                    && dependency.Services.Contains(ClearsExport,
                        StringComparer.Ordinal))))
            .Select(family => family.PluginId)
            .Order(StringComparer.Ordinal)];
    }

    internal bool HasValue { get { lock (gate) return value is not null; } }

    internal void Set(long revision, ImmutableArray<string> ids)
    {
        lock (gate)
        {
            // Once DisposeAsync has set stopped, calls are ignored so the stopped loop is never
            // signalled again.
            if (stopped) return;
            value = (revision, ids);
            pending = true;
            signal.TrySetResult();
        }
    }

    internal void Pulse()
    {
        lock (gate)
        {
            if (stopped) return;
            pending = true;
            signal.TrySetResult();
        }
    }

    private async Task PumpAsync()
    {
        var stop = stopping.Token;
        while (true)
        {
            (long Revision, ImmutableArray<string> Ids)? report = null;
            Task wait;
            lock (gate)
            {
                if (stopped) break;
                // A Pulse that arrives while value is still null leaves report null, so the loop
                // just goes back to waiting.
                if (pending) report = value;
                pending = false;
                // The signal is replaced inside the lock and only when going to sleep, so a Set or
                // Pulse arriving after the lock is released completes the very task awaited below
                // and is not lost.
                if (report is null)
                    signal = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                wait = signal.Task;
            }
            if (report is not { } request)
            {
                try { await wait.WaitAsync(stop).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                continue;
            }
            try
            {
                await sessions.ReportClearParticipantsAsync(
                    request.Ids, request.Revision, stop).ConfigureAwait(false);
            }
            catch (CoreServiceUnavailableException)
            {
                // The sessions readiness wake sends the report again.
                Log.Warning(
                    "core.sessions refused the clear-participant report for catalog revision {Revision}; it is sent again when core.sessions is ready",
                    request.Revision);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception failure)
            {
                // Other failures are logged and dropped; the loop keeps running, and this revision
                // is sent again only on a later Set or Pulse.
                Log.Error(
                    "The clear-participant report for catalog revision {Revision} failed: {ErrorDetails}",
                    request.Revision, LiveDiagnostics.ExceptionText(failure));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stopped is set first so no Set or Pulse queues work, and the wake is disposed so no
        // further pulses arrive during shutdown.
        lock (gate) stopped = true;
        wake.Dispose();
        await stopping.CancelAsync().ConfigureAwait(false);
        // The loop is awaited before the token source is disposed, because it still reads the
        // token until it exits.
        await pump.ConfigureAwait(false);
        stopping.Dispose();
    }
}
