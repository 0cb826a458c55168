/*
 * Coordinates readiness and activation for one plugin generation. Begin starts at most one
 * CoreReadinessAttempt under the lock and stores the accepted context with its role state cleared.
 * Every later call must present a context that matches it. An optional admission action is
 * registered by SetAdmission, taken once by PrepareAdmissionAsync and run inside a readiness
 * invocation. Activate requires a Ready outcome and completes the task that WaitForActivationAsync
 * awaits.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Per-generation, all-or-nothing core admission and activation state.</summary>
internal sealed class PublishedCoreReadiness(
    PluginGenerationLifetime generation,
    PluginBinding<ICoreProviderReadiness> binding,
    ImmutableArray<string> roles)
{
    /// <summary>
    /// The gate guards started, initialContext, attempt and admission.
    /// </summary>
    private readonly object gate = new();
    private bool started;
    private CoreReadinessContext? initialContext;
    private CoreReadinessAttempt? attempt;
    private readonly TaskCompletionSource activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Func<ValueTask>? admission;

    internal CoreReadinessAttempt Begin(
        CoreReadinessContext context, TimeSpan? timeout = null, TimeProvider? time = null,
        CoreInitializationBudget? budget = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Roles must equal the generation's roles in the same order. A default array is rejected
        // before it is compared.
        if (context.OperationId == Guid.Empty || context.GenerationId != generation.GenerationId
            || context.ContextRevision < 0
            || context.Roles.IsDefault || !context.Roles.SequenceEqual(roles))
        {
            throw new ArgumentException("Readiness requires the exact generation, initial context and complete ordered role set.",
                nameof(context));
        }
        context = context with { RoleState = CoreRoleState.Freeze(context.RoleState, roles) };
        lock (gate)
        {
            // started never resets, so a second Begin throws even after a failed or timed-out
            // attempt.
            if (started) throw new InvalidOperationException("This generation already has a readiness attempt.");
            attempt = new(binding, context, timeout ?? CoreReadinessAttempt.DefaultTimeout,
                time ?? TimeProvider.System, budget, cancellationToken);
            // RequireContext never compares RoleState, so later callers may pass any role state.
            initialContext = context with { RoleState = ImmutableDictionary<string, System.Text.Json.JsonElement>.Empty };
            started = true;
            return attempt;
        }
    }

    /// <summary>Canceling stops only observation; readiness coordinator lifetime is separate.</summary>
    internal async Task WaitForActivationAsync(CoreReadinessContext context, CancellationToken cancellationToken)
    {
        lock (gate) RequireContext(context);
        // The wait ends on caller cancellation or when the generation's lifetime ends. Ending it
        // does not affect the readiness attempt.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
        await activated.Task.WaitAsync(waiting.Token).ConfigureAwait(false);
        // WaitAsync returns normally once activation has completed, even with a cancelled token,
        // so this makes cancellation win.
        waiting.Token.ThrowIfCancellationRequested();
        // Activation may have completed before the generation stopped accepting callbacks.
        if (!generation.CanReceiveCallbacks)
        {
            throw new InvalidOperationException("The core provider is no longer active.");
        }
    }

    internal void SetAdmission(CoreReadinessContext context, Func<ValueTask> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (gate)
        {
            RequireContext(context);
            // Only one admission action is allowed, and none after activation has completed.
            if (admission is not null || activated.Task.IsCompleted)
            {
                throw new InvalidOperationException("A generation registers one admission step before its activation.");
            }
            admission = action;
        }
    }

    internal async Task PrepareAdmissionAsync(CoreReadinessContext context)
    {
        Func<ValueTask>? action;
        lock (gate)
        {
            RequireContext(context);
            action = admission;
            // Clearing the action under the lock means concurrent callers run it at most once. Any
            // other caller returns immediately.
            admission = null;
        }
        if (action is null) return;
        // If the generation refuses a readiness invocation, the roles are reported as unavailable,
        // joined by commas.
        if (!generation.TryEnter(PluginInvocationKind.Readiness, out var invocation))
        {
            throw new CoreServiceUnavailableException(string.Join(",", context.Roles));
        }
        using (invocation)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                generation.Record(Serilog.Events.LogEventLevel.Error, "Admission",
                    "CoreServices", "Prepare",
                    "Failed", invocation.Id, 0, exception);
                // The original exception is wrapped with the comma-joined role list after it is
                // logged.
                throw new CoreServiceInvocationException(string.Join(",", context.Roles), exception);
            }
        }
    }

    internal void Activate(CoreReadinessContext context)
    {
        lock (gate)
        {
            RequireContext(context);
            // A successfully finished Completion implies that Result has already been set, so
            // reading Result.Result does not block.
            if (!generation.CanReceiveCallbacks || attempt?.Completion.IsCompletedSuccessfully != true
                || attempt.Result.Result.Outcome != CoreReadinessOutcome.Ready)
            {
                throw new InvalidOperationException("Core admission requires completed readiness and active generation ownership.");
            }
            // TrySetResult makes a repeated Activate harmless.
            activated.TrySetResult();
        }
    }

    private void RequireContext(CoreReadinessContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The check fails until Begin has stored a context, and it compares every identifying
        // field except RoleState.
        if (initialContext is not { } expected || context.OperationId != expected.OperationId
            || context.GenerationId != expected.GenerationId || context.ContextRevision != expected.ContextRevision
            || context.SessionId != expected.SessionId || context.ExecutionContextId != expected.ExecutionContextId
            || context.Roles.IsDefault || !context.Roles.SequenceEqual(expected.Roles))
        {
            throw new ArgumentException("Activation observation requires this generation's exact readiness context.",
                nameof(context));
        }
    }
}
