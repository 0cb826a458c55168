/*
 * Runs one readiness wait on a background task that the constructor starts, and publishes a single
 * CoreReadinessResult through Result. InitializeAsync acquires a readiness lease, calls the
 * handler's WaitUntilReadyAsync and classifies how it ended. A nested watcher races the handler
 * against the budget's expiration and against caller or generation cancellation, and can complete
 * the result early and cancel the handler's token. Both paths complete through TrySetResult, so
 * the first classification wins. The budget is disposed here only when it was created here.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Observable single-generation readiness coordinator.</summary>
internal sealed class CoreReadinessAttempt
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    private readonly CoreInitializationBudget budget;
    internal TimeSpan RemainingInitializationBudget => budget.Remaining;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Result from running inline on the watcher
    /// or handler thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource<CoreReadinessResult> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal CoreReadinessAttempt(
        PluginBinding<ICoreProviderReadiness> binding,
        CoreReadinessContext context,
        TimeSpan timeout,
        TimeProvider time,
        CoreInitializationBudget? budget,
        CancellationToken cancellationToken)
    {
        // This accepts values above zero and at most uint.MaxValue − 1 milliseconds, about 49.7
        // days, the largest finite timer due time.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMilliseconds(uint.MaxValue - 1L))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        // A token that is already cancelled throws here, before any budget or task exists.
        cancellationToken.ThrowIfCancellationRequested();
        // A budget passed in by the caller is only read here. Without one, a budget is built from
        // timeout and time and disposed on every exit path of InitializeAsync.
        this.budget = budget ?? new(timeout, time);

        // SuppressFlow throws when flow is already suppressed, hence the branch. Either way the
        // background task does not inherit the caller's AsyncLocal values.
        if (ExecutionContext.IsFlowSuppressed())
        {
            Completion = Task.Run(InitializeAsync, CancellationToken.None);
        }
        else using (ExecutionContext.SuppressFlow())
        {
            Completion = Task.Run(InitializeAsync, CancellationToken.None);
        }

        async Task InitializeAsync()
        {
            // A shared budget can already have run out before the handler is ever called.
            if (this.budget.HasExpired)
            {
                Complete(CoreReadinessOutcome.TimedOut);
                // This checks the constructor parameter, not the field, so only a self-created
                // budget is disposed.
                if (budget is null) await this.budget.DisposeAsync().ConfigureAwait(false);
                return;
            }
            using var lease = binding.Acquire(PluginInvocationKind.Readiness);
            // A null lease is reported as Unavailable, and the handler is never called.
            if (lease is null)
            {
                Complete(CoreReadinessOutcome.Unavailable);
                if (budget is null) await this.budget.DisposeAsync().ConfigureAwait(false);
                return;
            }
            // Only the watcher cancels this source, so the handler's token trips on the deadline,
            // on caller cancellation or when the generation stops.
            using var linked = new CancellationTokenSource();
            var deadline = this.budget.Expiration;
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // These registrations turn token cancellation into a task the watcher can race.
            using var callerCancellation = cancellationToken.Register(() => cancelled.TrySetResult());
            var generationStopping = lease.Lifetime;
            using var generationCancellation = generationStopping.Register(() => cancelled.TrySetResult());
            // The watcher starts before the handler runs. A handler that ignores its token still
            // yields TimedOut or Cancelled on time.
            var watch = WatchAsync();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                lease.Lifetime.ThrowIfCancellationRequested();
                linked.Token.ThrowIfCancellationRequested();
                await lease.Handler.WaitUntilReadyAsync(context, linked.Token).ConfigureAwait(false);
                // The checks run in order: expiry, then any cancellation, then a fenced or
                // self-disabled generation, and only then Ready.
                Complete(this.budget.HasExpired ? CoreReadinessOutcome.TimedOut
                    : linked.IsCancellationRequested || cancellationToken.IsCancellationRequested
                    || lease.Lifetime.IsCancellationRequested
                        ? CoreReadinessOutcome.Cancelled
                        : lease.Generation.IsFenced || lease.Generation.SelfDisableReason is not null
                            ? CoreReadinessOutcome.Unavailable
                            : CoreReadinessOutcome.Ready);
            }
            catch (OperationCanceledException)
                when (linked.IsCancellationRequested || cancellationToken.IsCancellationRequested
                    || lease.Lifetime.IsCancellationRequested)
            {
                // A cancellation exception counts as cancellation only if one of the three tokens
                // tripped. Otherwise the general catch reports it as Failed.
                Complete(this.budget.HasExpired ? CoreReadinessOutcome.TimedOut : CoreReadinessOutcome.Cancelled);
            }
            catch (Exception exception)
            {
                lease.Generation.Record(Serilog.Events.LogEventLevel.Error, "Readiness",
                    "CoreServices", "Initialize",
                    "Failed", lease.InvocationId, 0, exception);
                Complete(CoreReadinessOutcome.Failed, ExceptionLogText.Cause(exception));
            }
            finally
            {
                // Setting finished lets the watcher return without overriding the result. Awaiting
                // it means the watcher is done with linked before the using declarations dispose
                // linked.
                finished.TrySetResult();
                await watch.ConfigureAwait(false);
                if (budget is null) await this.budget.DisposeAsync().ConfigureAwait(false);
            }

            async Task WatchAsync()
            {
                Task[] tasks = [finished.Task, deadline, cancelled.Task];
                await Task.WhenAny(tasks).ConfigureAwait(false);
                if (finished.Task.IsCompleted) return;
                Complete(this.budget.HasExpired ? CoreReadinessOutcome.TimedOut : CoreReadinessOutcome.Cancelled);
                try { await linked.CancelAsync().ConfigureAwait(false); }
                catch (Exception exception)
                {
                    lease.Generation.Record(Serilog.Events.LogEventLevel.Error, "Readiness",
                        "CoreServices", "Cancel",
                        "Failed", lease.InvocationId, 0, exception);
                }
            }
            // Only the first call sets the result, and later calls are ignored.
            void Complete(CoreReadinessOutcome outcome, string? failure = null) => result.TrySetResult(
                new(context.OperationId, context.GenerationId, context.ContextRevision, outcome, failure));
        }
    }
    /// <summary>
    /// Result can complete before Completion when the watcher fires while the handler is still
    /// running.
    /// </summary>
    internal Task<CoreReadinessResult> Result => result.Task;
    /// <summary>Observes tear-off termination without relying only on cooperative cancellation.</summary>
    internal Task Completion { get; }
}
