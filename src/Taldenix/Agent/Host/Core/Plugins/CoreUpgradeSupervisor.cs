/*
 * Accepts core upgrade submissions and runs each admitted one as a worker on the plugin runtime.
 * SubmitAsync takes a core lease from the host code upgrade gate and admits the request. With no
 * plan it returns at once; otherwise it starts a worker that owns the lease until the worker ends.
 * The worker advances the ledger through Validating, Preparing and WaitingForSafePoint, prepares
 * requested and recovery candidates, and runs execution. Any failure is recorded in the ledger and
 * returned as a failed result. Workers are kept by operation id under a lock so that
 * WaitForCompletionAsync can find them.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Plugin;
using Serilog;
using static System.Linq.Enumerable;
using static System.Linq.ImmutableArrayExtensions;
using static System.Runtime.InteropServices.ImmutableCollectionsMarshal;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreUpgradeSupervisor
{
    private readonly PluginRuntimeOperations runtime;
    private readonly CoreUpgradeAdmission admission;
    private readonly CoreUpgradePreparation preparation;
    private readonly CoreUpgradeExecution execution;
    private readonly CoreUpgradeLedger ledger;
    private readonly CoreCandidateEnablement enablement;
    private readonly HostCodeUpgradeGate upgradeGate;
    /// <summary>
    /// Message of the exception SubmitAsync throws when the gate refuses a core lease.
    /// </summary>
    internal const string HostUpgradePending =
        "A host upgrade is pending. Core modules can be replaced after it finishes.";
    /// <summary>
    /// Guards workers, which maps an operation id to its worker task; it is written in SubmitAsync
    /// and read in WaitForCompletionAsync.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Task<CoreUpgradeExecutionResult>> workers = [];

    public CoreUpgradeSupervisor(
        PluginRuntimeOperations runtime,
        CoreUpgradeAdmission admission,
        CoreUpgradePreparation preparation,
        CoreUpgradeExecution execution,
        CoreUpgradeLedger ledger,
        CoreCandidateEnablement enablement,
        HostCodeUpgradeGate upgradeGate)
    {
        this.runtime = runtime;
        this.admission = admission;
        this.preparation = preparation;
        this.execution = execution;
        this.ledger = ledger;
        this.enablement = enablement;
        this.upgradeGate = upgradeGate;
    }

    internal Task<CoreUpgradeOperation> SubmitAsync(
        PluginGenerationFactory factory,
        PluginHostedGeneration caller,
        Guid requestKey,
        ImmutableArray<CoreRoleCandidate> requested,
        ImmutableArray<CoreInitialContext> requestedContexts,
        ImmutableArray<CoreInitialContext> recoveryContexts,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Contexts are validated and copied before scheduling, so bad contexts throw directly from
        // SubmitAsync rather than through the returned task.
        requestedContexts = CopyContexts(requestedContexts);
        recoveryContexts = CopyContexts(recoveryContexts);
        return runtime.RunAsync(async stopping =>
        {
            Task<CoreUpgradeExecutionResult>? worker = null;
            IDisposable lease;
            if (!upgradeGate.TryEnterCore(out lease!))
            {
                throw new InvalidOperationException(HostUpgradePending);
            }

            // Every exit from here until StartWorker returns disposes the lease; after that, the
            // worker's using statement owns it.
            CoreUpgradeAdmissionResult submitted;
            try
            {
                submitted = await admission.AdmitAsync(caller, requestKey, requested, stopping)
                    .ConfigureAwait(false);
            }
            catch
            {
                lease.Dispose();
                throw;
            }

            var plan = submitted.Plan;
            // Without a plan, admission's operation is returned as is and no worker is started.
            if (plan is null)
            {
                lease.Dispose();
                return submitted.Operation;
            }

            try
            {
                worker = StartWorker(factory, submitted.Operation, plan, requestedContexts, recoveryContexts, lease);
            }
            catch (Exception error)
            {
                lease.Dispose();
                return (await RecordFailureAsync(submitted.Operation.OperationId, error)
                    .ConfigureAwait(false)).Operation;
            }

            lock (gate)
            {
                workers.Add(submitted.Operation.OperationId, worker);
            }

            // ObserveAsync is not awaited and only logs a faulted worker, so SubmitAsync returns
            // without waiting for the upgrade.
            _ = ObserveAsync(worker);
            return submitted.Operation;
        }, cancellationToken);
    }

    private Task<CoreUpgradeExecutionResult> StartWorker(
        PluginGenerationFactory factory,
        CoreUpgradeOperation operation,
        CoreUpgradeAdmissionPlan plan,
        ImmutableArray<CoreInitialContext> requestedContexts,
        ImmutableArray<CoreInitialContext> recoveryContexts,
        IDisposable lease)
    {
        // The worker is not tied to the caller's token. Its using statement disposes the lease
        // whether RunAsync returns or throws.
        return runtime.RunAsync(async stopping =>
        {
            using var hold = lease;
            return await RunAsync(factory, operation, plan, requestedContexts, recoveryContexts, stopping)
                .ConfigureAwait(false);
        }, CancellationToken.None);
    }

    internal Task<CoreUpgradeExecutionResult> WaitForCompletionAsync(
        Guid operationId,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // WaitAsync lets the caller's token cancel only the wait, not the worker. An unknown
            // id throws KeyNotFoundException.
            return workers.TryGetValue(operationId, out var worker)
                ? worker.WaitAsync(cancellationToken)
                : throw new KeyNotFoundException("This host supervisor has no worker for that receipt. Query durable status instead.");
        }
    }

    private async Task<CoreUpgradeExecutionResult> RunAsync(
        PluginGenerationFactory factory,
        CoreUpgradeOperation operation,
        CoreUpgradeAdmissionPlan plan,
        ImmutableArray<CoreInitialContext> requestedContexts,
        ImmutableArray<CoreInitialContext> recoveryContexts,
        CancellationToken stopping)
    {
        try
        {
            operation = await ledger.AdvanceAsync(
                operation.OperationId, CoreUpgradePhase.Validating, cancellationToken: stopping)
                .ConfigureAwait(false);
            var enabled = await enablement.ReadAsync(stopping).ConfigureAwait(false);
            // The enabled set is read once, and one recovery candidate is chosen for each affected
            // role from its ledger history. A role missing from the history throws here.
            var recovery = operation.AffectedRoles.Select((role) =>
                new CoreRoleCandidate(role, RecoveryCandidate(History(role), operation.Request.Requested, enabled)))
                .ToImmutableArray();
            operation = await ledger.AdvanceAsync(
                operation.OperationId, CoreUpgradePhase.Preparing, cancellationToken: stopping)
                .ConfigureAwait(false);
            await using var prepared = await preparation.PrepareAsync(
                operation.OperationId, plan, recovery, stopping).ConfigureAwait(false);
            // Contexts are first extended to cover dependents of the prepared candidates and then
            // frozen against them, separately for the requested and recovery sets.
            requestedContexts = CoreActivationExecutor.FreezeContexts(
                prepared.Requested,
                CoreActivationExecutor.CoverDependents(prepared.Requested, requestedContexts));
            recoveryContexts = CoreActivationExecutor.FreezeContexts(
                prepared.Recovery,
                CoreActivationExecutor.CoverDependents(prepared.Recovery, recoveryContexts));
            operation = await ledger.AdvanceAsync(
                operation.OperationId, CoreUpgradePhase.WaitingForSafePoint, cancellationToken: stopping)
                .ConfigureAwait(false);
            var result = await execution.ExecuteAsync(
                factory, prepared, requestedContexts, recoveryContexts).ConfigureAwait(false);
            // EndSwitch runs on both the success path and the failure path, using the outcome's
            // operation and readiness.
            ledger.EndSwitch(result.Operation, result.Ready);
            return result;
        }
        catch (Exception error)
        {
            // A preflight failure disables the failing candidate only when this plan introduced
            // it. A candidate already healthy for its role stays enabled.
            if (error is CorePreparationException { Candidate: { } failed }
                && Introduced(plan).Contains(failed))
            {
                await DisableFailedAsync(operation.OperationId, failed).ConfigureAwait(false);
            }

            var failure = await RecordFailureAsync(operation.OperationId, error).ConfigureAwait(false);
            ledger.EndSwitch(failure.Operation, failure.Ready);
            return failure;
        }
    }

    /// <summary>
    /// A binding counts as introduced when its candidate differs from the role's current Healthy
    /// provider. With role A healthy on X, A→X is excluded and A→Y yields Y. A role with no history
    /// compares null against the candidate, so that candidate counts as introduced.
    /// </summary>
    private CandidateKey[] Introduced(CoreUpgradeAdmissionPlan plan) => plan.Effective
        .Where((binding) => ledger.Current.Roles.SingleOrDefault((role) => role.RoleId == binding.RoleId)?.Healthy
            != binding.Candidate)
        .Select((binding) => binding.Candidate)
        .Distinct()
        .ToArray();

    /// <summary>
    /// Only IO, access, invalid-data and invalid-operation exceptions are logged and swallowed;
    /// other exception types propagate.
    /// </summary>
    private async Task DisableFailedAsync(Guid operationId, CandidateKey failed)
    {
        try
        {
            await enablement.DisableFailedAsync([failed], CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException)
        {
            Log.Warning("Core upgrade {OperationId} failed preflight but its candidate was not disabled {Cause}",
                operationId, ExceptionLogText.Cause(exception));
        }
    }

    internal async Task<CandidateKey> RecoveryCandidateAsync(
        string roleId,
        ImmutableArray<CoreRoleCandidate> requested,
        CancellationToken cancellationToken)
    {
        var enabled = await enablement.ReadAsync(cancellationToken).ConfigureAwait(false);
        return RecoveryCandidate(History(roleId), requested, enabled);
    }

    private CoreRoleHistory History(string role) =>
        ledger.Current.Roles.SingleOrDefault((item) => item.RoleId == role)
            ?? throw new InvalidOperationException("An affected core role has no retained healthy provider.");

    /// <summary>
    /// Let H be Healthy and P be Previous. If the request rebinds this role to H, the preferred
    /// candidate is P (or H when P is null); otherwise it is H, and the alternate is the other one.
    /// A disabled preferred candidate falls back to an enabled alternate. For example, a rebind to
    /// H with P null gives preferred H and no alternate, so a disabled H throws.
    /// </summary>
    internal static CandidateKey RecoveryCandidate(
        CoreRoleHistory history,
        ImmutableArray<CoreRoleCandidate> requested,
        Func<CandidateKey, bool> enabled)
    {
        var preferred = requested.Any((binding) => binding.RoleId == history.RoleId
            && binding.Candidate == history.Healthy)
            ? history.Previous ?? history.Healthy
            : history.Healthy;
        var alternate = preferred == history.Healthy ? history.Previous : history.Healthy;
        if (!enabled(preferred))
        {
            if (alternate is null || !enabled(alternate))
            {
                throw new InvalidOperationException("An affected core role has no enabled retained provider.");
            }

            return alternate;
        }

        return preferred;
    }

    private async Task<CoreUpgradeExecutionResult> RecordFailureAsync(Guid operationId, Exception error)
    {
        var current = await ledger.GetAsync(operationId).ConfigureAwait(false);
        // Whether compensation applies is derived from the phase the operation had reached when it
        // failed.
        var compensated = CoreUpgradeLedger.BeforeRetirement(current.Phase);
        // A preparation exception keeps its own message and names the failing candidate; any other
        // error gets a generic code with its cause appended.
        var diagnostic = error is CorePreparationException typed
            ? new CoreUpgradeDiagnostic(
                "core-upgrade-preflight-failed", typed.Message, compensated, typed.Candidate)
            : new CoreUpgradeDiagnostic(
                "core-supervisor-failed", "Core upgrade preparation or execution failed "
                + ExceptionLogText.Cause(error), compensated, null);
        current = await ledger.RecordFailureAsync(operationId, diagnostic).ConfigureAwait(false);
        // The result is never ready, carries the ledger's recorded diagnostic, and has an empty
        // activation store state.
        return new CoreUpgradeExecutionResult(
            false, current, [current.Diagnostic!], CoreActivationStoreState.Empty);
    }

    private static ImmutableArray<CoreInitialContext> CopyContexts(ImmutableArray<CoreInitialContext> contexts)
    {
        // The whole array is rejected if it is default or empty, has a null element, or has a
        // negative Revision; Revision 0 is accepted.
        if (contexts.IsDefaultOrEmpty || contexts.Any(
            (context) => context is null || context.Revision < 0))
        {
            throw new ArgumentException("A submission requires initialized provider contexts.", nameof(contexts));
        }

        return [.. contexts.Select((context) =>
        {
            // A null RoleState throws ArgumentNullException during the copy.
            ArgumentNullException.ThrowIfNull(context.RoleState);
            // The with-expression creates a new context whose role state is frozen over all of its
            // own keys.
            return context with { RoleState = CoreRoleState.Freeze(context.RoleState, context.RoleState.Keys) };
        })];
    }

    private static async Task ObserveAsync(Task<CoreUpgradeExecutionResult> worker)
    {
        try
        {
            await worker.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            Log.Error("Core upgrade worker could not record its outcome {Cause}", ExceptionLogText.Cause(error));
        }
    }
}
