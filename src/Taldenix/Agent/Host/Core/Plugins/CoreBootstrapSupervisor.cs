/*
 * Drives core plugin startup: StartAsync validates the requested role mapping and launches a
 * single host-owned run. RunAsync repeats whole attempts, dropping optional families after a
 * fallback search runs out. RunAttemptAsync admits one ledger operation and loops over candidate
 * cohorts. Each cohort pass scans installed packages, reserves the affected plugins and roles, and
 * prepares and activates through the planner and executor. On failure it picks the next retained,
 * bundled or memory-repair mapping that is enabled, allowed and not already known to fail, and
 * moves the operation into Recovering through the ledger.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Plugin;
using Serilog;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Supervises core startup for one candidate cohort through admission,
/// validation, reservation, preparation, activation, and recovery.
/// </summary>
public sealed class CoreBootstrapSupervisor
{
    /// <summary>
    /// Runs the bootstrap body and supplies the stopping token that RunAsync receives.
    /// </summary>
    private readonly PluginRuntimeOperations operations;
    private readonly PluginGenerationRegistry generations;
    private readonly PluginTransitionReservations reservations;
    private readonly PluginDiscovery discovery;
    private readonly CoreServiceContracts contracts;
    private readonly CoreActivationPlanner planner;
    private readonly CoreActivationExecutor executor;
    private readonly CoreUpgradeLedger ledger;
    private readonly CoreDataJournal journal;
    private readonly CoreCandidateEnablement enablement;
    private readonly CoreRolePolicies policies;
    private readonly CoreMemoryStoreVersions memoryVersions;
    /// <summary>
    /// Serializes StartAsync so only one caller can claim the startup slot.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The single bootstrap task. It is set once and never cleared, so a second StartAsync call
    /// throws even after the first run has finished.
    /// </summary>
    private Task<CoreBootstrapResult>? startup;

    /// <summary>
    /// Creates the supervisor from its runtime collaborators.
    /// </summary>
    public CoreBootstrapSupervisor(
        PluginRuntimeOperations operations,
        PluginGenerationRegistry generations,
        PluginTransitionReservations reservations,
        PluginDiscovery discovery,
        CoreServiceContracts contracts,
        CoreActivationPlanner planner,
        CoreActivationExecutor executor,
        CoreUpgradeLedger ledger,
        CoreDataJournal journal,
        CoreCandidateEnablement enablement,
        CoreRolePolicies policies,
        CoreMemoryStoreVersions memoryVersions)
    {
        this.operations = operations;
        this.generations = generations;
        this.reservations = reservations;
        this.discovery = discovery;
        this.contracts = contracts;
        this.planner = planner;
        this.executor = executor;
        this.ledger = ledger;
        this.journal = journal;
        this.enablement = enablement;
        this.policies = policies;
        this.memoryVersions = memoryVersions;
    }

    /// <summary>
    /// Starts the single host-owned bootstrap operation for the configured
    /// core role mapping.
    /// </summary>
    internal Task<CoreBootstrapResult> StartAsync(
        PluginGenerationFactory factory,
        ImmutableArray<CoreRoleCandidate> requested,
        CoreStartupContext context,
        Action<PluginStartupLoading>? loading = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(context);
        // A negative revision is rejected as an out-of-range context; zero is accepted.
        if (context.Revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(context));
        }

        // A default, empty or null-containing mapping is rejected before any ledger or discovery
        // work begins.
        if (requested.IsDefaultOrEmpty || requested.Any(static binding => binding is null))
        {
            throw new ArgumentException(
                "Bootstrap requires the configured core role mapping.",
                nameof(requested));
        }

        // Each role is looked up in the service contracts up front, so whatever Get does for an
        // unknown role happens synchronously, before the startup slot is claimed.
        foreach (var binding in requested)
        {
            contracts.Get(binding.RoleId);
        }

        // Optional roles are the only roles RunAsync may later drop. The list may be empty but not
        // default, must have no ordinal duplicates, and every entry must be a RoleId in the
        // requested mapping; optional [core.b, core.b] fails the distinct check.
        if (context.OptionalRoles.IsDefault ||
            context.OptionalRoles.Distinct(StringComparer.Ordinal).Count() != context.OptionalRoles.Length ||
            context.OptionalRoles.Any(role => requested.All(binding => binding.RoleId != role)))
        {
            throw new ArgumentException(
                "Optional startup roles must be distinct members of the selected cohort.",
                nameof(context));
        }

        lock (gate)
        {
            // Checked and assigned under the same lock, so two concurrent callers cannot both
            // start a run.
            if (startup is not null)
            {
                throw new InvalidOperationException(
                    "Core startup already has a host-owned operation.");
            }

            // The task is stored before returning, so the slot stays claimed even if the caller
            // never awaits it.
            return startup = operations.RunAsync(
                stopping => RunAsync(factory, requested, context, loading, stopping));
        }
    }

    /// <summary>
    /// Runs whole bootstrap attempts until one succeeds or stops for any reason other than an
    /// exhausted fallback search. After such a search fails for a candidate, it drops that family
    /// and every family that can no longer activate without it, and retries with the rest of the
    /// attempted cohort. It only does this when every dropped binding is an optional role; with
    /// store=memory (required) and search=search (optional, depending on memory), rejecting search
    /// drops only the search family.
    /// </summary>
    private async Task<CoreBootstrapResult> RunAsync(
        PluginGenerationFactory factory,
        ImmutableArray<CoreRoleCandidate> requested,
        CoreStartupContext context,
        Action<PluginStartupLoading>? loading,
        CancellationToken stopping)
    {
        // Collects failures across all attempts, so each returned result carries the running list
        // and not only its own attempt's diagnostics.
        var failures = new List<CoreUpgradeDiagnostic>();
        // Set once a family has been dropped, so the following attempts mark their loading events
        // as recovery.
        var recovery = false;
        CoreBootstrapResult result;
        do
        {
            var run = await RunAttemptAsync(
                    factory,
                    requested,
                    context,
                    loading,
                    recovery,
                    stopping)
                .ConfigureAwait(false);
            result = run.Result;
            var attempted = run.Attempted;
            failures.AddRange(result.Failures);
            result = result with
            {
                Failures = ImmutableCollectionsMarshal.AsImmutableArray(failures.ToArray())
            };

            // Only an exhausted fallback search for a concrete candidate may
            // drop families from the cohort.
            if (result.Ready || result.Operation.Diagnostic is not
            {
                Code: "core-bootstrap-no-fallback",
                Candidate: { } rejected
            })
            {
                return result;
            }

            // Any live generation ends the loop here, since the next attempt's
            // EnsureNoLiveProviders would refuse to run over it.
            if (generations.Capture().Length != 0)
            {
                return result;
            }

            // Fallback selection is restricted to the exact rejected package
            // and its dependency context inside this attempted cohort.
            if (!attempted.Any(binding => binding.Candidate == rejected))
            {
                return result;
            }

            // A fresh scan lets dependency resolution see the packages as installed now, not as
            // they were when the attempt began.
            var installedScan = await discovery.ScanAsync(stopping).ConfigureAwait(false);
            var removedFamilies = RemovedFamilies(
                attempted,
                rejected,
                installedScan.Families.SelectMany(static family => family.Candidates).ToArray());

            // Retry without the removed families only when every role they
            // provide is optional.
            if (attempted.Any(binding =>
                    removedFamilies.Contains(binding.Candidate.PluginId) &&
                    !context.OptionalRoles.Contains(binding.RoleId)))
            {
                return result;
            }

            // The next attempt starts from the cohort actually tried, which may differ from the
            // caller's mapping after memory resolution or fallback, minus every removed family.
            recovery = true;
            requested = ImmutableCollectionsMarshal.AsImmutableArray(
                attempted
                    .Where(binding => !removedFamilies.Contains(binding.Candidate.PluginId))
                    .ToArray());
        }
        while (!requested.IsEmpty);

        // Reached only when every binding has been dropped, which requires all of them to be
        // optional roles; the run is then reported ready with the accumulated failures.
        return result with { Ready = true };
    }

    /// <summary>
    /// Runs one ledger operation for the requested mapping. After admission and the Validating and
    /// Preparing advances, each loop pass tries one cohort. A failed pass either chooses the next
    /// acceptable mapping or ends through RecordRestartFailureAsync. The cohort last tried is
    /// returned with the result, so RunAsync can decide which families to drop.
    /// </summary>
    private async Task<(CoreBootstrapResult Result, ImmutableArray<CoreRoleCandidate> Attempted)> RunAttemptAsync(
        PluginGenerationFactory factory,
        ImmutableArray<CoreRoleCandidate> requested,
        CoreStartupContext context,
        Action<PluginStartupLoading>? loading,
        bool recovery,
        CancellationToken stopping)
    {
        // Checked before the ledger is touched, so an attempt never opens an operation over live
        // providers.
        EnsureNoLiveProviders();
        await ledger.InitializeAsync(stopping).ConfigureAwait(false);
        await journal.InitializeAsync(stopping).ConfigureAwait(false);
        // The memory store versions may rewrite the mapping before admission, so the ledger
        // records the resolved mapping rather than the caller's.
        requested = await memoryVersions.ResolveStartupAsync(requested, stopping)
            .ConfigureAwait(false);
        // Affected roles are the role ids of the resolved mapping in order. They are reserved on
        // each pass and used to look up retained and bundled mappings.
        var operation = await ledger.AdmitAsync(new(
                Guid.NewGuid(),
                Source: null,
                requested,
                ImmutableCollectionsMarshal.AsImmutableArray(
                    requested.Select(static binding => binding.RoleId).ToArray())),
            stopping).ConfigureAwait(false);

        // Durable Admitted must exist before stage work. It is the ledger's
        // restart boundary and is never fused into the ready-to-validate step.
        operation = await ledger.AdvanceAsync(
                operation.OperationId,
                CoreUpgradePhase.Validating,
                null,
                stopping)
            .ConfigureAwait(false);
        // Preparing is the phase in which the first pass persists the preflight boundaries below.
        operation = await ledger.AdvanceAsync(
                operation.OperationId,
                CoreUpgradePhase.Preparing,
                null,
                stopping)
            .ConfigureAwait(false);

        // Taken from the admitted request, so the first pass uses exactly what the ledger
        // persisted.
        var cohort = operation.Request.Requested;
        // Committed role history is read once before any pass, so the retained mappings offered
        // for recovery ignore ledger writes made by this attempt.
        var committedChoices = ledger.Current.Roles;
        // Every cohort tried, in order. It is used to skip repeats and to tell first passes from
        // recovery passes in loading events.
        var attempted = new List<ImmutableArray<CoreRoleCandidate>>();
        // Failed candidates with their dependency closure at failure time. A later mapping is
        // skipped only when it brings the same candidate back with the same closure.
        var knownFailures = new List<(CandidateKey Candidate, ImmutableArray<CandidateKey> Dependencies)>();
        // Candidates whose package was missing or invalid; any mapping that uses one is skipped.
        var invalidPackages = new HashSet<CandidateKey>();
        var failures = new List<CoreUpgradeDiagnostic>();
        // Store state merged from every activation and restart in this attempt, returned with the
        // result.
        var storeState = CoreActivationStoreState.Empty;
        while (true)
        {
            stopping.ThrowIfCancellationRequested();
            EnsureNoLiveProviders();
            // The cohort is recorded before it is tried, so Acceptable never offers the same
            // mapping again.
            attempted.Add(cohort);
            var installedScan = await discovery.ScanAsync(stopping).ConfigureAwait(false);
            var installedCandidates = installedScan.Families
                .SelectMany(static family => family.Candidates)
                .ToArray();
            var candidates = cohort.Select(static binding => binding.Candidate)
                .Distinct()
                .ToArray();
            // Keeps only installed candidates, one per distinct requested candidate, so selected
            // is shorter than candidates when a package is missing.
            var selected = ImmutableCollectionsMarshal.AsImmutableArray(
                candidates.Select(candidate => installedCandidates
                        .SingleOrDefault(item => item.Key == candidate))
                    .OfType<PluginDiscoveredCandidate>().ToArray());
            // Builds the reservation scope from the requested plugin ids against the installed
            // set; its Reserved and Roles feed AcquireCoreAsync below.
            var reserved = PluginTransitionScope.Create(
                candidates.Select(static candidate => candidate.PluginId),
                installedCandidates,
                selected,
                []);
            CoreUpgradeDiagnostic? diagnostic = null;
            // Rejected unless the activation path below sets another outcome.
            var outcome = PluginActivationOutcome.Rejected;
            // Stays true only for failures after which the pass may look for another cohort. A
            // host failure, or a promotion that did not retire cleanly, clears it.
            var releaseRoles = true;
            // Set when the memory store recovery decision chooses a repair mapping; that mapping
            // then replaces every other candidate mapping.
            ImmutableArray<CoreRoleCandidate>? memoryRecovery = null;

            // Emits one loading event per distinct candidate with position 0 and the final
            // outcome. The name falls back to the plugin id when no package was found. The
            // recovery flag is set for any pass after the first, or on any attempt after a dropped
            // family.
            void Report(PluginActivationOutcome result)
            {
                foreach (var candidate in candidates)
                {
                    loading?.Invoke(new(
                        0,
                        candidates.Length,
                        selected.FirstOrDefault(item => item.Key == candidate)
                            ?.Manifest.Name ?? candidate.PluginId,
                        candidate,
                        recovery || attempted.Count > 1,
                        result));
                }
            }

            // The reservation is disposed when this pass ends, including on return, so each pass
            // holds a scope for its own cohort only.
            using var scope = await reservations.AcquireCoreAsync(
                    reserved.Reserved,
                    reserved.Roles.Concat(operation.AffectedRoles),
                    stopping)
                .ConfigureAwait(false);
            // Checked again after acquiring the reservation, since providers may have gone live
            // while waiting.
            EnsureNoLiveProviders();
            // A missing package takes precedence over an invalid one. Both skip preparation and
            // keep releaseRoles true, so the pass moves on to fallback with the package marked
            // unusable.
            var missingPackage = candidates.FirstOrDefault(candidate =>
                installedCandidates.All(item => item.Key != candidate));
            var invalidPackage = selected.FirstOrDefault(item => item.Problems.Length > 0);
            if (missingPackage is not null)
            {
                diagnostic = new(
                    "core-bootstrap-package-missing",
                    "The configured core package is not installed in a supported root.",
                    false,
                    missingPackage);
            }
            else if (invalidPackage is not null)
            {
                diagnostic = new(
                    "core-bootstrap-package-invalid",
                    string.Join(" ", invalidPackage.Problems.Select(
                        problem => $"{problem.Code}: {problem.Message}")),
                    false,
                    invalidPackage.Key);
            }
            else
            {
                try
                {
                    // Preflight is complete before replacing the process-wide
                    // providers.
                    var preparedPlan = await planner.PrepareAsync(
                        operation.OperationId,
                        cohort,
                        selected,
                        false,
                        stopping).ConfigureAwait(false);
                    // Disposed asynchronously when the try block ends, whether activation
                    // succeeds, fails or throws.
                    await using PreparedCoreActivation prepared = preparedPlan;
                    // Only an operation still in Preparing walks these boundaries; a recovery pass
                    // whose operation has left Preparing goes straight to activation.
                    if (operation.Phase == CoreUpgradePhase.Preparing)
                    {
                        // Admission and managed work are already durable at
                        // this point. Persisting their preflight boundaries
                        // keeps ordinary startup recoverable after a crash.
                        foreach (var phase in new[]
                                 {
                                     CoreUpgradePhase.WaitingForSafePoint,
                                     CoreUpgradePhase.RetiringDependents,
                                     CoreUpgradePhase.RetiringTarget,
                                     CoreUpgradePhase.Activating
                                 })
                        {
                            operation = await ledger.AdvanceAsync(
                                operation.OperationId,
                                phase,
                                null,
                                stopping).ConfigureAwait(false);
                        }
                    }

                    // Counts loading events from 1 in the order the executor reports candidates,
                    // against selected.Length as the total.
                    var number = 0;
                    // Activation starts from the store state carried over from earlier passes. The
                    // loading callback is only created when an observer exists.
                    var promotion = await executor.ActivateAsync(
                        factory,
                        prepared,
                        ImmutableCollectionsMarshal.AsImmutableArray(candidates.Select(
                            candidate => new CoreInitialContext(
                                candidate,
                                context.Revision,
                                context.SessionId,
                                context.ExecutionContextId)).ToArray()),
                        storeState,
                        false,
                        null,
                        loading is null
                            ? null
                            : candidate =>
                            {
                                loading(new(
                                    ++number,
                                    selected.Length,
                                    selected.Single(item => item.Key == candidate).Manifest.Name,
                                    candidate,
                                    recovery || attempted.Count > 1,
                                    null));
                            },
                        null).ConfigureAwait(false);
                    // Merged before the outcome is inspected, so state from a failed promotion
                    // still reaches later passes and the result.
                    storeState = CoreActivationStoreState.Merge(
                        storeState,
                        promotion.StoreState);
                    // The executor advances the ledger itself, so the operation is re-read rather
                    // than trusting the local copy.
                    operation = ledger.Current.Operations
                        .Single(item => item.OperationId == operation.OperationId);
                    if (promotion.Outcome == CorePromotionOutcome.Activated)
                    {
                        Report(PluginActivationOutcome.Loaded);
                        // Success returns a ready result with this attempt's earlier failures and
                        // the cohort that activated.
                        return (new(
                            true,
                            operation,
                            ImmutableCollectionsMarshal.AsImmutableArray(failures.ToArray()),
                            storeState), cohort);
                    }

                    // Only a failed retirement is reported as incomplete; any other non-activated
                    // outcome counts as a rejection.
                    outcome = promotion.Outcome == CorePromotionOutcome.RetirementFailed
                        ? PluginActivationOutcome.RetirementIncomplete
                        : PluginActivationOutcome.Rejected;
                    diagnostic = promotion.Diagnostic ?? new CoreUpgradeDiagnostic(
                        "core-bootstrap-unavailable",
                        "Core activation did not produce usable providers.",
                        false);
                    // Roles are released for fallback only when the promotion retired and left no
                    // promotion behind; otherwise the pass ends as a failure.
                    releaseRoles = promotion.Outcome == CorePromotionOutcome.Retired &&
                        promotion.Promotion is null;
                    // A failure that names a candidate records that candidate's dependency closure
                    // within this cohort, which Acceptable compares against later mappings.
                    if (diagnostic.Candidate is { } knownFailure)
                    {
                        knownFailures.Add((
                            knownFailure,
                            DependencyContext(knownFailure, cohort, installedCandidates)));
                    }
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    // Cancellation propagates only when this run is stopping. Any other
                    // OperationCanceledException falls through to the general handler as a host
                    // failure.
                    throw;
                }
                catch (CorePreparationException exception)
                {
                    // A preflight failure keeps outcome Rejected and releaseRoles true, so the
                    // named candidate can be replaced by a fallback cohort.
                    diagnostic = new(
                        "core-bootstrap-preflight-failed",
                        exception.Message,
                        false,
                        exception.Candidate);
                }
                catch (Exception exception)
                {
                    // Any other exception clears releaseRoles, so the attempt ends as a failure
                    // unless the memory repair path below returns first.
                    diagnostic = new(
                        "core-bootstrap-host-failed",
                        $"Core startup failed {ExceptionLogText.Cause(exception)}",
                        false);
                    outcome = PluginActivationOutcome.HostFailure;
                    releaseRoles = false;
                }
            }

            // Every failed pass reports its outcome and records its diagnostic before any recovery
            // decision is made.
            Report(outcome);
            failures.Add(diagnostic);
            Log.Error(
                "Core bootstrap attempt with {Cohort} failed for {PluginId} {Version} with {DiagnosticCode}",
                Describe(cohort),
                diagnostic.Candidate?.PluginId,
                diagnostic.Candidate?.Version,
                diagnostic.Code);
            // Re-read because the failed activation may have moved the operation in the ledger.
            operation = ledger.Current.Operations
                .Single(item => item.OperationId == operation.OperationId);
            // The startup repair protocol is intentionally memory-specific.
            if (requested.Any(binding =>
                    binding.RoleId == "core.session-store" &&
                    binding.Candidate.PluginId == "taldenix.memory.sessions"))
            {
                // The repair baseline is the first retained mapping from committed history, then
                // the bundled mapping, then this pass's cohort. The check uses the resolved
                // requested mapping, so it applies on every pass of this attempt, not only the
                // first.
                var recoveryMapping = RetainedMappings(
                        operation.AffectedRoles,
                        committedChoices)
                    .FirstOrDefault();
                recoveryMapping = recoveryMapping.IsDefaultOrEmpty
                    ? policies.Bundled(operation.AffectedRoles) ?? cohort
                    : recoveryMapping;

                // The decision either restarts the committed mapping, gives up, or supplies a
                // repair mapping that replaces the ordinary fallback search.
                var recoveryDecision =
                    memoryVersions.DecideRecovery(requested, recoveryMapping, storeState);
                if (recoveryDecision.Kind == CoreStoreRecoveryKind.Committed)
                {
                    // A committed restart is skipped when retirement was incomplete or the run is
                    // stopping; the attempt then fails with this pass's own diagnostic.
                    if (outcome != PluginActivationOutcome.RetirementIncomplete &&
                        !stopping.IsCancellationRequested)
                    {
                        // Restarts the committed mapping under the same operation with the store
                        // state gathered so far. The initial contexts are built from this pass's
                        // candidates.
                        var committed = await executor.RestartCommittedAsync(
                                factory,
                                operation.OperationId,
                                diagnostic,
                                recoveryDecision.Effective,
                                ImmutableCollectionsMarshal.AsImmutableArray(candidates.Select(
                                    candidate => new CoreInitialContext(
                                        candidate,
                                        context.Revision,
                                        context.SessionId,
                                        context.ExecutionContextId)).ToArray()),
                                storeState,
                                null,
                                stopping)
                            .ConfigureAwait(false);
                        storeState = CoreActivationStoreState.Merge(
                            storeState,
                            committed.StoreState);
                        if (committed.Outcome == CorePromotionOutcome.Activated)
                        {
                            // A successful restart reports the effective mapping as the attempted
                            // cohort.
                            return (new(
                                true,
                                committed.Promotion,
                                ImmutableCollectionsMarshal.AsImmutableArray(failures.ToArray()),
                                storeState), recoveryDecision.Effective);
                        }

                        // The committed repair partially published or lost a
                        // peer barrier. Do not fall back over possibly live
                        // providers or treat the new outcome as retired.
                        return await RecordRestartFailureAsync(
                                committed.Diagnostic ?? diagnostic).ConfigureAwait(false);
                    }

                    return await RecordRestartFailureAsync(diagnostic).ConfigureAwait(false);
                }

                if (recoveryDecision.Kind == CoreStoreRecoveryKind.Unavailable)
                {
                    // An unavailable store ends the attempt, with the decision's diagnostic when
                    // it has one.
                    return await RecordRestartFailureAsync(
                            recoveryDecision.Diagnostic ?? diagnostic).ConfigureAwait(false);
                }

                memoryRecovery = recoveryDecision.Effective;
            }

            // Fallback needs a failure that released its roles and names a candidate from this
            // cohort; anything else is terminal. For example, the default
            // core-bootstrap-unavailable diagnostic has no candidate and ends here.
            if (!releaseRoles ||
                diagnostic.Candidate is not { } failedCandidate ||
                !candidates.Contains(failedCandidate))
            {
                return await RecordRestartFailureAsync(diagnostic).ConfigureAwait(false);
            }

            // Missing and invalid packages are remembered, so no later mapping uses them again,
            // whatever its dependency context.
            if (diagnostic.Code is "core-bootstrap-package-missing" or
                "core-bootstrap-package-invalid")
            {
                invalidPackages.Add(failedCandidate);
            }

            // Enablement and fallback permission are read fresh on every failed pass.
            var enabled = await enablement.ReadAsync(stopping).ConfigureAwait(false);
            var fallback = await enablement.ReadFallbackAsync(stopping).ConfigureAwait(false);

            // The admitted request is the baseline: its exact role-to-candidate bindings count as
            // allowed in any fallback mapping.
            var first = operation.Request.Requested;
            var bundled = policies.Bundled(operation.AffectedRoles);
            // Retained mappings are enumerated lazily from history captured before the first pass;
            // the bundled mapping, when present, is tried after all of them.
            var mappings = RetainedMappings(operation.AffectedRoles, committedChoices);
            // A memory repair projection is the only mapping retried once
            // the store recovery decision selected it.
            if (memoryRecovery.HasValue)
            {
                mappings = [memoryRecovery.Value];
            }
            else if (bundled is not null)
            {
                mappings = mappings.Append(bundled.Value);
            }

            // A binding is allowed when memory recovery protects its candidate, its candidate has
            // fallback on, it repeats an admitted binding for the same role, or it belongs to the
            // bundled mapping.
            bool Allowed(CoreRoleCandidate binding) =>
                (memoryRecovery.HasValue && memoryVersions.Protects(binding.Candidate)) ||
                fallback(binding.Candidate) ||
                first.Any(current =>
                    current.RoleId == binding.RoleId && current.Candidate == binding.Candidate) ||
                (bundled.HasValue && bundled.Value.Contains(binding));

            // Rejects a mapping already tried, or one containing a disabled, disallowed or invalid
            // candidate, or one repeating a known failed candidate with the same dependency
            // closure. Checks run in that order, and only the first reason is logged.
            bool Acceptable(ImmutableArray<CoreRoleCandidate> mapping)
            {
                // SequenceEqual is order-sensitive, so the same bindings in another order count as
                // a new mapping.
                if (attempted.Any(prior => prior.SequenceEqual(mapping)))
                {
                    return false;
                }

                string? reason;
                if (mapping.FirstOrDefault(binding => !enabled(binding.Candidate)) is { } disabled)
                {
                    reason = $"{disabled.Candidate.PluginId} {disabled.Candidate.Version} is disabled";
                }
                else if (mapping.FirstOrDefault(binding => !Allowed(binding)) is { } withoutFallback)
                {
                    reason = $"{withoutFallback.Candidate.PluginId} {withoutFallback.Candidate.Version} has fallback off";
                }
                else if (mapping.FirstOrDefault(binding =>
                             invalidPackages.Contains(binding.Candidate)) is { } invalidBinding)
                {
                    reason = $"{invalidBinding.Candidate.PluginId} {invalidBinding.Candidate.Version} has an invalid package";
                }
                else if (knownFailures.Any(failed =>
                             mapping.Any(binding => binding.Candidate == failed.Candidate) &&
                             failed.Dependencies.SequenceEqual(
                                 DependencyContext(failed.Candidate, mapping, installedCandidates))))
                {
                    reason = "it repeats a failed provider and dependency context";
                }
                else
                {
                    reason = null;
                }

                if (reason is not null)
                {
                    Log.Information(
                        "Core bootstrap recovery skips cohort {Cohort}: {Reason}",
                        Describe(mapping),
                        reason);
                }

                return reason is null;
            }

            // Takes the first acceptable mapping in order. When none passes, FirstOrDefault yields
            // a default array, which IsDefaultOrEmpty catches.
            cohort = mappings.FirstOrDefault(Acceptable);

            if (cohort.IsDefaultOrEmpty)
            {
                Log.Error(
                    "Core bootstrap recovery after {PluginId} {Version} failed found no retained cohort with fallback providers",
                    failedCandidate.PluginId,
                    failedCandidate.Version);
                // This no-fallback code with the failed candidate is the only diagnostic RunAsync
                // treats as grounds for dropping families.
                return await RecordRestartFailureAsync(
                        new("core-bootstrap-no-fallback", "No retained working provider cohort remains available.", false, failedCandidate))
                    .ConfigureAwait(false);
            }

            Log.Warning(
                "Core bootstrap recovery after {PluginId} {Version} failed tries cohort {Cohort}",
                failedCandidate.PluginId,
                failedCandidate.Version,
                Describe(cohort));
            // The first recovery from Validating or Preparing goes through the ledger's startup
            // recovery entry. An operation already in Recovering is kept, and any other phase is
            // advanced to Recovering with this diagnostic.
            operation = operation.Phase is CoreUpgradePhase.Validating or CoreUpgradePhase.Preparing
                ? await ledger.BeginStartupRecoveryAsync(
                        operation.OperationId,
                        diagnostic,
                        stopping).ConfigureAwait(false)
                : operation.Phase == CoreUpgradePhase.Recovering
                ? operation
                : await ledger.AdvanceAsync(
                        operation.OperationId,
                        CoreUpgradePhase.Recovering,
                        diagnostic,
                        stopping).ConfigureAwait(false);
        }

        // Ends the attempt as not ready. It adds the failure unless an equal diagnostic is already
        // listed, records it against the operation in the ledger, and returns the last cohort
        // tried with the store state.
        async Task<(CoreBootstrapResult Result, ImmutableArray<CoreRoleCandidate> Attempted)> RecordRestartFailureAsync(
            CoreUpgradeDiagnostic failure)
        {
            if (!failures.Contains(failure))
            {
                failures.Add(failure);
            }

            operation = await ledger.RecordFailureAsync(
                    operation.OperationId,
                    failure,
                    stopping)
                .ConfigureAwait(false);
            return (new(
                false,
                operation,
                ImmutableCollectionsMarshal.AsImmutableArray(failures.ToArray()),
                storeState), attempted[^1]);
        }
    }

    /// <summary>
    /// Throws while any provider generation is live, so bootstrap never runs alongside or over
    /// ordinary activation.
    /// </summary>
    private void EnsureNoLiveProviders()
    {
        if (generations.Capture().Length != 0)
        {
            throw new InvalidOperationException(
                "Core bootstrap must run before ordinary activation and cannot replace live providers.");
        }
    }

    // Compare concrete packages, never role names.
    private static HashSet<string> RemovedFamilies(
        ImmutableArray<CoreRoleCandidate> attempted,
        CandidateKey rejected,
        PluginDiscoveredCandidate[] installed)
    {
        var cohort = attempted
            .Select(static binding => binding.Candidate)
            .Distinct()
            .ToArray();
        // Only installed, problem-free candidates other than the rejected one join the graph.
        // Cohort candidates outside it stay in remaining without being checked.
        var selected = installed
            .Where(item => item.Problems.IsEmpty &&
                item.Key != rejected &&
                cohort.Contains(item.Key))
            .ToArray();
        var graph = PluginDependencyGraph.Create(
            selected,
            PluginDependencyGraph.RoleProviders(
                selected.Select(static candidate => candidate.Manifest),
                attempted));
        // Starts from every distinct cohort candidate except the rejected one, keyed by plugin id.
        var remaining = cohort
            .Where(candidate => candidate != rejected)
            .ToDictionary(
                static candidate => candidate.PluginId,
                StringComparer.Ordinal);
        bool changed;
        // Removes candidates that cannot activate against what remains, and repeats until a pass
        // removes nothing, so losses cascade. If C depends on B and B on the rejected A, a pass
        // that checks C before B removes only B, and the next pass removes C.
        do
        {
            changed = false;
            foreach (var candidate in selected.Where(item =>
                         remaining.ContainsKey(item.Key.PluginId)))
            {
                if (!graph.Resolve(candidate.Key, remaining).CanActivate)
                {
                    changed |= remaining.Remove(candidate.Key.PluginId);
                }
            }
        }
        while (changed);

        // Reports, by plugin id, the cohort families missing from remaining at the end.
        return cohort
            .Select(static candidate => candidate.PluginId)
            .Where(id => !remaining.ContainsKey(id))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Formats a mapping as role=plugin version pairs for logs.
    /// </summary>
    private static string Describe(ImmutableArray<CoreRoleCandidate> mapping)
    {
        return string.Join(", ", mapping.Select(static binding =>
            $"{binding.RoleId}={binding.Candidate.PluginId} {binding.Candidate.Version}"));
    }

    private static IEnumerable<ImmutableArray<CoreRoleCandidate>> RetainedMappings(
        ImmutableArray<string> roles,
        ImmutableArray<CoreRoleHistory> histories)
    {
        // Enumerates lazily and depth first every combination of each role's Healthy and then
        // Previous candidate, in role order. A role with no history yields nothing, and an empty
        // role list yields one empty mapping. Roles [a, b] with a: Healthy P 2, Previous P 1 and
        // b: Healthy Q 1 yield [a=P 2, b=Q 1] then [a=P 1, b=Q 1].
        var selected = new List<CoreRoleCandidate>();
        foreach (var retained in Search(0))
        {
            yield return retained;
        }

        IEnumerable<ImmutableArray<CoreRoleCandidate>> Search(int index)
        {
            // Each complete path is copied, since selected keeps changing as the search
            // backtracks.
            if (index == roles.Length)
            {
                yield return ImmutableCollectionsMarshal.AsImmutableArray(selected.ToArray());
                yield break;
            }

            var history = histories.SingleOrDefault(item => item.RoleId == roles[index]);
            if (history is null)
            {
                yield break;
            }

            // Distinct collapses Healthy and Previous when they are the same key, and OfType drops
            // a missing entry.
            foreach (var candidate in new[] { history.Healthy, history.Previous }
                         .OfType<CandidateKey>()
                         .Distinct())
            {
                // A family may provide several roles, but one cohort may have
                // only one choice for that exact package.
                if (selected.Any(binding =>
                        binding.Candidate.PluginId == candidate.PluginId &&
                        binding.Candidate != candidate))
                {
                    continue;
                }

                // The finally block undoes this choice even when the consumer stops early, as
                // FirstOrDefault does, because disposing the iterator runs it.
                selected.Add(new(roles[index], candidate));
                try
                {
                    foreach (var mapping in Search(index + 1))
                    {
                        yield return mapping;
                    }
                }
                finally
                {
                    selected.RemoveAt(selected.Count - 1);
                }
            }
        }
    }

    // Rebuild only the rejected candidate's dependency closure within the
    // given mapping.
    private static ImmutableArray<CandidateKey> DependencyContext(
        CandidateKey root,
        ImmutableArray<CoreRoleCandidate> mapping,
        PluginDiscoveredCandidate[] installed)
    {
        // The closure is built from the mapping's own role providers, so the same candidate can
        // have a different context in another mapping.
        var candidates = mapping.Select(static binding => binding.Candidate)
            .Distinct()
            .ToArray();
        var selected = installed
            .Where(item => candidates.Contains(item.Key))
            .ToArray();
        var graph = PluginDependencyGraph.Create(
            selected,
            PluginDependencyGraph.RoleProviders(
                selected.Select(static candidate => candidate.Manifest),
                mapping));
        var available = candidates.ToDictionary(
            static candidate => candidate.PluginId,
            StringComparer.Ordinal);
        // Holds the root and every parent reached. A candidate that is not installed is recorded
        // but not expanded.
        var reached = new HashSet<CandidateKey>();
        Visit(root);
        // Sorted by plugin id, so two contexts can be compared with SequenceEqual.
        return ImmutableCollectionsMarshal.AsImmutableArray(
            reached.OrderBy(static candidate => candidate.PluginId, StringComparer.Ordinal).ToArray());

        void Visit(CandidateKey candidate)
        {
            // Add doubles as the visited check, so cycles in the parent relation terminate.
            if (!reached.Add(candidate) ||
                !selected.Any(item => item.Key == candidate))
            {
                return;
            }

            foreach (var parent in graph.Resolve(candidate, available).Parents)
            {
                Visit(parent);
            }
        }
    }
}
