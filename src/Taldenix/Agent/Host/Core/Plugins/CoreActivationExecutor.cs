/*
 * Runs a prepared core-provider activation as one runtime operation: after checking the ledger
 * operation and that no earlier provider of the affected families or roles is live, it binds,
 * prepares and initializes each package under a per-provider deadline, then opens stores and
 * imports data per provider before health admission and promotion. Session-store opening evidence
 * is checked against the recorded writers and returned as store state with every result. Failures
 * close the initialization group, retire the new cohort and come back as a classified diagnostic.
 * A restart path re-admits a failed operation's committed providers and reuses the activation.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Keeps no mutable fields of its own; each call reads and changes the generation registry, upgrade
/// ledger, publication state and store-version tracker it is given, so results depend on their
/// state at the time of the call.
/// </summary>
public sealed class CoreActivationExecutor(
    PluginRuntimeOperations operations,
    PluginGenerationRegistry generations,
    PluginGenerationExecutor executor,
    PluginPublicationState publication,
    CoreUpgradeLedger ledger,
    CoreProviderPromotion promotion,
    CoreDataJournal journal,
    TimeProvider time,
    CoreMemoryStoreVersions memoryVersions,
    PluginDiscovery discovery,
    CoreActivationPlanner planner)
{
    private readonly PluginRuntimeOperations operations = operations;
    private readonly PluginGenerationRegistry generations = generations;
    private readonly PluginGenerationExecutor executor = executor;
    private readonly PluginPublicationState publication = publication;
    private readonly CoreUpgradeLedger ledger = ledger;
    private readonly CoreProviderPromotion promotion = promotion;
    private readonly CoreDataJournal journal = journal;
    private readonly TimeProvider time = time;
    private readonly CoreMemoryStoreVersions memoryVersions = memoryVersions;
    private readonly PluginDiscovery discovery = discovery;
    private readonly CoreActivationPlanner planner = planner;

    // Activation has one upper bound for binding through health admission.
    internal async Task<CorePromotionResult> ActivateAsync(
        PluginGenerationFactory factory,
        PreparedCoreActivation prepared,
        ImmutableArray<CoreInitialContext> contexts,
        CoreActivationStoreState ownedSnapshots,
        bool retry = false,
        TimeSpan? timeout = null,
        Action<CandidateKey>? loading = null,
        Action? admitted = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(prepared);
        // FreezeContexts throws unless the contexts cover exactly the prepared candidates, so a
        // mismatched list fails here, before the prepared activation is claimed or any runtime
        // work starts.
        contexts = FreezeContexts(prepared, contexts);
        // Without a timeout the readiness default is used. The bound checked next is uint.MaxValue
        // - 1 milliseconds, about 49.7 days; zero, negative or longer values throw
        // ArgumentOutOfRangeException. The same deadline later seeds each provider's budget and is
        // passed to promotion.
        var deadline = timeout ?? CoreReadinessAttempt.DefaultTimeout;
        // Native wait handles cannot represent a provider promise forever and
        // loader readiness must leave their Stop request exactly representable.
        if (deadline <= TimeSpan.Zero || deadline > TimeSpan.FromMilliseconds(uint.MaxValue - 1L))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        // From this call on, cleanup of the prepared activation is owed: either the catch below or
        // the finally at the end of the local RunAsync calls FinishExecution and disposes it.
        prepared.Claim();
        Task<CorePromotionResult> operation;
        // No caller cancellation token is passed in, so cancellation inside the run comes only
        // from the stopping token that the runtime operations hand to the local RunAsync.
        try { operation = operations.RunAsync(RunAsync, default); }
        // The callback owns this pipeline only after execution admission has
        // been delegated. Deterministic startup validation must not strand it.
        catch { prepared.FinishExecution(); await prepared.DisposeAsync().ConfigureAwait(false); throw; }
        return await operation.ConfigureAwait(false);

        // Cancellation or any other exception raised after the initialization group has begun is
        // caught, classified and ends in retirement; exceptions from the checks before that point
        // propagate to the caller.
        async Task<CorePromotionResult> RunAsync(CancellationToken stopping)
        {
            try
            {
                // Shared runtime-cell entry is held through terminal cleanup.
                using var activationScope = await operations.EnterLoadAsync(false, stopping).ConfigureAwait(false);
                // Single throws when the ledger holds no operation, or more than one, with this
                // id, so an unknown operation fails before its run and phase are checked.
                var prior = ledger.Current.Operations.Single(item => item.OperationId == prepared.OperationId);
                // The run must belong to the current generation registry and the operation must be
                // in Activating (both callers advance it there); any other phase is refused.
                if (prepared.RunId != this.generations.RunId || prior.RunId != prepared.RunId ||
                    prior.Phase != CoreUpgradePhase.Activating)
                    throw new InvalidOperationException("Core execution requires the current activation or recovery operation.");
                CoreUpgradeLedger.ValidateEffectiveMapping(prior, prepared.Effective, prepared.Recovered);
                prepared.RequireExternalParents(this.generations);
                // This snapshot serves twice: the check below requires none of its generations to
                // share an affected family or role, and DisposeAsync later retires only affected
                // generations that are absent from it.
                var before = generations.Capture();
                // Example: bindings (core.session-store to plugin A) and (core.x to plugin B) give
                // families {A, B} and roles {core.session-store, core.x}; any live generation of A
                // or B, or any generation declaring either role, stops activation.
                var families = new HashSet<string>(prepared.Effective.Select(binding => binding.Candidate.PluginId), StringComparer.Ordinal);
                var roles = new HashSet<string>(prepared.Effective.Select(binding => binding.RoleId), StringComparer.Ordinal);
                if (before.Any(owner => families.Contains(owner.Candidate.PluginId) ||
                    owner.Manifest.Roles.Any(role => roles.Contains(role.Id))))
                    throw new InvalidOperationException("Every previous provider of the affected roles must physically retire before group execution.");
                // The group returned here is passed to every package's preparation and is closed
                // first on each failure path, before retirement.
                var group = generations.BeginCoreInitialization(ledger, publication, prepared.OperationId, prepared.Effective);
                var providers = new List<CoreProviderInitialization>();
                // Maps each session-store provider to its latest evidence; RuntimeStoreState
                // copies its values into every returned result, so evidence gathered before a
                // failure is still reported.
                var storeEvidence = new Dictionary<CandidateKey, CoreStoreActivationEvidence>();
                // Starts with the external parents and gains each package's runtime once its load
                // evidence completes; a parent not present yet makes the lookup during binding
                // throw, which is reported as a Binding failure.
                var available = prepared.ExternalParents.ToDictionary(owner => owner.Candidate);
                // Names the candidate currently being handled and is attached to most failure
                // diagnostics; it stays null until the first package is entered.
                CandidateKey entering = null!;
                // Updated before each stage so the generic failure diagnostic can say where
                // activation stopped; for example a fault thrown by executor.PrepareAsync is
                // reported as failing during Preparation.
                var phase = "Binding";
                try
                {
                    CoreUpgradeDiagnostic activationFailure;
                    try
                    {
                        // The switch step moves from LoadNewCore for the package loop to
                        // ImportHandoff for stores and CheckHealth for admission.
                        ledger.SwitchStep(prepared.OperationId, CoreSwitchStep.LoadNewCore);
                        foreach (var package in prepared.Packages)
                        {
                            stopping.ThrowIfCancellationRequested();
                            // Before each further package every budget already issued is checked,
                            // so a provider whose deadline ran out while a later package was
                            // binding still fails the activation under its own candidate.
                            if (providers.FirstOrDefault(provider => provider.Budget.HasExpired) is { } expiredProvider)
                                throw new CoreInitializationTimeoutException(expiredProvider.Generation.Candidate);
                            entering = package.Candidate;
                            loading?.Invoke(entering);
                            phase = "Binding";
                            // Parents are resolved in the package's declared order, so packages
                            // have to arrive after the packages they depend on.
                            var parents = package.Parents.Select(parent => available[parent]).ToImmutableArray();
                            var bound = await factory.BindPreparedAsync(
                                package.Take(),
                                parents,
                                stopping).ConfigureAwait(false);
                            phase = "Preparation";
                            // The load returned here is disposed by the finally around the rest of
                            // this iteration, whether initialization succeeds, disables itself or
                            // throws.
                            var load = await executor.PrepareAsync(factory, bound, stopping, group).ConfigureAwait(false);
                            try
                            {
                                // Single throws if no frozen context, or several, name this
                                // candidate.
                                var context = contexts.Single(item => item.Candidate == entering);
                                // Each provider gets its own budget built from the same deadline
                                // and time provider; all of them are disposed in the outer
                                // finally.
                                var budget = new CoreInitializationBudget(deadline, time);
                                // The readiness context lists the provider's role ids sorted
                                // ordinally, so it does not depend on manifest order.
                                providers.Add(new(load.Runtime, new CoreReadinessContext(
                                    prepared.OperationId,
                                    load.Runtime.Lifetime.GenerationId,
                                    context.Revision,
                                    [.. load.Runtime.Manifest.Roles.Select(role => role.Id).Order(StringComparer.Ordinal)],
                                    context.SessionId,
                                    context.ExecutionContextId) { RoleState = context.RoleState }, budget));
                                // The interrupted-load mark is live until initialization has
                                // returned, but no participant may receive control until the
                                // freshly generated reader matches the previous writer.
                                if (CoreMemoryStoreVersions.OwnsRole("core.session-store", entering))
                                    await RequireMemoryWriterAsync(
                                        load.Runtime,
                                        new(CoreStoreEvidenceKind.NotOpened, null!, null, null, null, null, null!, null!, null),
                                        stopping).ConfigureAwait(false);
                                phase = "Initialization";
                                try
                                {
                                    // InitializeAsync races this load against every issued budget;
                                    // a null result means no executable entry was produced and
                                    // becomes a failure.
                                    var active = await InitializeAsync(load).ConfigureAwait(false);
                                    if (active is null)
                                        throw new InvalidOperationException("Interrupted-load evidence suppressed the core provider's executable entry.");
                                }
                                // A voluntary self-disable is classified before a
                                // ledger phase is written. Between here and
                                // LoadCompleted the group and journal are both intact.
                                catch (PluginSelfDisabledException)
                                {
                                    // Evidence is completed even for a self-disable, then the
                                    // dedicated exception carries the provider's own reason, or a
                                    // fixed text when it gives none, to the classifier.
                                    await load.CompleteEvidenceAsync().ConfigureAwait(false);
                                    throw new CoreProviderSelfDisabledException(
                                        entering,
                                        load.Runtime.Lifetime.SelfDisableReason ??
                                            "The core provider turned itself off during its start.");
                                }
                                // A crash between here and LoadCompleted is ordinary
                                // interrupted load. The repair tooling needs the exact
                                // success order; this is not a readiness proof.
                                phase = "LoadEvidence";
                                await load.CompleteEvidenceAsync().ConfigureAwait(false);
                                // Only after its load evidence completes is the runtime offered as
                                // a parent to later packages.
                                available.Add(entering, load.Runtime);
                            }
                            finally
                            {
                                await load.DisposeAsync();
                            }
                        }
                        // Store work starts only after every package has loaded, and runs in
                        // provider load order.
                        phase = "DataStore";
                        ledger.SwitchStep(prepared.OperationId, CoreSwitchStep.ImportHandoff);
                        // Store opening and import run inside the scope that
                        // CoreInitializationBudget.PauseAll returns for all budgets, which is left
                        // when this block ends; budgets are not checked again in this loop.
                        using (CoreInitializationBudget.PauseAll(providers.Select(provider => provider.Budget)))
                        {
                            foreach (var provider in providers)
                            {
                                entering = provider.Generation.Candidate;
                                // The store comes from the currently published generation for the
                                // provider's plugin id; a provider without one still goes through
                                // the journal import with a null store.
                                var store = publication.Current.Generations.GetValueOrDefault(
                                    entering.PluginId)?.CoreDataStore;
                                CoreStoreOpeningContext? expected = null;
                                if (store is not null && CoreMemoryStoreVersions.OwnsRole(
                                    "core.session-store", entering))
                                {
                                    // Only a session-store owner that has a data store gets an
                                    // opening context; keeping it in expected lets every later
                                    // evidence check for this provider compare against the
                                    // previous writer it names.
                                    var context = await memoryVersions.OpeningContextAsync(
                                        entering,
                                        prepared.OperationId,
                                        stopping).ConfigureAwait(false);
                                    expected = context;
                                    await store.InvokeAsync(PluginInvocationKind.Readiness, async (participant, token) =>
                                    {
                                        // Participants that do not implement the opening interface
                                        // are skipped.
                                        if (participant is not ICoreDataStoreOpening opening) return true;
                                        CoreStoreOpeningEvidence evidence;
                                        try
                                        {
                                            var openingEvidence = await opening.PrepareOpeningAsync(
                                                context, token).ConfigureAwait(false);
                                            evidence = CoreStoreEvidenceCopy.Evidence(openingEvidence);
                                        }
                                        catch (CoreStoreOpeningException failure)
                                        {
                                            // A failed preparation still records its evidence
                                            // before the failure is rethrown as
                                            // CoreStoreActivationFailure, which the classifier
                                            // reports with the store's error code or
                                            // memory-store-opening-failed when none is given.
                                            var failed = CoreStoreEvidenceCopy.Evidence(failure.Evidence);
                                            await RequireMemoryWriterAsync(
                                                provider.Generation,
                                                failed,
                                                token,
                                                expected).ConfigureAwait(false);
                                            throw new CoreStoreActivationFailure(
                                                failed.ErrorCode ?? "memory-store-opening-failed",
                                                failed.Message ?? "The Memory store opening failed.");
                                        }
                                        await RequireMemoryWriterAsync(
                                            provider.Generation,
                                            evidence,
                                            token,
                                            expected).ConfigureAwait(false);
                                        return true;
                                    },
                                    stopping).ConfigureAwait(false);
                                }
                                // Import failure still has a concrete provider. The
                                // promotion path is the one place that prepares the
                                // provider-specific rollback and superseded identity.
                                await journal.ImportAsync(
                                    provider.Generation,
                                    store,
                                    stopping,
                                    prepared.OperationId).ConfigureAwait(false);
                                // Opening follows the import. An opening exception records its
                                // evidence and becomes CoreStoreActivationFailure; any other
                                // exception first tries to read the receipt of whatever was
                                // opened, so a store opened before the failure is still recorded,
                                // and then rethrows unchanged.
                                if (store is not null)
                                    await store.InvokeAsync(PluginInvocationKind.Readiness, async (participant, token) =>
                                    {
                                        try
                                        {
                                            await participant.OpenAsync(token).ConfigureAwait(false);
                                        }
                                        catch (CoreStoreOpeningException failure)
                                        {
                                            var evidence = CoreStoreEvidenceCopy.Evidence(failure.Evidence);
                                            await RequireMemoryWriterAsync(
                                                provider.Generation,
                                                evidence,
                                                token,
                                                expected).ConfigureAwait(false);
                                            throw new CoreStoreActivationFailure(
                                                evidence.ErrorCode ?? "memory-store-opening-failed",
                                                evidence.Message ??
                                                    "The Memory store opening failed.");
                                        }
                                        catch
                                        {
                                            // Reading the receipt may itself throw; that is only
                                            // logged, so the original failure is what propagates.
                                            CoreStoreOpeningReceipt? opened = null;
                                            try
                                            {
                                                if (participant is ICoreDataStoreOpening failedOpening)
                                                    opened = CoreStoreEvidenceCopy.Receipt(failedOpening.OpeningReceipt);
                                            }
                                            catch (Exception receiptFailure)
                                            {
                                                Log.Warning(
                                                    "The failed opening's receipt could not be read {Cause}",
                                                    ExceptionLogText.Cause(receiptFailure));
                                            }
                                            // Recording uses CancellationToken.None so the receipt
                                            // of a partly opened store is still checked even when
                                            // the failure came from cancellation.
                                            if (opened is not null)
                                                await RequireMemoryWriterAsync(
                                                    provider.Generation,
                                                    new(
                                                        CoreStoreEvidenceKind.Opened,
                                                        opened.Store,
                                                        null,
                                                        null,
                                                        null,
                                                        opened,
                                                        null,
                                                        null,
                                                        null),
                                                    CancellationToken.None).ConfigureAwait(false);
                                            throw;
                                        }
                                        // After a successful open, a receipt exposed by the
                                        // participant is recorded as Opened evidence, replacing
                                        // any earlier Prepared or NotOpened entry for this
                                        // provider.
                                        if (participant is ICoreDataStoreOpening { OpeningReceipt: { } openedReceipt })
                                            await RequireMemoryWriterAsync(
                                                provider.Generation,
                                                new(
                                                    CoreStoreEvidenceKind.Opened,
                                                    openedReceipt.Store,
                                                    null,
                                                    null,
                                                    null,
                                                    openedReceipt,
                                                    null,
                                                    null,
                                                    null),
                                                token).ConfigureAwait(false);
                                        return true;
                                    },
                                    stopping).ConfigureAwait(false);
                            }
                        }
                        phase = "HealthAdmission";
                        ledger.SwitchStep(prepared.OperationId, CoreSwitchStep.CheckHealth);
                        // Recovered activations skip advancing the ledger to CheckingHealth; a
                        // fresh activation advances it before promotion.
                        if (!prepared.Recovered)
                            await ledger.AdvanceAsync(prepared.OperationId, CoreUpgradePhase.CheckingHealth, cancellationToken: stopping).ConfigureAwait(false);
                        // A successful promotion result is returned directly; an exception thrown
                        // by promotion is handled by the catch below like a load failure.
                        return await promotion.CheckAndPromoteUnderLoadAsync(
                            prepared.OperationId,
                            [.. providers],
                            prepared.Recovered,
                            deadline,
                            RuntimeStoreState(),
                            stopping,
                            admitted).ConfigureAwait(false);
                    }
                    catch (Exception failure)
                    {
                        // Closing the group comes before classification and before the cohort is
                        // retired.
                        group.Close();
                        // Only the listed exception types get their own codes; anything else,
                        // cancellation included, becomes core-activation-failed. Timeout and
                        // self-disable diagnostics name the exception's candidate, while
                        // store-in-use names none and carries the store directory as its message.
                        if (failure is CoreStoreActivationFailure storeFailure)
                            activationFailure = new(storeFailure.Code, storeFailure.Message, false, entering);
                        // Creation and import happen between provider hosts. Either
                        // side of that boundary leaves a quiet, rollback-owning group.
                        else if (failure is CoreInitializationTimeoutException timedOut)
                            activationFailure = new("core-initialization-timedout", "Core executable startup exceeded its initialization deadline.", false, timedOut.Candidate);
                        else if (failure is SessionStoreInUseException storeInUse)
                            activationFailure = new("session-store-in-use", storeInUse.StoreDirectory, false);
                        else if (failure is CoreProviderSelfDisabledException selfDisabled)
                            activationFailure = new("core-provider-self-disabled", selfDisabled.Reason, false, selfDisabled.Candidate);
                        // Carry the failing phase and exception type with the message.
                        else
                            activationFailure = new("core-activation-failed", $"Core provider activation failed during {phase} ({failure.GetType().FullName}): {failure.Message}", false, entering);
                    }
                    try
                    {
                        // Retirement after a failure gives Retired with the classified diagnostic;
                        // if retirement throws, the result is RetirementFailed and the cleanup
                        // cause replaces that diagnostic. Both carry the store evidence gathered
                        // so far.
                        await DisposeAsync().ConfigureAwait(false);
                        return new(
                            CorePromotionOutcome.Retired,
                            Diagnostic: activationFailure,
                            StoreState: RuntimeStoreState());
                    }
                    catch (Exception cleanupFailure)
                    {
                        return new(
                            CorePromotionOutcome.RetirementFailed,
                            Diagnostic: new(
                                "core-retirement-failed",
                                "Core provider cleanup failed " +
                                    ExceptionLogText.Cause(cleanupFailure),
                                false,
                                entering),
                            StoreState: RuntimeStoreState());
                    }
                }
                finally
                {
                    // Budgets are disposed on every exit, successful promotion included.
                    foreach (var provider in providers)
                        await provider.Budget.DisposeAsync().ConfigureAwait(false);
                }

                // The collection expression copies the current values into a new array, so later
                // evidence changes do not alter a state already returned.
                CoreActivationStoreState RuntimeStoreState() =>
                    new([.. storeEvidence.Values]);

                // Checks one piece of session-store opening evidence against the known writers and
                // records it under the owner's candidate; owners that do not declare
                // core.session-store are ignored.
                async Task RequireMemoryWriterAsync(
                    PluginHostedGeneration owner,
                    CoreStoreOpeningEvidence value,
                    CancellationToken token,
                    CoreStoreOpeningContext? expected = null)
                {
                    if (!owner.Manifest.Roles.Any(role => role.Id == "core.session-store"))
                        return;
                    var evidence = CoreStoreEvidenceCopy.Evidence(value);
                    var receipt = evidence.Receipt;
                    // Evidence without a receipt, such as the NotOpened mark used before
                    // initialization, is recorded only while no provider's entry is Opened, so it
                    // never overwrites a committed observation.
                    if (receipt is null)
                    {
                        if (!storeEvidence.Values.Any(item => item.Evidence.Kind == CoreStoreEvidenceKind.Opened))
                            storeEvidence[owner.Candidate] = CoreStoreEvidenceCopy.Capture(
                                "core.session-store",
                                owner.Candidate,
                                RequiredBindings(owner),
                                evidence);
                        return;
                    }
                    // An unchanged prepared image still belongs to the previous writer.
                    if (evidence.Kind == CoreStoreEvidenceKind.Prepared &&
                        evidence.Store is { } observedStore &&
                        evidence.BeforeImageFingerprint is { Length: > 0 } beforeImage &&
                        evidence.ObservedImageFingerprint is { } observedImage &&
                        beforeImage == observedImage &&
                        expected?.ExpectedStore is { } expectedStore &&
                        expected.Previous is { } previous &&
                        expected.PreviousPackageDirectory is { } previousDirectory &&
                        receipt.Writer == previous &&
                        receipt.Store.Location == expectedStore.Location &&
                        observedStore.Location == expectedStore.Location &&
                        memoryVersions.MatchesWriter(
                            new CandidateKey(previous.PluginId, previous.Version, previousDirectory),
                            receipt))
                    {
                        // Reached only for Prepared evidence whose before and observed
                        // fingerprints agree, whose locations equal the expected store, and whose
                        // receipt writer is the recorded previous provider accepted by
                        // MatchesWriter; it stays Prepared and follows the same no-Opened-yet
                        // rule.
                        if (!storeEvidence.Values.Any(item => item.Evidence.Kind == CoreStoreEvidenceKind.Opened))
                            storeEvidence[owner.Candidate] = CoreStoreEvidenceCopy.Capture(
                                "core.session-store",
                                owner.Candidate,
                                RequiredBindings(owner),
                                evidence);
                        return;
                    }
                    // Any other evidence with a receipt is treated as Opened and first stored
                    // without a candidate or bindings, so if resolution below throws, the returned
                    // state still shows an unresolved Opened writer, which RestartCommittedAsync
                    // refuses to recover from.
                    evidence = evidence with { Kind = CoreStoreEvidenceKind.Opened };
                    var unresolved = CoreStoreEvidenceCopy.Capture(
                        "core.session-store",
                        null,
                        ImmutableArray<CoreRoleCandidate>.Empty,
                        evidence);
                    storeEvidence[owner.Candidate] = unresolved;
                    CoreStoreActivationEvidence? resolved;
                    // The owner is taken as writer when the opened store's location matches the
                    // receipt and MatchesWriter accepts the owner; otherwise the committed writer
                    // is looked up using the caller's owned snapshots.
                    if (evidence.Store is { } openedStore &&
                        openedStore.Location == receipt.Store.Location &&
                        memoryVersions.MatchesWriter(owner.Candidate, receipt))
                        resolved = CoreStoreEvidenceCopy.Capture(
                            "core.session-store",
                            owner.Candidate,
                            RequiredBindings(owner),
                            evidence);
                    else
                        resolved = await memoryVersions.ResolveCommittedWriterAsync(
                            unresolved,
                            ownedSnapshots,
                            token).ConfigureAwait(false);
                    // When neither resolves a candidate, the unresolved entry stays and
                    // memory-store-unverified is raised.
                    if (resolved?.Candidate is not { } writer)
                        throw new CoreStoreActivationFailure(
                            "memory-store-unverified",
                            "The observed committed Memory writer has no verified package and actual dependency mapping.");
                    // Once resolved, the writer is reported to the store versions, the entry is
                    // replaced with the resolved evidence, and the committed bindings of the whole
                    // current state are protected.
                    await memoryVersions.ObserveOpenedAsync(writer, receipt, token).ConfigureAwait(false);
                    storeEvidence[owner.Candidate] = resolved;
                    memoryVersions.ProtectCommittedBindings(RuntimeStoreState());
                }

                // Races this load's initialization against the expiration of every budget issued
                // so far. When no budget reports expiry, initialization is awaited for its result
                // or fault. Otherwise the group is closed, the initialization is awaited with its
                // outcome discarded while the cohort retires, and a timeout naming the expired
                // provider is thrown.
                async Task<PublishedPluginGeneration> InitializeAsync(
                    PluginGenerationActivation load)
                {
                    var initialized = load.InitializeAsync(retry, stopping);
                    await Task.WhenAny(providers.Select(provider =>
                        provider.Budget.Expiration).Append(initialized)).ConfigureAwait(false);
                    if (providers.FirstOrDefault(provider =>
                        provider.Budget.HasExpired) is not { } expired)
                        return await initialized.ConfigureAwait(false);

                    // Close before making the operation task's start/dispose work
                    // visible. Only then leave the quiet scope and settle.
                    group.Close();
                    await Task.WhenAll(
                        SettleInitializationAsync(initialized),
                        DisposeAsync()).ConfigureAwait(false);
                    throw new CoreInitializationTimeoutException(expired.Generation.Candidate);
                }

                // Retires affected generations that appeared since the snapshot plus every
                // provider loaded here, each once. All retirements are begun before any is
                // awaited; the second WhenAll waits for the tasks those begin calls returned.
                async Task DisposeAsync()
                {
                    // The core always precedes its dependents. A new failed core
                    // must retire the whole cohort, and an existing core carries
                    // the whole still-provisional cohort.
                    var retirements = await Task.WhenAll(generations.Capture()
                        .Where(owner => !before.Contains(owner) &&
                            families.Contains(owner.Candidate.PluginId))
                        .Concat(providers.Select(provider => provider.Generation))
                        .Distinct()
                        .ToArray()
                        .Select(owner => generations.BeginRetirementAsync(
                            owner,
                            false))).ConfigureAwait(false);
                    await Task.WhenAll(retirements).ConfigureAwait(false);
                }
            }
            finally
            {
                prepared.FinishExecution();
                await prepared.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds a store state from running session-store providers: only healthy generations whose
    /// published generation has the same candidate and a data store are read, and those exposing no
    /// receipt are skipped.
    /// </summary>
    internal async Task<CoreActivationStoreState> CaptureOwnedStoresAsync(
        CancellationToken cancellationToken)
    {
        var stores = new List<CoreStoreActivationEvidence>();
        foreach (var owner in generations.Capture().Where(item =>
            item.IsHealthy && item.Manifest.Roles.Any(
                role => role.Id == "core.session-store")))
        {
            if (!publication.Current.Generations.TryGetValue(
                owner.Candidate.PluginId,
                out var generation) || generation.Candidate != owner.Candidate ||
                generation.CoreDataStore is not { } store) continue;
            // The receipt is read through a readiness invocation and copied; a participant without
            // the opening interface yields null.
            var receipt = await store.InvokeAsync(
                PluginInvocationKind.Readiness,
                (participant, _) => ValueTask.FromResult(
                    participant is ICoreDataStoreOpening opening
                        ? CoreStoreEvidenceCopy.Receipt(opening.OpeningReceipt)
                        : null),
                cancellationToken).ConfigureAwait(false);
            if (receipt is null)
                continue;
            // A receipt accepted by MatchesWriter gets the owner's candidate and required
            // bindings; otherwise it is recorded as an unresolved Opened entry with no bindings.
            var matches = memoryVersions.MatchesWriter(owner.Candidate, receipt);
            stores.Add(CoreStoreEvidenceCopy.Capture(
                "core.session-store",
                matches ? owner.Candidate : null,
                matches ? RequiredBindings(owner) : ImmutableArray<CoreRoleCandidate>.Empty,
                new(
                    CoreStoreEvidenceKind.Opened,
                    receipt.Store,
                    null,
                    null,
                    null,
                    receipt,
                    null,
                    null,
                    null)));
        }
        return new(stores.ToArray().ToImmutableArray());
    }

    /// <summary>
    /// Collects the roles of the generation and of each ancestor reached through required
    /// dependencies, matched by plugin id or by a parent role equal to the declared id. Example: A
    /// requires B by id and C only optionally, B requires a role D provides; the result holds the
    /// roles of A, B and D, not C.
    /// </summary>
    private static ImmutableArray<CoreRoleCandidate> RequiredBindings(
        PluginHostedGeneration generation)
    {
        var required = new HashSet<PluginHostedGeneration>();
        Visit(generation);
        return [.. required.SelectMany(item => item.Manifest.Roles.Select(
            role => new CoreRoleCandidate(role.Id, item.Candidate)))];

        void Visit(PluginHostedGeneration item)
        {
            // A generation already in the set is not visited again, so shared ancestors are listed
            // once and a cycle ends.
            if (!required.Add(item)) return;
            foreach (var parent in item.Parents.Where(parent =>
                item.Manifest.Dependencies.Any(dependency =>
                    dependency.Required &&
                    (dependency.Id == parent.Candidate.PluginId ||
                     parent.Manifest.Roles.Any(role => role.Id == dependency.DeclaredId)))))
            {
                Visit(parent);
            }
        }
    }

    // A dependency chain can safely be discovered from the core mapping, but
    // its identity must still come from the executor's captured readiness
    // context.
    internal static ImmutableArray<CoreInitialContext> CoverDependents(
        PreparedCoreActivation prepared,
        ImmutableArray<CoreInitialContext> contexts)
    {
        // With no contexts, or a null first entry, the input is returned untouched. Otherwise the
        // first context is the template: each distinct effective candidate lacking a context gets
        // one copying its revision, session and execution context ids, no RoleState. Example:
        // contexts [A] with effective A and B give [A, B].
        if (contexts.IsDefaultOrEmpty || contexts[0] is not { } template)
            return contexts;
        var result = new List<CoreInitialContext>();
        foreach (var context in contexts)
            result.Add(context);
        result.AddRange(prepared.Effective.Select(binding => binding.Candidate)
            .Distinct()
            .Where(candidate => !contexts.Any(context => context?.Candidate == candidate))
            .Select(candidate => new CoreInitialContext(
                candidate,
                template.Revision,
                template.SessionId,
                template.ExecutionContextId)));
        return [.. result];
    }

    // An explicit activation snapshot is the caller-owned identity of the
    // core users. A status query may have observed a freshly restarted
    // generation in the interval after compatibility preparation, so its live
    // callback context must not replace that captured generation. Recovery
    // needs session identity only; its prepared initialization callback is the
    // one place that owns a store-specific recovery revision.
    internal static ImmutableArray<CoreInitialContext> FreezeContexts(
        PreparedCoreActivation prepared,
        ImmutableArray<CoreInitialContext> contexts)
    {
        // The list must be non-empty, with no null and no negative revision, and its candidates
        // ordered by plugin id must equal the distinct effective candidates in that order; a
        // duplicate or missing candidate throws. Each context is then copied with its role state
        // frozen to the role ids its candidate binds.
        if (contexts.IsDefaultOrEmpty || contexts.Any(context =>
                context is null || context.Revision < 0) ||
            !contexts.Select(context => context.Candidate).OrderBy(
                    candidate => candidate.PluginId, StringComparer.Ordinal)
                .SequenceEqual(prepared.Effective.Select(binding => binding.Candidate).Distinct()
                    .OrderBy(candidate => candidate.PluginId, StringComparer.Ordinal)))
            throw new ArgumentException(
                "Initial contexts must exactly cover the prepared core providers.",
                nameof(contexts));
        return [.. contexts.Select(context => context with
        {
            RoleState = CoreRoleState.Freeze(
                context.RoleState,
                prepared.Effective.Where(binding => binding.Candidate == context.Candidate)
                    .Select(binding => binding.RoleId)),
        })];
    }

    /// <summary>
    /// Awaits an initialization that lost the race with a budget and discards its outcome, so the
    /// timeout thrown afterwards is the only error reported.
    /// </summary>
    private static async Task SettleInitializationAsync(Task initialization)
    {
        try { await initialization.ConfigureAwait(false); }
        // The initialization task, when separately observed, owns the actual
        // provider fault. Suppressing this secondary observation keeps
        // diagnostics sharp.
        catch (Exception) { }
    }

    // A cold start inside the application lifetime. It only runs after
    // discovery has failed to open a header of the group, that group's record
    // has committed to a failed phase, and every provider that ledger named
    // has completely retired -- so it cannot collide with a power loss: after
    // a machine reset the recorded roots under the core path are gone by the
    // time this runs.
    internal async Task<CorePromotionResult> RestartCommittedAsync(
        PluginGenerationFactory factory,
        Guid failedOperationId,
        CoreUpgradeDiagnostic failure,
        ImmutableArray<CoreRoleCandidate> effective,
        ImmutableArray<CoreInitialContext> contexts,
        CoreActivationStoreState stores,
        Action? admitted,
        CancellationToken cancellationToken)
    {
        // An Opened entry with a receipt but no resolved candidate means the committed writer is
        // unknown; recovery stops at once with memory-store-unverified and the input store state.
        if (stores.Stores.Any(item => item.Candidate is null &&
            item.Evidence is { Kind: CoreStoreEvidenceKind.Opened, Receipt: not null }))
            return new(
                CorePromotionOutcome.Retired,
                Diagnostic: new(
                    "memory-store-unverified",
                    "An unresolved committed writer cannot admit a recovery activation.",
                    false),
                StoreState: stores);
        // The failed operation is marked Failed if it is not already, with CancellationToken.None
        // so that write is not cut short by cancellation.
        var failedOperation = await this.ledger.GetAsync(
            failedOperationId, cancellationToken).ConfigureAwait(false);
        if (failedOperation.Phase is not CoreUpgradePhase.Failed)
        {
            await this.ledger.RecordFailureAsync(
                failedOperationId, failure, CancellationToken.None).ConfigureAwait(false);
        }
        // A live generation of an affected plugin id or role means the failed cohort has not fully
        // retired; this throws to the caller instead of becoming a result.
        if (generations.Capture().Any(item => FamilyFailed(item)))
            throw new InvalidOperationException("The failed store cohort has not completely retired.");

        // A committed provider may in turn protect its own store dependency.
        // The ordinary required-parent contract must be repeated for the fresh
        // prepared execution instead of entering mapping validation.
        foreach (var parent in stores.Stores
            .Where(item => item.Evidence.Kind == CoreStoreEvidenceKind.Opened)
            .SelectMany(item => item.RequiredBindings)
            .Where(parent => !effective.Any(item => item.RoleId == parent.RoleId))
            .Distinct())
        {
            // For each dependency a committed store protects whose role the restart does not
            // rebind, a generation with that exact candidate and role must be healthy, not
            // retiring and not fenced; otherwise recovery returns Retired with
            // memory-store-dependency-unavailable.
            if (!generations.Capture().Any(owner =>
                owner.Candidate == parent.Candidate && owner.IsHealthy &&
                !owner.RetirementRequested && !owner.Lifetime.IsFenced &&
                owner.Manifest.Roles.Any(role => role.Id == parent.RoleId)))
            {
                return new(
                    CorePromotionOutcome.Retired,
                    Diagnostic: new(
                        "memory-store-dependency-unavailable",
                        "A protected Memory dependency no longer has its recorded live identity.",
                        false,
                        parent.Candidate),
                    StoreState: stores);
            }
        }

        // Set only after the ledger admits the restart, so failures before admission write no
        // ledger record.
        Guid? admittedOperation = null;
        CoreUpgradeDiagnostic? admittedFailure = null;
        try
        {
            var scan = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
            // Discovery results are narrowed to candidates that the effective mapping names.
            var discovered = scan.Families.SelectMany(family => family.Candidates)
                .Where(candidate => effective.Any(binding => binding.Candidate == candidate.Key))
                .ToImmutableArray();
            var startupId = Guid.NewGuid();
            // The restart is admitted as a new operation with a fresh id and the effective role
            // ids, then walked through Validating and Preparing before the planner prepares it.
            var startup = await ledger.AdmitAsync(new CoreUpgradeRequest(
                startupId,
                null,
                effective,
                [.. effective.Select(binding => binding.RoleId)]), cancellationToken).ConfigureAwait(false);
            admittedOperation = startup.OperationId;
            foreach (var phase in new[] { CoreUpgradePhase.Validating, CoreUpgradePhase.Preparing })
            {
                await ledger.AdvanceAsync(startup.OperationId, phase, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            var prepared = await planner.PrepareAsync(startup.OperationId, effective, discovered, false, cancellationToken)
                .ConfigureAwait(false);
            // The prepared activation is disposed in the finally whatever ActivateAsync returns or
            // throws.
            PreparedCoreActivation? disposablePrepared = prepared;
            try
            {
                // The first context is the fallback template; an empty contexts array throws here
                // and ends as core-upgrade-restart-failed.
                var template = contexts[0];
                // Each distinct candidate takes its exact context, else one of the same plugin id,
                // else the template, with the candidate replaced. Example: contexts for A@1 and
                // B@1 with effective A@2 and C@1 give A@2 from A@1's context and C@1 from the
                // template.
                var activationContexts = effective.Select(binding => binding.Candidate)
                    .Distinct()
                    .Select(candidate => (contexts.FirstOrDefault(context => context.Candidate == candidate) ??
                        // Families are reactivated together. A core's role
                        // provider may be another candidate of the same plugin.
                        contexts.FirstOrDefault(context => context.Candidate.PluginId == candidate.PluginId) ?? template) with
                    {
                        Candidate = candidate,
                    }).ToImmutableArray();
                // ActivateAsync requires the operation to be in Activating.
                foreach (var phase in new[]
                {
                    CoreUpgradePhase.WaitingForSafePoint,
                    CoreUpgradePhase.RetiringDependents,
                    CoreUpgradePhase.RetiringTarget,
                    CoreUpgradePhase.Activating
                })
                {
                    await ledger.AdvanceAsync(startup.OperationId, phase, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
                // Retry is true and no timeout is given, so the default readiness deadline
                // applies; activation failures come back as results, and only exceptions thrown by
                // ActivateAsync itself reach the catch below.
                var result = await ActivateAsync(
                    factory,
                    prepared,
                    activationContexts,
                    stores,
                    true,
                    loading: null,
                    admitted: admitted).ConfigureAwait(false);
                // New store evidence is merged with the evidence passed in; on any outcome other
                // than Activated the restart operation is marked Failed with the activation
                // diagnostic, or the original failure when there is none.
                var promotedStores = CoreActivationStoreState.Merge(stores, result.StoreState);
                if (result.Outcome != CorePromotionOutcome.Activated)
                    await ledger.RecordFailureAsync(
                        startup.OperationId,
                        result.Diagnostic ?? failure,
                        CancellationToken.None).ConfigureAwait(false);
                return result with { StoreState = promotedStores };
            }
            finally
            {
                if (disposablePrepared is not null)
                    await disposablePrepared.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception restart)
        {
            // Any exception during the restart becomes core-upgrade-restart-failed, naming the
            // originally failing candidate.
            admittedFailure = new(
                "core-upgrade-restart-failed",
                "Starting the committed providers again failed " + ExceptionLogText.Cause(restart),
                false,
                failure.Candidate);
        }

        // Reached only after an exception. An admitted restart is marked Failed with that
        // diagnostic; a failure to record it is only logged so the result below is still returned.
        if (admittedOperation is { } operationId)
        {
            try
            {
                await ledger.RecordFailureAsync(
                    operationId,
                    admittedFailure ?? failure,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recordFailure)
            {
                Log.Error(
                    "Core restart {OperationId} failed and its outcome was not recorded {Cause}",
                    operationId,
                    ExceptionLogText.Cause(recordFailure));
            }
        }

        // RetirementFailed while any generation of the affected families or roles is still live,
        // otherwise Retired; the input store state is returned unchanged.
        return new(
            generations.Capture().Any(item => FamilyFailed(item))
                ? CorePromotionOutcome.RetirementFailed
                : CorePromotionOutcome.Retired,
            Diagnostic: admittedFailure,
            StoreState: stores);

        // A generation belongs to the failed cohort when it shares a plugin id with an effective
        // candidate or declares any effective role.
        bool FamilyFailed(PluginHostedGeneration owner) =>
            effective.Any(binding =>
                binding.Candidate.PluginId == owner.Candidate.PluginId ||
                owner.Manifest.Roles.Any(role => role.Id == binding.RoleId));
    }

}
