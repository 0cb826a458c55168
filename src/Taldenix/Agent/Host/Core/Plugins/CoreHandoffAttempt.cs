/*
 * Runs one provider handoff as a background task. The task acquires a handoff lease, asks the
 * provider to capture state and publishes the outcome through Result. After a prepared capture it
 * waits for a decision to resume, retire or keep the provider suspended, then acts on that
 * decision. The constructor starts the task at once with execution context flow suppressed, so the
 * caller's ambient context does not flow into it. FinishAsync, PreserveSuspensionAsync and
 * DisposeAsync each offer a decision, where the first one set wins, and return Completion, which
 * faults with CoreHandoffReleaseException if the provider's release fails.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Prepared is true only when capture succeeded and neither the caller nor the lease lifetime was
/// cancelled by then; in that case State holds the frozen role state, and otherwise State is empty
/// and Failure carries a cause text.
/// </summary>
internal sealed record CoreHandoffResult(
    bool Prepared,
    ImmutableDictionary<string, JsonElement> State,
    string? Failure = null);

internal sealed class CoreHandoffAttempt : IAsyncDisposable
{
    private readonly Task completion;
    /// <summary>
    /// Set by the background task with the capture outcome; continuations run asynchronously, so
    /// awaiters do not run inline on the handoff task.
    /// </summary>
    private readonly TaskCompletionSource<CoreHandoffResult> result = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the choice of what happens after a prepared capture; only the first TrySetResult takes
    /// effect.
    /// </summary>
    private readonly TaskCompletionSource<Decision> decision = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal CoreHandoffAttempt(
        PluginBinding<ICoreProviderHandoff> binding,
        CoreHandoffContext context,
        CancellationToken cancellationToken)
    {
        // A token that is already cancelled fails the constructor before any background work
        // starts.
        cancellationToken.ThrowIfCancellationRequested();
        // Both branches run the same body and differ only in whether flow is suppressed here or
        // already was; calling SuppressFlow while flow is already suppressed throws, hence this
        // check.
        if (ExecutionContext.IsFlowSuppressed())
        {
            completion = Task.Run(async () => {
                // A null lease means the provider cannot take a handoff, so the result reports
                // ProviderUnavailable and the task ends without waiting for a decision.
                var lease = binding.Acquire(PluginInvocationKind.Handoff);
                try
                {
                    if (lease is null)
                    {
                        result.TrySetResult(new CoreHandoffResult(
                            false,
                            ImmutableDictionary<string, JsonElement>.Empty,
                            "ProviderUnavailable"));
                        return;
                    }
                    // The provider gets its own token source rather than the caller's token, so
                    // cancellation reaches it only through the watcher and only while capture is
                    // still running.
                    using var providerCancellation = new CancellationTokenSource();
                    var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var captured = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    void LogFailure(Exception error, string phase) => lease.Generation.Record(
                        LogEventLevel.Error,
                        "Handoff",
                        "CoreServices",
                        phase,
                        "Failed",
                        lease.InvocationId,
                        0d,
                        error);
                    // Waits for either capture to finish or a cancel signal; if capture has
                    // finished it does nothing, and otherwise it cancels the provider and logs,
                    // rather than throws, any error from cancelling.
                    async Task CancelOnCallerOrLifetimeAsync()
                    {
                        await Task.WhenAny(captured.Task, cancelled.Task).ConfigureAwait(false);
                        if (captured.Task.IsCompleted) return;
                        try { await providerCancellation.CancelAsync().ConfigureAwait(false); }
                        catch (Exception cancellationError) { LogFailure(cancellationError, "Cancel"); }
                    }
                    // Each registration only completes the cancelled signal, which the watcher
                    // then turns into a provider cancel.
                    using var callerRegistration = cancellationToken.Register(() => cancelled.TrySetResult());
                    using var lifetimeRegistration = lease.Lifetime.Register(() => cancelled.TrySetResult());
                    var watcher = CancelOnCallerOrLifetimeAsync();
                    var ready = false;
                    ImmutableDictionary<string, JsonElement> state;
                    try
                    {
                        state = await lease.Handler
                            .CaptureAsync(context, providerCancellation.Token)
                            .ConfigureAwait(false);
                        state = CoreRoleState.Freeze(state, context.Roles);
                        // Cancellation arriving after the provider has returned still sends the
                        // attempt to the catch block, so a cancelled handoff is never reported as
                        // prepared.
                        cancellationToken.ThrowIfCancellationRequested();
                        lease.Lifetime.ThrowIfCancellationRequested();
                        ready = true;
                        result.TrySetResult(new CoreHandoffResult(true, state));
                    }
                    catch (Exception error)
                    {
                        // Any capture failure, including cancellation, is logged and reported with
                        // an empty state; because ready stays false, the task then resumes the
                        // provider without waiting for a decision.
                        LogFailure(error, "Capture");
                        result.TrySetResult(new CoreHandoffResult(
                            false,
                            ImmutableDictionary<string, JsonElement>.Empty,
                            ExceptionLogText.Cause(error)));
                    }
                    finally
                    {
                        // Completing captured lets the watcher return, and awaiting the watcher
                        // ensures that any cancel already in progress has finished before the
                        // decision step.
                        captured.TrySetResult();
                        await watcher.ConfigureAwait(false);
                    }
                    // After a prepared capture the task blocks until FinishAsync,
                    // PreserveSuspensionAsync or DisposeAsync sets a decision; a failed capture
                    // goes straight to Resume.
                    var chosen = ready ? await decision.Task.ConfigureAwait(false) : Decision.Resume;
                    // KeepSuspended returns without calling ReleaseAsync, but the finally block
                    // still disposes the lease.
                    if (chosen == Decision.KeepSuspended) return;
                    // Retire marks the generation before release, and ReleaseAsync then receives
                    // true.
                    if (chosen == Decision.Retire) lease.Generation.MarkReleasedForRetirement();
                    try
                    {
                        await lease.Handler.ReleaseAsync(chosen == Decision.Retire).ConfigureAwait(false);
                    }
                    catch (Exception releaseError)
                    {
                        LogFailure(releaseError, "Release");
                        // A release failure faults Completion with the generation id, and every
                        // decision method hands that task back to its caller.
                        throw new CoreHandoffReleaseException(context.GenerationId, ExceptionLogText.Cause(releaseError));
                    }
                }
                finally
                {
                    // The null-conditional is needed because Acquire may return null.
                    lease?.Dispose();
                }
            }, CancellationToken.None);
        }
        else
        {
            // Flow is suppressed only while Task.Run captures the context; the body below repeats
            // the branch above.
            using (ExecutionContext.SuppressFlow())
            {
                completion = Task.Run(async () => {
                    var lease = binding.Acquire(PluginInvocationKind.Handoff);
                    try
                    {
                        if (lease is null)
                        {
                            result.TrySetResult(new CoreHandoffResult(
                                false,
                                ImmutableDictionary<string, JsonElement>.Empty,
                                "ProviderUnavailable"));
                            return;
                        }
                        using var providerCancellation = new CancellationTokenSource();
                        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var captured = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        void LogFailure(Exception error, string phase) => lease.Generation.Record(
                            LogEventLevel.Error,
                            "Handoff",
                            "CoreServices",
                            phase,
                            "Failed",
                            lease.InvocationId,
                            0d,
                            error);
                        async Task CancelOnCallerOrLifetimeAsync()
                        {
                            await Task.WhenAny(captured.Task, cancelled.Task).ConfigureAwait(false);
                            if (captured.Task.IsCompleted) return;
                            try { await providerCancellation.CancelAsync().ConfigureAwait(false); }
                            catch (Exception cancellationError) { LogFailure(cancellationError, "Cancel"); }
                        }
                        using var callerRegistration = cancellationToken.Register(() => cancelled.TrySetResult());
                        using var lifetimeRegistration = lease.Lifetime.Register(() => cancelled.TrySetResult());
                        var watcher = CancelOnCallerOrLifetimeAsync();
                        var ready = false;
                        ImmutableDictionary<string, JsonElement> state;
                        try
                        {
                            state = await lease.Handler
                                .CaptureAsync(context, providerCancellation.Token)
                                .ConfigureAwait(false);
                            state = CoreRoleState.Freeze(state, context.Roles);
                            cancellationToken.ThrowIfCancellationRequested();
                            lease.Lifetime.ThrowIfCancellationRequested();
                            ready = true;
                            result.TrySetResult(new CoreHandoffResult(true, state));
                        }
                        catch (Exception error)
                        {
                            LogFailure(error, "Capture");
                            result.TrySetResult(new CoreHandoffResult(
                                false,
                                ImmutableDictionary<string, JsonElement>.Empty,
                                ExceptionLogText.Cause(error)));
                        }
                        finally
                        {
                            captured.TrySetResult();
                            await watcher.ConfigureAwait(false);
                        }
                        var chosen = ready ? await decision.Task.ConfigureAwait(false) : Decision.Resume;
                        if (chosen == Decision.KeepSuspended) return;
                        if (chosen == Decision.Retire) lease.Generation.MarkReleasedForRetirement();
                        try
                        {
                            await lease.Handler.ReleaseAsync(chosen == Decision.Retire).ConfigureAwait(false);
                        }
                        catch (Exception releaseError)
                        {
                            LogFailure(releaseError, "Release");
                            throw new CoreHandoffReleaseException(context.GenerationId, ExceptionLogText.Cause(releaseError));
                        }
                    }
                    finally
                    {
                        lease?.Dispose();
                    }
                }, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Result completes once capture has an outcome, while Completion also covers the decision and
    /// the release that follow it.
    /// </summary>
    internal Task<CoreHandoffResult> Result => result.Task;
    internal Task Completion => completion;

    /// <summary>
    /// Retiring requires a prepared capture, but resuming does not. If a decision is already set,
    /// the call passes only when it matches: FinishAsync(false) after DisposeAsync is accepted,
    /// while FinishAsync(true) after it throws, because the stored Resume differs from Retire.
    /// </summary>
    internal Task FinishAsync(bool retiring)
    {
        if (retiring)
        {
            if (!result.Task.IsCompletedSuccessfully || !result.Task.Result.Prepared)
                throw new InvalidOperationException("Retirement requires a completed handoff capture.");
        }
        var proposed = retiring ? Decision.Retire : Decision.Resume;
        if (!decision.TrySetResult(proposed) && decision.Task.Result != proposed)
            throw new InvalidOperationException("The handoff already has a different completion decision.");
        return completion;
    }

    /// <summary>
    /// Valid only after a prepared capture; if another decision is already set, this call leaves it
    /// unchanged and just returns Completion.
    /// </summary>
    internal Task PreserveSuspensionAsync()
    {
        if (!result.Task.IsCompletedSuccessfully || !result.Task.Result.Prepared)
            throw new InvalidOperationException("Only a captured suspension can be preserved.");
        decision.TrySetResult(Decision.KeepSuspended);
        return completion;
    }

    /// <summary>
    /// Sets Resume if no decision exists yet, so the background task is not left waiting, then
    /// awaits its completion, which rethrows a release failure.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        decision.TrySetResult(Decision.Resume);
        return new ValueTask(completion);
    }

    private enum Decision { Resume, Retire, KeepSuspended }
}

/// <summary>
/// Carries the id of the generation whose provider failed to release, with the cause text as the
/// message.
/// </summary>
internal sealed class CoreHandoffReleaseException(Guid generationId, string reason)
    : InvalidOperationException(reason)
{
    internal Guid GenerationId { get; } = generationId;
}
