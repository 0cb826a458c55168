using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Owns bounded teardown and background witnesses for Claude CLI process exits.
/// </summary>
/// <remarks>
/// Each user request is independent. Losing a request's witness must never shut down work for
/// other requests, so background waits stay here instead of becoming one shared request task.
/// </remarks>
internal sealed partial class ClaudeCliExits(ILogger<ClaudeCliExits> logger) : IAsyncDisposable
{
    private readonly Lock _gate = new();
    private readonly HashSet<Task<Exception?>> _pending = [];

    /// <summary>
    /// The longest graceful-exit wait before Connect attempts a forced process-group kill.
    /// </summary>
    internal TimeSpan Limit { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Observes <paramref name="exit"/> after the request has already finished. The witness exposes
    /// only cancellation-safe public data, so no process handle or stream belongs to that result.
    /// </summary>
    internal void Track(Task exit)
    {
        ArgumentNullException.ThrowIfNull(exit);

        // RunContinuationsAsynchronously stops TrySetResult from running a DisposeAsync
        // continuation inline on the observer's thread.
        var observed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // Completed witnesses are self-pruning. Long-running Connect processes should not retain
            // millions of clean exits; only unfinished children and their failures remain tracked.
            _pending.RemoveWhere(task => task.IsCompletedSuccessfully && task.Result is null);
            _pending.Add(observed.Task);
        }

        // The task is discarded because ObserveAsync catches every exit failure and records it
        // through the completion source.
        _ = ObserveAsync(exit, observed);
    }

    /// <summary>
    /// Waits briefly for a CLI that already was told to stop. If the child and descendants remain
    /// intentionally blocked, the process group becomes the stronger termination proof.
    /// </summary>
    internal async Task AwaitExitAsync(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);

        // Linked tokens retain a timer and registration until disposed. Cleanup runs once per
        // stream/request, so waiting delegates composition/cancellation to the BCL.
        using var timeout = new CancellationTokenSource(Limit);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            return;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
        }

        // Logging remains inside the caller's best-effort catch in the stream cleanup. It must not
        // skip the forceful termination path if a test or host logger throws.
        Exception? loggingFailure = null;
        // A logging failure is kept aside so the kill below still runs.
        try { LogForcedKill(logger, process.Id, Limit.TotalSeconds); }
        catch (Exception failure) { loggingFailure = failure; }

        try
        {
            await CliProcessTermination.KillAsync(process).ConfigureAwait(false);
        }
        catch (Exception failure) when (loggingFailure is not null)
        {
            // Preserve the observability failure for hosts that intentionally enable cleanup-fault
            // escalation instead of replacing it with a less useful bounded-cleanup failure.
            throw new AggregateException(loggingFailure, failure);
        }

        if (loggingFailure is not null)
        {
            // Successful termination must not hide telemetry failure either. Rethrow the faulting
            // logger's original exception after the bounded termination path has completed.
            ExceptionDispatchInfo.Throw(loggingFailure);
        }
    }

    public async ValueTask DisposeAsync()
    {
        var observed = new HashSet<Task<Exception?>>();
        var failures = new List<Exception>();

        // A request may admit another child while the observer is logging. Re-enter the gate until
        // every task that existed after a completed snapshot has also been awaited.
        while (true)
        {
            Task<Exception?>[] pending;
            lock (_gate)
            {
                // Dispose may sit in this collection for the whole process lifetime. Prune the
                // common all-success case before the next snapshot, not only after Track.
                _pending.RemoveWhere(task => task.IsCompletedSuccessfully && task.Result is null);

                // Only tasks not awaited in an earlier round are taken, so each failure is
                // collected once even though failed tasks stay in _pending.
                pending = _pending
                    .Where(task => !observed.Contains(task))
                    .ToArray();
            }

            if (pending.Length is 0)
            {
                break;
            }

            // Awaiting never throws here, because ObserveAsync only completes its source with
            // TrySetResult, never with a fault; failures arrive as non-null results instead.
            var results = await Task.WhenAll(pending).ConfigureAwait(false);
            failures.AddRange(results.OfType<Exception>());
            observed.UnionWith(pending);
        }

        // Flatten unwraps the AggregateException built by ObserveAsync, and the reference-equality
        // Distinct drops an exception object seen more than once. With no failures both stay empty
        // and nothing is thrown.
        var flattened = new AggregateException(failures).Flatten();
        var distinct = flattened.InnerExceptions.Distinct<Exception>(ReferenceEqualityComparer.Instance).ToArray();
        // A lone failure is rethrown with its original stack trace, not wrapped; two or more
        // become one AggregateException.
        if (distinct.Length is 1)
        {
            ExceptionDispatchInfo.Throw(distinct[0]);
        }

        if (distinct.Length > 1)
        {
            throw new AggregateException(distinct);
        }
    }

    private async Task ObserveAsync(
        Task exit,
        TaskCompletionSource<Exception?> observed)
    {
        Exception? result = null;
        try
        {
            await exit.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // The exit failure is kept even when logging fails, so DisposeAsync still reports it.
            result = failure;

            try
            {
                LogExitFailure(logger, failure);
            }
            catch (Exception loggingFailure)
            {
                // This witness is the only place with both failures, so retain both.
                result = new AggregateException(failure, loggingFailure);
            }
        }

        // This is always reached, so every tracked task completes once its exit task settles.
        observed.TrySetResult(result);
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Claude CLI process {ProcessId} did not exit within {LimitSeconds} seconds of its input closing or SIGTERM; Connect is attempting SIGKILL on its process group.")]
    private static partial void LogForcedKill(ILogger logger, int processId, double limitSeconds);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "A Claude CLI process did not end cleanly in the background.")]
    private static partial void LogExitFailure(ILogger logger, Exception error);
}
