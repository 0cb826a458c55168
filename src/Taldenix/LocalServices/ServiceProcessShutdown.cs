/*
 * Runs named cleanup stages in order and reports which completed and which failed. Every stage
 * receives one token that cancels after the graceful drain deadline. A background watchdog thread
 * polls elapsed time and exits the process with WatchdogExitCode once the shutdown deadline
 * passes, even if a stage hangs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

public sealed record ServiceCleanupStage(string Name, Func<CancellationToken, Task> Run);

public sealed record ServiceCleanupFailure(string Stage, Exception Error);

public sealed record ServiceCleanupReport(IReadOnlyList<string> CompletedStages, IReadOnlyList<ServiceCleanupFailure> Failures) {
    /// <summary>
    /// An empty stage list gives an empty report that counts as succeeded.
    /// </summary>
    public bool Succeeded => Failures.Count == 0;
}

public static class ServiceProcessShutdown {
    public const int WatchdogExitCode = 70;

    public static async Task<ServiceCleanupReport> RunAsync(IReadOnlyList<ServiceCleanupStage> stages, TimeProvider? timeProvider = null) {
        ArgumentNullException.ThrowIfNull(stages);
        ServiceCleanupStage[] ordered = [.. stages];
        // Rejects null stages, blank names, missing handlers and names repeated under ordinal
        // comparison. The list is copied first, so later changes to the caller's list do not
        // affect the run.
        if (ordered.Any(stage => stage is null || string.IsNullOrWhiteSpace(stage.Name) || stage.Run is null) || ordered.Select(stage => stage.Name).Distinct(StringComparer.Ordinal).Count() != ordered.Length) {
            throw new ArgumentException("Cleanup stages require distinct names and handlers.", nameof(stages));
        }
        TimeProvider time = timeProvider ?? TimeProvider.System;
        long started = time.GetTimestamp();
        using ManualResetEventSlim stopped = new();
        using CancellationTokenSource grace = new(ServiceProtocol.GracefulDrainDeadline, time);
        Thread watchdog = new(() => {
            // The deadline is checked every 25 milliseconds until the stopped event is set.
            while (!stopped.Wait(TimeSpan.FromMilliseconds(25))) {
                if (time.GetElapsedTime(started) >= ServiceProtocol.ShutdownDeadline) {
                    Environment.Exit(WatchdogExitCode);
                }
            }
        }) { IsBackground = true, Name = "local-service-shutdown-watchdog" };
        watchdog.Start();
        try {
            List<string> completed = [];
            List<ServiceCleanupFailure> failures = [];
            foreach (ServiceCleanupStage stage in ordered) {
                try {
                    await stage.Run(grace.Token).ConfigureAwait(false);
                    completed.Add(stage.Name);
                } catch (Exception exception) {
                    failures.Add(new(stage.Name, exception));
                }
            }
            // This check catches an overrun that falls between two watchdog polls.
            if (time.GetElapsedTime(started) >= ServiceProtocol.ShutdownDeadline) {
                Environment.Exit(WatchdogExitCode);
            }
            return new(completed.AsReadOnly(), failures.AsReadOnly());
        } finally {
            stopped.Set();
            // The watchdog is joined here, before the event and token source are disposed at the
            // end of the method.
            watchdog.Join();
        }
    }
}
