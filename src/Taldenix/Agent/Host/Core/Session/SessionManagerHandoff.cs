/*
 * Drives a sessions provider through readiness, activation, handoff capture, release and shutdown
 * around one SessionManager and its SessionsPublication. Register must run first.
 * WaitUntilReadyAsync then loads the manager suspended, starts publication, builds a scheduling
 * gate from the inference and plugin startup waits, and hands ActivateAsync to the registration to
 * run before admission. Activation lifts that suspension, restoring the last session and reopening
 * scheduling once the gate completes, possibly in the background. CaptureAsync later suspends work
 * again for a handoff, and ReleaseAsync either retires that suspension or resumes work.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Serilog;
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Session;

sealed internal class SessionManagerHandoff(
    SessionManager manager,
    SessionsPublication publication,
    string roleId,
    IInferenceView? inference = null,
    SessionsInferenceSource? inferenceSource = null,
    Task? pluginStartup = null) : ICoreProviderHandoff, ICoreProviderReadiness, IAsyncDisposable
{
    readonly SessionManager manager = manager;
    readonly SessionsPublication publication = publication;
    readonly string roleId = roleId;
    readonly IInferenceView? inference = inference;
    readonly SessionsInferenceSource? inferenceSource = inferenceSource;
    readonly Task? pluginStartup = pluginStartup;
    /// <summary>
    /// The work suspension in force, set by the suspended load in readiness or by CaptureAsync;
    /// activation, ReleaseAsync and DisposeAsync clear it.
    /// </summary>
    SessionManager.WorkSuspension? suspension;
    bool disposed;
    CoreServiceRegistration? registration;
    /// <summary>
    /// Completed by ActivateAsync and cancelled by DisposeAsync; continuations run asynchronously,
    /// so awaiters do not resume inline inside those calls.
    /// </summary>
    readonly TaskCompletionSource activated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool initializationStarted;
    /// <summary>
    /// True from readiness until ActivateAsync finishes; during that window ReleaseAsync refuses to
    /// touch the initial suspension.
    /// </summary>
    bool awaitingActivation;
    /// <summary>
    /// Cancelled on disposal to end the gate waits, the serving wait and session restore.
    /// </summary>
    readonly CancellationTokenSource stopping = new();
    Task? serving;
    Task? inferenceActive;
    /// <summary>
    /// Starts completed, so activation finds nothing to wait on if readiness adds no gates.
    /// </summary>
    Task schedulingGate = Task.CompletedTask;
    /// <summary>
    /// Background completion of activation when the gate was still pending; CaptureAsync and
    /// DisposeAsync wait on it.
    /// </summary>
    Task? resumption;

    internal Task Activation
    {
        get
        {
            // Available only after readiness has begun, so no caller waits on an activation that
            // nothing has been set up to trigger.
            if (!initializationStarted) throw new InvalidOperationException("Sessions readiness has not completed.");
            return activated.Task;
        }
    }

    internal void Register(CoreServiceRegistration registration)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(registration);
        // Registration happens once; the field is stored last, so a throwing register call leaves
        // it null.
        if (this.registration is not null) throw new InvalidOperationException("Sessions lifecycle is already registered.");
        registration.RegisterReadiness(this);
        registration.RegisterHandoff(this);
        this.registration = registration;
    }

    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var registration = this.registration ?? throw new InvalidOperationException("Sessions lifecycle has not registered.");
        ArgumentNullException.ThrowIfNull(context);
        // The context must carry non-empty ids, a role list of exactly roleId, and role state
        // keyed by nothing but roleId.
        if (context.OperationId == Guid.Empty || context.GenerationId == Guid.Empty
            || context.Roles.IsDefault || !context.Roles.SequenceEqual([roleId])
            || context.RoleState.Keys.Any(role => !string.Equals(role, roleId, StringComparison.Ordinal)))
            throw new ArgumentException("Sessions readiness requires its provider identity and exact role.", nameof(context));
        // The flag is set before any await, so a second call fails even if the first one threw
        // partway.
        if (initializationStarted || suspension is not null) throw new InvalidOperationException("Sessions readiness can initialize only once.");

        initializationStarted = true;
        suspension = await manager.LoadSuspendedAsync(cancellationToken).ConfigureAwait(false);
        await publication.StartAsync(cancellationToken).ConfigureAwait(false);
        if (inference is not null && inferenceSource is not null)
            inferenceActive = inference.WaitForActiveAsync(inferenceSource.Generation, stopping.Token);
        // Example: with inference and its source given and no plugin startup, the gate is the
        // single inference wait. With neither, Task.WhenAll over an empty list is already complete
        // and ActivateAsync finishes inline.
        var gates = new List<Task>();
        if (inferenceActive is not null) gates.Add(inferenceActive);
        if (pluginStartup is not null) gates.Add(pluginStartup.WaitAsync(stopping.Token));
        schedulingGate = Task.WhenAll(gates);
        awaitingActivation = true;
        // Activation runs through the registration before admission, while the serving task
        // separately waits for the registration's activated signal.
        registration.RunBeforeAdmission(context, ActivateAsync);
        serving = ServeWhenActivatedAsync(registration, context);
    }

    async Task ServeWhenActivatedAsync(CoreServiceRegistration registration, CoreReadinessContext context)
    {
        try
        {
            // Serving and availability are published only after inference reports active.
            // Cancellation is swallowed so DisposeAsync can await this task without it throwing.
            await registration.RunWhenActivatedAsync(context, async () =>
            {
                if (inferenceActive is { } active) await active.ConfigureAwait(false);
                publication.PublishServing();
                publication.PublishAvailability(true);
            }, stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    async ValueTask ActivateAsync()
    {
        // Readiness must have produced the suspension; a second activation finds it cleared and
        // throws.
        var held = suspension ?? throw new InvalidOperationException("Sessions activation requires its initialized suspension.");
        // When the gate is still pending, scheduling is held on it and completion continues in the
        // background, so activation returns once commands are released rather than after inference
        // or plugins finish.
        if (!schedulingGate.IsCompleted)
        {
            held.HoldSchedulingUntil(schedulingGate);
            resumption = CompleteActivationAsync(held);
            await held.CommandsReleased.ConfigureAwait(false);
        }
        else
        {
            await CompleteActivationAsync(held).ConfigureAwait(false);
        }
        // Clearing these lets CaptureAsync and ReleaseAsync proceed, and the activated result
        // releases their waits.
        suspension = null;
        awaitingActivation = false;
        manager.CompleteActivation();
        activated.TrySetResult();
    }

    async Task CompleteActivationAsync(SessionManager.WorkSuspension held)
    {
        // The suspension is disposed first; restoring the last session and opening scheduling come
        // only after the gate completes.
        await held.DisposeAsync().ConfigureAwait(false);
        await schedulingGate.ConfigureAwait(false);
        await manager.RestoreLastSessionAsync(stopping.Token).ConfigureAwait(false);
        await manager.ActivateSchedulingAsync().ConfigureAwait(false);
    }

    public async ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Capture waits for activation and any background resumption, so a suspension still set
        // afterwards means an earlier capture was never released.
        if (initializationStarted) await activated.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (resumption is not null) await resumption.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (suspension is not null) throw new InvalidOperationException("Sessions already has a captured handoff.");
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        if (context.OperationId == Guid.Empty || context.GenerationId == Guid.Empty
            || context.Roles.IsDefault || !context.Roles.SequenceEqual([roleId]))
            throw new ArgumentException("Sessions handoff requires its provider identity and exact role.", nameof(context));
        // Unavailability is published before work is prepared and suspended; the suspension is
        // kept for ReleaseAsync, and the returned state is always empty.
        publication.PublishAvailability(false);
        await manager.PrepareForHandoffAsync(cancellationToken).ConfigureAwait(false);
        suspension = await manager.SuspendWorkAsync(cancellationToken).ConfigureAwait(false);
        await suspension.ValidateRunCompletionAsync(cancellationToken).ConfigureAwait(false);
        return ImmutableDictionary<string, JsonElement>.Empty;
    }

    public async ValueTask ReleaseAsync(bool retiring)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (awaitingActivation)
            throw new InvalidOperationException("Only activation or Stop may release the initialized Sessions suspension.");

        // Retiring hands the suspended work off for replacement and never resumes it; otherwise
        // the manager resumes, scheduling reopens and availability is republished.
        if (retiring)
        {
            if (suspension is { } held)
            {
                await held.RetireForReplacementAsync(CancellationToken.None).ConfigureAwait(false);
                await held.DisposeAsync().ConfigureAwait(false);
            }
        }
        else
        {
            await manager.PrepareHandoffResumptionAsync().ConfigureAwait(false);
            if (suspension is { } held) await held.DisposeAsync().ConfigureAwait(false);
            await manager.ActivateSchedulingAsync().ConfigureAwait(false);
            publication.PublishAvailability(true);
        }
        suspension = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        // Cancelling the activated source ends any Activation or CaptureAsync waiter; cancelling
        // stopping then ends the gate waits and the serving task.
        activated.TrySetCanceled();
        await stopping.CancelAsync().ConfigureAwait(false);
        if (serving is not null) await serving.ConfigureAwait(false);
        serving = null;
        // Background resumption failures are logged rather than rethrown, except
        // ObjectDisposedException, which propagates out of disposal.
        if (resumption is { } operation)
        {
            try
            {
                await operation.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not ObjectDisposedException)
            {
                Log.Warning("Sessions scheduling did not reopen after activation ({ErrorDetails})", LiveDiagnostics.ExceptionText(exception));
            }
        }
        resumption = null;
        await publication.DisposeAsync().ConfigureAwait(false);
        // A replacement candidate that was never published is discarded; any other manager is shut
        // down without cancellation.
        if (manager.IsUnpublishedCoreCandidate)
            await manager.DiscardReplacementAsync().ConfigureAwait(false);
        else
            await manager.ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
        if (suspension is { } held) await held.DisposeAsync().ConfigureAwait(false);
        suspension = null;
        stopping.Dispose();
        // Set last, so an exception during cleanup leaves the flag false and a later call runs
        // disposal again.
        disposed = true;
    }
}
