/*
 * Runs one core upgrade from the safe-point handoff through retirement, activation and any
 * fallback, and returns a single result that records readiness and every diagnostic gathered on
 * the way. The outer ExecuteAsync freezes the activation contexts, claims the prepared upgrade and
 * hands the local ExecuteAsync to the plugin runtime, which supplies the stopping token. The local
 * ExecuteAsync captures the handoff, optionally pauses navigation to carry the selection, exports
 * the journal and then calls CancelRetireActivateAsync. That function tries the requested
 * providers, then a committed-writer restart, a checkpoint retry on the last good providers, or a
 * cold start without the checkpoint. The local functions share storeState, ownedSnapshots and the
 * context arrays, and they re-read the ledger through Operation() after each phase change.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Runs one whole-core transaction: handoff, safe-point retirement, activation, retry,
/// and completion.
/// </summary>
public sealed class CoreUpgradeExecution(PluginRuntimeOperations runtime,
    CoreUpgradeRetirement retirement,
    CoreActivationExecutor activation,
    CoreMemoryStoreVersions memoryVersions,
    CoreUpgradeLedger ledger,
    CoreDataJournal journal,
    CoreServiceRouter? services,
    PluginPublicationState publication,
    CoreNavigationFence navigation,
    ICoreSessions? sessions,
    ISessionsView? published,
    CoreCandidateEnablement? enablement)
{
    internal async Task<CoreUpgradeExecutionResult> ExecuteAsync(
        PluginGenerationFactory factory,
        PreparedCoreUpgrade prepared,
        ImmutableArray<CoreInitialContext> requestedContexts,
        ImmutableArray<CoreInitialContext> recoveryContexts)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(prepared);
        // Accumulates the store schema state reported by each activation attempt, so that later
        // recovery decisions see every schema that has already moved; it starts Empty because no
        // attempt has run yet.
        var storeState = CoreActivationStoreState.Empty;
        // Filled by PerformHandoffAsync with the owned stores captured before retirement, and used
        // as the base state for each later activation attempt.
        var ownedSnapshots = CoreActivationStoreState.Empty;
        requestedContexts = CoreActivationExecutor.FreezeContexts(prepared.Requested, requestedContexts);
        // Cold contexts must be frozen from the caller's recovery contexts before the next line
        // overwrites recoveryContexts; if the two lines were swapped, the cold contexts would be
        // built from the already frozen recovery set.
        var coldContexts = CoreActivationExecutor.FreezeContexts(prepared.ColdRecovery, recoveryContexts);
        recoveryContexts = CoreActivationExecutor.FreezeContexts(prepared.Recovery, recoveryContexts);
        // The claim happens before scheduling, so the catch below must undo it with
        // FinishExecution and DisposeAsync when RunAsync throws before returning a task.
        prepared.ClaimExecution();
        Task<CoreUpgradeExecutionResult> operation;
        try
        {
            // This passes the local ExecuteAsync, not this method, and the runtime supplies its
            // token; CancellationToken.None means the caller has no way to cancel the scheduling
            // itself.
            operation = runtime.RunAsync(ExecuteAsync, CancellationToken.None);
        }
        catch
        {
            prepared.FinishExecution();
            await prepared.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The await sits outside the try, so failures inside the operation skip that catch; the
        // local function's own finally does the cleanup for them.
        return await operation.ConfigureAwait(false);

        async Task<CoreUpgradeExecutionResult> ExecuteAsync(CancellationToken stopping)
        {
            CoreUpgradeExecutionResult result;
            try
            {
                var handoff = new CoreUpgradeHandoff(prepared, publication);
                CoreUpgradeDiagnostic? failure = null;
                CoreUpgradeExecutionResult? completed = null;
                // Holds the navigation pause taken below; it is released only after the result has
                // been computed at the end of this block, so navigation stays paused through
                // retirement, activation and failure recording.
                IDisposable? paused = null;
                try
                {
                    // Throws unless the ledger phase is still WaitingForSafePoint, so no handoff
                    // is captured for an operation that has moved past its safe point.
                    await PerformHandoffAsync(handoff, stopping).ConfigureAwait(false);
                    // Pause navigation for the handoff and carry the current selection
                    // to the contexts of the providers that present it.
                    if (prepared.Requested.Effective.Concat(prepared.Recovery.Effective)
                        .Any(binding => ConversationRole.IsSelectionRole(binding.RoleId)))
                    {
                        paused = await navigation.EnterAsync(stopping).ConfigureAwait(false);
                        // When `core.sessions` itself is being replaced, the published
                        // selection is read instead of asking the sessions service.
                        var affected = Operation().AffectedRoles;
                        // Only one of the two sources is dereferenced in each branch: published
                        // when core.sessions is affected, and sessions otherwise.
                        Guid? selected = affected.Contains("core.sessions")
                            ? published!.Navigation.SelectedSessionId
                            : (await sessions!.GetSelectionAsync(stopping).ConfigureAwait(false)).Session?.Id;
                        // Each of the three context sets gets the same selection, but
                        // WithSelection changes only the contexts of candidates bound to
                        // core.navigation or core.conversation.
                        requestedContexts = WithSelection(prepared.Requested, requestedContexts, selected);
                        recoveryContexts = WithSelection(prepared.Recovery, recoveryContexts, selected);
                        coldContexts = WithSelection(prepared.ColdRecovery, coldContexts, selected);
                    }
                    // The handoff is applied after the selection so that it builds on the selected
                    // contexts; the cold contexts are left without it, since the cold start runs
                    // the last good providers without the checkpoint.
                    requestedContexts = handoff.Apply(prepared.Requested, requestedContexts);
                    recoveryContexts = handoff.Apply(prepared.Recovery, recoveryContexts);
                    // The ledger step is advanced before the export starts, so an export failure
                    // is recorded against the export step.
                    ledger.SwitchStep(prepared.Requested.OperationId, CoreSwitchStep.ExportHandoff);
                    // Only the switches that memoryVersions marks as needing a handoff are
                    // exported, tagged with the requested operation id.
                    await journal.ExportAsync(
                        [.. CoreDataJournal.Switches(prepared, publication.Current)
                            .Where(change => memoryVersions.RequiresHandoff(change, prepared))],
                        stopping,
                        prepared.Requested.OperationId).ConfigureAwait(false);
                    // completed is set only when the whole sequence ran without throwing;
                    // CancelRetireActivateAsync reports its own failures through the result rather
                    // than by throwing.
                    completed = await CancelRetireActivateAsync(handoff, stopping).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // The phase is read at the moment of the failure; once retirement has begun,
                    // the old core may be gone, so service calls are quarantined and the handoff
                    // keeps its suspensions instead of releasing them.
                    var beforeRetirement = CoreUpgradeLedger.BeforeRetirement(Operation().Phase);
                    if (!beforeRetirement)
                    {
                        prepared.Quarantine();
                        handoff.PreserveSuspensions();
                    }
                    // The third argument carries beforeRetirement for capture and generic
                    // failures, while an export failure always passes true.
                    failure = error switch
                    {
                        CoreHandoffCaptureException capture => new CoreUpgradeDiagnostic(
                            "core-handoff-capture-failed", capture.Message, beforeRetirement, capture.Candidate),
                        CoreDataExportException export => new CoreUpgradeDiagnostic(
                            "core-data-export-failed", export.Message, true, export.Candidate),
                        _ => new CoreUpgradeDiagnostic(
                            "core-handoff-failed",
                            "Core handoff or upgrade failed " + ExceptionLogText.Cause(error),
                            beforeRetirement,
                            null)
                    };
                }
                // Disposal runs on both success and failure. A release failure quarantines the
                // upgrade and replaces any earlier failure, so even a completed upgrade is then
                // reported as failed.
                try
                {
                    await handoff.DisposeAsync().ConfigureAwait(false);
                }
                catch (CoreHandoffReleaseException error)
                {
                    prepared.Quarantine();
                    // Single throws unless exactly one prepared generation has the generation id
                    // reported by the release error.
                    failure = new CoreUpgradeDiagnostic(
                        "core-handoff-release-failed",
                        error.Message,
                        false,
                        prepared.Revision.Generations.Single(item => item.Owner.Lifetime.GenerationId == error.GenerationId).Owner.Candidate);
                }
                try
                {
                    // When failure is null, the first try ran to the end, so completed is set;
                    // otherwise the failure is written to the ledger and any completed result is
                    // dropped.
                    result = failure is null ? completed! : await FailAsync(failure).ConfigureAwait(false);
                }
                finally
                {
                    // The navigation pause is released even when recording the failure throws.
                    paused?.Dispose();
                }
                // Only an upgrade that became ready without any failure is finished.
                if (result.Ready && result.Failures.IsEmpty)
                {
                    // A ready result that came from a recovery path still carries the first
                    // failure, so it is not marked finished.
                    prepared.Finished();
                }
            }
            finally
            {
                // This runs after the body on every outcome, including exceptions, so the prepared
                // upgrade is released before dependents are restored.
                prepared.FinishExecution();
                await prepared.DisposeAsync().ConfigureAwait(false);
            }
            // A result that is not ready is returned unchanged, and no dependent restoration is
            // attempted.
            if (!result.Ready)
            {
                return result;
            }
            // Dependents are restored for the affected plugins that own core roles.
            var restoration = new CoreDependentRestoration(
                result.Operation.Effective,
                [.. prepared.Revision.Generations
                    .Where(state => prepared.Scope.Affected.Contains(state.Owner.Candidate.PluginId)
                        && !state.Owner.Manifest.Roles.IsEmpty)
                    .Select(state => state.Owner.Candidate.PluginId).Distinct(StringComparer.Ordinal)],
                prepared.Scope.Affected);
            try
            {
                // The plugin-management service is reached through the service router, and the
                // router is assumed to be present once an upgrade is ready.
                var ids = await services!.Get<IPluginManagement>("core.plugin-management")
                    .InvokeAsync(async (manager, token) =>
                            await manager.RestoreCoreDependentsAsync(restoration, token).ConfigureAwait(false),
                        stopping).ConfigureAwait(false);
                // The upgrade stays ready and only gains the ids of the restored dependents.
                return result with { Dependents = ids };
            }
            catch (Exception error)
            {
                // Any restoration error is added to the failures while Ready stays true, so the
                // activated core is not rolled back because a dependent could not be restored.
                return result with
                {
                    Failures = result.Failures.Add(new CoreUpgradeDiagnostic(
                        "core-dependent-restoration-failed",
                        "Dependent restoration failed " + ExceptionLogText.Cause(error),
                        true, null))
                };
            }
        }

        // The operation is re-read from the ledger on every call so that each phase advance is
        // visible; Single throws if the operation id is missing or appears twice.
        CoreUpgradeOperation Operation() =>
            ledger.Current.Operations.Single(item => item.OperationId == prepared.Requested.OperationId);

        async Task DisableFailedAsync(CoreUpgradeDiagnostic failure)
        {
            // A provider that disabled itself needs no second disable.
            if (failure.Code == "core-provider-self-disabled")
            {
                return;
            }
            // The added candidates are those requested but absent from the recovery cohort.
            // Example: requested A, B, C with recovery C gives added A and B.
            CandidateKey[] added = [.. prepared.Requested.Effective.Select(binding => binding.Candidate).Distinct()
                .Where(candidate => !prepared.Recovery.Effective.Any(binding => binding.Candidate == candidate))];
            // Continuing that example, a failure naming B disables only B, while a failure with no
            // candidate, or one naming C, disables both A and B.
            CandidateKey[] failed = failure.Candidate is { } own && added.Contains(own) ? [own] : added;
            try
            {
                // CancellationToken.None keeps a stopping host from skipping the disable.
                await enablement!.DisableFailedAsync(failed, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException)
            {
                Serilog.Log.Warning(
                    "Core upgrade {OperationId} failed but its candidate was not disabled {Cause}",
                    prepared.Requested.OperationId, ExceptionLogText.Cause(error));
            }
        }

        async Task<CoreUpgradeExecutionResult> CancelRetireActivateAsync(
            CoreUpgradeHandoff handoff, CancellationToken stopping)
        {
            // The ledger step records that the old core is being shut down before retirement
            // starts.
            ledger.SwitchStep(prepared.Requested.OperationId, CoreSwitchStep.ShutDownOldCore);
            var retired = await retirement.RetireAsync(prepared, handoff).ConfigureAwait(false);
            // A failed retirement returns without writing a failure to the ledger, and it carries
            // at most the retirement's own diagnostic.
            if (!retired.Retired)
            {
                return new CoreUpgradeExecutionResult(false, retired.Operation,
                    retired.Diagnostic is null ? [] : [retired.Diagnostic], storeState);
            }
            // Record activation before the first attempt, so that recovery knows the
            // old generation is already retired.
            var current = await ledger.AdvanceAsync(
                retired.Operation.OperationId, CoreUpgradePhase.Activating, null,
                CancellationToken.None).ConfigureAwait(false);
            // The first attempt uses only the captured snapshots, because storeState is still
            // Empty at this point.
            var requested = await activation.ActivateAsync(
                factory, prepared.Requested, requestedContexts, ownedSnapshots, true,
                admitted: prepared.ReopenServiceCalls).ConfigureAwait(false);
            // Keeps the schema state from this attempt, even when it failed, so that the recovery
            // decision below can see a committed store.
            storeState = requested.StoreState;
            current = Operation();
            if (requested.Outcome is CorePromotionOutcome.Activated)
            {
                return new CoreUpgradeExecutionResult(true, current, [], storeState);
            }
            var failure = requested.Diagnostic ?? new CoreUpgradeDiagnostic(
                "core-upgrade-activation-failed", "The requested providers did not become usable.", false);
            var storeDecision = memoryVersions.DecideRecovery(
                prepared.Requested.Effective, prepared.Recovery.Effective, storeState);
            // Either a promotion or a committed store means the requested writer's data is already
            // in the new store, and the promotion's bindings take precedence over the decision's.
            if (requested.Promotion is not null
                || storeDecision.Kind == CoreStoreRecoveryKind.Committed)
            {
                // The store has moved to the new schema, so the committed writer is
                // restarted rather than falling back to the last good build.
                return await RestartCommittedAsync(
                    requested.Promotion?.Effective ?? storeDecision.Effective,
                    failure, requested.Outcome, stopping).ConfigureAwait(false);
            }
            // FailWithDiagnosticsAsync records the last diagnostic in the ledger, so here the
            // joined refusal is recorded while the first failure stays first in the list.
            if (storeDecision.Kind == CoreStoreRecoveryKind.Unavailable)
            {
                var diagnostic = storeDecision.Diagnostic;
                // Keep the diagnosis distinct while exposing the first failure.
                return await FailWithDiagnosticsAsync(diagnostic is null
                    ? [failure]
                    : [failure, JoinIfRefused(diagnostic, failure)]).ConfigureAwait(false);
            }
            // The failed new candidates are disabled only when the host is not stopping.
            if (!stopping.IsCancellationRequested)
            {
                // Disable the new candidates that failed to activate.
                await DisableFailedAsync(failure).ConfigureAwait(false);
            }
            // The retry needs a clean retirement of the failed attempt and a running host; a stop
            // with a clean retirement fails without quarantine.
            if (requested.Outcome is not CorePromotionOutcome.Retired || stopping.IsCancellationRequested)
            {
                if (requested.Outcome is not CorePromotionOutcome.Retired)
                {
                    // Never accept service calls around a generation of unknown health.
                    prepared.Quarantine();
                }
                return await FailAsync(failure).ConfigureAwait(false);
            }
            // End the old activation attempt before its last-good-state retry.
            current = await ledger.AdvanceAsync(current.OperationId, CoreUpgradePhase.Recovering, failure,
                CancellationToken.None).ConfigureAwait(false);
            // The retry starts from the captured snapshots merged with any schema the requested
            // attempt moved.
            var retry = await activation.ActivateAsync(factory, prepared.Recovery,
                recoveryContexts, CoreActivationStoreState.Merge(ownedSnapshots, storeState), true,
                admitted: prepared.ReopenServiceCalls).ConfigureAwait(false);
            // Carry forward any schema that moved before the retry itself failed.
            storeState = CoreActivationStoreState.Merge(storeState, retry.StoreState);
            // The decision after the retry compares the requested cohort with the cold-recovery
            // cohort, not with the retry cohort.
            var retryDecision = memoryVersions.DecideRecovery(
                prepared.Requested.Effective, prepared.ColdRecovery.Effective, storeState);
            // A committed schema outranks the last good providers.
            if (retry.Outcome is not CorePromotionOutcome.Activated
                && retryDecision.Kind == CoreStoreRecoveryKind.Committed)
            {
                return await RestartCommittedAsync(
                    retryDecision.Effective, retry.Diagnostic ?? failure, retry.Outcome, stopping)
                    .ConfigureAwait(false);
            }
            // A successful retry is ready but still reports the first failure.
            if (retry.Outcome is CorePromotionOutcome.Activated)
            {
                return new CoreUpgradeExecutionResult(true, Operation(), [failure], storeState);
            }
            if (retryDecision.Kind == CoreStoreRecoveryKind.Unavailable)
            {
                var diagnostic = retryDecision.Diagnostic;
                return await FailWithDiagnosticsAsync(diagnostic is null
                    ? [failure]
                    : [failure, JoinIfRefused(diagnostic, failure)]).ConfigureAwait(false);
            }
            // Neither failure is discarded: if the cold start also fails, both belong
            // in the one outcome the caller sees.
            var recoveryFailure = retry.Diagnostic ?? new CoreUpgradeDiagnostic(
                "core-upgrade-recovery-failed",
                "The retained provider cohort did not become usable.", false);
            // The cold start runs only when the retry retired cleanly, left no promotion and the
            // host is not stopping.
            if (retry.Outcome is not CorePromotionOutcome.Retired || retry.Promotion is not null
                || stopping.IsCancellationRequested)
            {
                if (retry.Outcome is not CorePromotionOutcome.Retired || retry.Promotion is not null)
                {
                    // Keep injected calls shut, exactly like partial retirement.
                    prepared.Quarantine();
                }
                return await FailWithDiagnosticsAsync([failure, recoveryFailure]).ConfigureAwait(false);
            }
            Serilog.Log.Warning(
                "Core upgrade {OperationId} could not restore the checkpoint on its last good providers ({Code}); starting them without it",
                current.OperationId, recoveryFailure.Code);
            // This attempt uses coldContexts, which never received the handoff, and once more
            // merges the snapshots with every schema moved so far.
            var cold = await activation.ActivateAsync(factory, prepared.ColdRecovery,
                coldContexts, CoreActivationStoreState.Merge(ownedSnapshots, storeState), true,
                admitted: prepared.ReopenServiceCalls).ConfigureAwait(false);
            storeState = CoreActivationStoreState.Merge(storeState, cold.StoreState);
            var coldDecision = memoryVersions.DecideRecovery(
                prepared.Requested.Effective, prepared.ColdRecovery.Effective, storeState);
            // A schema committed during the cold start still takes precedence over reporting the
            // failure.
            if (cold.Outcome is not CorePromotionOutcome.Activated
                && coldDecision.Kind == CoreStoreRecoveryKind.Committed)
            {
                return await RestartCommittedAsync(
                        coldDecision.Effective, cold.Diagnostic ?? failure, cold.Outcome, stopping)
                    .ConfigureAwait(false);
            }
            if (cold.Outcome is CorePromotionOutcome.Activated)
            {
                // Recovery through the cold start is ready but reports both earlier failures.
                return new CoreUpgradeExecutionResult(true, Operation(), [failure, recoveryFailure], storeState);
            }
            // Quarantine follows the same rule as the retry: an unclean retirement or a promotion
            // leaves the generation's health unknown.
            if (cold.Outcome is not CorePromotionOutcome.Retired || cold.Promotion is not null)
            {
                prepared.Quarantine();
            }
            // Up to three diagnostics are reported, and the cold failure, being last, is the one
            // written to the ledger.
            return await FailWithDiagnosticsAsync(
                [failure, recoveryFailure, cold.Diagnostic ?? new CoreUpgradeDiagnostic(
                    "core-upgrade-cold-recovery-failed",
                    "The last good providers did not start without the checkpoint.", false)]).ConfigureAwait(false);
        }

        async Task<CoreUpgradeExecutionResult> RestartCommittedAsync(
            ImmutableArray<CoreRoleCandidate> effective, CoreUpgradeDiagnostic failure,
            CorePromotionOutcome outcome, CancellationToken stopping)
        {
            // A restart needs the failed writer cleanly retired and the host still running;
            // otherwise calls are quarantined and the failure is recorded.
            if (outcome is not CorePromotionOutcome.Retired || stopping.IsCancellationRequested)
            {
                prepared.Quarantine();
                return await FailAsync(failure).ConfigureAwait(false);
            }
            // Keep the affected calls fenced until the calls in flight have drained;
            // the fence is lifted once the restarted writer admits calls again.
            var retryFence = prepared.ServiceCallsClosed
                ? null
                : services!.Fence(effective.Select(binding => binding.RoleId));
            try
            {
                if (retryFence is not null)
                {
                    await retryFence.WaitForDrainAsync(stopping).ConfigureAwait(false);
                }
                // The callback lets the activation executor reopen service calls and lift the
                // fence at the moment the restarted writer admits calls.
                var restarted = await activation.RestartCommittedAsync(factory, Operation().OperationId,
                    failure, effective, requestedContexts, storeState,
                    () =>
                    {
                        prepared.ReopenServiceCalls();
                        retryFence?.Dispose();
                    }, stopping).ConfigureAwait(false);
                // The restarted writer's schema state is merged so that the returned result
                // reflects it.
                storeState = CoreActivationStoreState.Merge(storeState, restarted.StoreState);
                if (restarted.Outcome is CorePromotionOutcome.Activated)
                {
                    return new CoreUpgradeExecutionResult(true, Operation(), [failure], storeState);
                }
                // A committed writer that did not come back keeps its calls shut.
                prepared.Quarantine();
                var second = restarted.Diagnostic ?? new CoreUpgradeDiagnostic(
                    "core-upgrade-restart-failed",
                    "The committed writer did not become usable.", false);
                // The affected roles name the provider in the message that tells the user to
                // restart.
                var roles = string.Join(", ", Operation().AffectedRoles);
                // The combined restart diagnostic is last, so it is the failure the ledger
                // records.
                return await FailWithDiagnosticsAsync([failure, new CoreUpgradeDiagnostic(
                    "core-upgrade-restart-failed",
                    $"The new {roles} provider committed and did not come up, and starting it again failed. Restart Taldenix: " +
                    $"its data is already in the new store. First failure: {failure.Message} Restart failure: {second.Message}",
                    false, second.Candidate ?? failure.Candidate)]).ConfigureAwait(false);
            }
            finally
            {
                // The fence is released on every exit, including when the restart throws or the
                // callback never ran.
                retryFence?.Dispose();
            }
        }

        async Task PerformHandoffAsync(CoreUpgradeHandoff handoff, CancellationToken stopping)
        {
            // The safe-point receipt is required; any other phase makes the whole upgrade fail
            // through the handoff catch above.
            if (Operation().Phase != CoreUpgradePhase.WaitingForSafePoint)
            {
                throw new InvalidOperationException("Handoff requires the current safe-point receipt.");
            }
            await handoff.CaptureAsync(stopping).ConfigureAwait(false);
            // Owned stores are captured after the handoff, and only after a successful capture,
            // then shared with every activation attempt.
            ownedSnapshots = await activation.CaptureOwnedStoresAsync(stopping).ConfigureAwait(false);
        }

        // Wraps one diagnostic so that it is recorded in the ledger like a list.
        Task<CoreUpgradeExecutionResult> FailAsync(CoreUpgradeDiagnostic failure) =>
            FailWithDiagnosticsAsync([failure]);

        async Task<CoreUpgradeExecutionResult> FailWithDiagnosticsAsync(
            ImmutableArray<CoreUpgradeDiagnostic> failures)
        {
            // Only the last diagnostic is written to the ledger while the result carries all of
            // them; an empty list would throw, but every caller passes at least one.
            var operation = await ledger.RecordFailureAsync(Operation().OperationId,
                failures[^1], CancellationToken.None).ConfigureAwait(false);
            return new CoreUpgradeExecutionResult(false, operation, failures, storeState);
        }
    }

    // Gives the contexts of the navigation and conversation providers the carried selection.
    private static ImmutableArray<CoreInitialContext> WithSelection(
        PreparedCoreActivation activation, ImmutableArray<CoreInitialContext> contexts, Guid? selected) =>
        [..contexts.Select(context => activation.Effective.Any(binding =>
            binding.Candidate == context.Candidate
            && binding.RoleId is "core.navigation" or "core.conversation")
                ? context with { SessionId = selected }
                : context)];

    // Appends the first failure to a refusal's message.
    internal static CoreUpgradeDiagnostic JoinIfRefused(
        CoreUpgradeDiagnostic refusal, CoreUpgradeDiagnostic first) =>
        refusal with { Message = refusal.Message + " First failure: " + first.Message };
}
