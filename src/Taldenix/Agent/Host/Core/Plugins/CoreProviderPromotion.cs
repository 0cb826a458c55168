/*
 * Promotes a cohort of newly initialized core plugin providers from provisional to active while a
 * core upgrade is checking health. The method first checks that the cohort, the ledger's current
 * operation and the shared initialization group all describe the same role mapping. It then seals
 * the group and runs readiness attempts layer by layer, where each layer holds the providers of
 * the lowest remaining stage whose in-cohort parents are already ready. When every layer is ready,
 * it re-verifies the published provisional exports, commits the ledger and journal, selects the
 * cohort as core service providers and opens admission. Any failure closes the group and retires
 * the whole cohort, returning a diagnostic instead.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Atomically admits and activates core services only after bounded readiness succeeds.</summary>
public sealed class CoreProviderPromotion
{
    private readonly PluginGenerationRegistry generations;
    private readonly PluginPublicationState publication;
    private readonly CoreUpgradeLedger ledger;
    private readonly CoreDataJournal journal;
    private readonly CoreMemoryStoreVersions memoryVersions;

    /// <summary>Creates a promotion coordinator.</summary>
    public CoreProviderPromotion(PluginGenerationRegistry generations, PluginPublicationState publication,
        CoreUpgradeLedger ledger, CoreDataJournal journal, CoreMemoryStoreVersions memoryVersions)
    {
        this.generations = generations;
        this.publication = publication;
        this.ledger = ledger;
        this.journal = journal;
        this.memoryVersions = memoryVersions;
    }

    /// <summary>
    /// Returns Activated only when every provider passes readiness and every later step succeeds;
    /// otherwise it returns Retired or RetirementFailed with a diagnostic. The optional admitted
    /// callback runs after the registry activates the cohort and before each provider's readiness
    /// is activated.
    /// </summary>
    internal async Task<CorePromotionResult> CheckAndPromoteUnderLoadAsync(Guid operationId,
        ImmutableArray<CoreProviderInitialization> providers, bool recovered, TimeSpan? timeout,
        CoreActivationStoreState stores, CancellationToken stopping, Action? admitted = null)
    {
        // The cohort must be nonempty, contain no null provider, generation or context, and name
        // each plugin id once under ordinal comparison.
        if (providers.IsDefaultOrEmpty || providers.Any(provider => provider is null || provider.Generation is null || provider.Context is null)
            || providers.Select(provider => provider.Generation.Candidate.PluginId).Distinct(StringComparer.Ordinal).Count() != providers.Length)
            throw new ArgumentException("A distinct nonempty cohort of initialized providers is required.", nameof(providers));
        TimeSpan deadline = timeout ?? CoreReadinessAttempt.DefaultTimeout;
        // Rejects a zero or negative timeout, and one above uint.MaxValue minus one milliseconds,
        // which is the largest finite timeout Task.WaitAsync accepts.
        if (deadline <= TimeSpan.Zero || deadline > TimeSpan.FromMilliseconds(uint.MaxValue - 1))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        // Fails early if the operation belongs to another run or has left its health phase; the
        // same check runs again just before committing.
        CoreUpgradeOperation operation = CurrentHealthOperation(operationId, recovered);
        var cohort = providers.Select(provider => provider.Generation).ToArray();
        // Builds one binding per manifest role, pairing the role id with its provider's candidate,
        // sorted by role id so it can be compared element by element with the group's mapping; for
        // example, roles b and a from one provider become the sequence a, b.
        ImmutableArray<CoreRoleCandidate> effective = CoreUpgradeLedger.ValidateEffectiveMapping(operation,
            ImmutableCollectionsMarshal.AsImmutableArray(providers.SelectMany(provider => provider.Generation.Manifest.Roles.Select(role => new CoreRoleCandidate(role.Id, provider.Generation.Candidate)))
                .OrderBy(binding => binding.RoleId, StringComparer.Ordinal)
                .ToArray()), recovered);
        CoreInitializationGroup group = providers[0].Generation.CoreInitialization
            ?? throw new InvalidOperationException("Core promotion requires an initialization group.");
        if (group.OperationId != operationId || group.Recovered != recovered
            || !group.Effective.SequenceEqual(effective))
            throw new InvalidOperationException("Core promotion requires the current group's exact operation and mapping.");
        // The snapshot is taken before sealing. Every readiness attempt, admission preparation and
        // activation looks up its generation in it, so a plugin id missing from the snapshot
        // throws and becomes a promotion failure.
        PluginPublication initial = await publication.GetSnapshotAsync(stopping).ConfigureAwait(false);
        generations.SealCoreInitialization(group, cohort);
        var attempts = new List<CoreReadinessAttempt>();
        CoreUpgradeOperation? promotion = null;
        CoreUpgradeDiagnostic? failure = null;
        try
        {
            var remaining = providers.ToList();
            // Each pass handles one layer and removes it from the remaining providers; a recorded
            // readiness failure ends the loop without throwing.
            while (remaining.Count != 0 && failure is null)
            {
                CoreProviderInitialization[] ready = remaining
                    .Where(provider => provider.Generation.Parents.All(parent => !cohort.Contains(parent) || group.IsReady(parent.Lifetime.GenerationId)))
                    .ToArray();
                // No remaining provider has all its in-cohort parents ready, as happens with a
                // dependency cycle inside the cohort.
                if (ready.Length == 0) throw new InvalidOperationException("Core readiness prerequisites cannot be ordered.");
                int stage = remaining.Min(Stage);
                CoreProviderInitialization[] layer = ready.Where(provider => Stage(provider) == stage).ToArray();
                // For example, if A has stage 0 and depends on B at stage 1, the lowest stage is 0
                // but only B is ready, so the layer is empty.
                if (layer.Length == 0) throw new InvalidOperationException("Core readiness stages conflict with plugin dependencies.");
                var layerAttempts = new List<CoreReadinessAttempt>();
                foreach (CoreProviderInitialization provider in layer)
                {
                    CoreReadinessAttempt attempt = initial.Generations[provider.Generation.Candidate.PluginId].CoreReadiness
                        .Begin(provider.Context, deadline, budget: provider.Budget, cancellationToken: stopping);
                    attempts.Add(attempt); layerAttempts.Add(attempt);
                }
                var pending = layerAttempts.Select(attempt => attempt.Result).ToList();
                while (pending.Count != 0)
                {
                    // Results are examined as they finish. The first outcome other than Ready
                    // records a diagnostic naming that provider's candidate and stops waiting; the
                    // layer's other attempts are awaited later during retirement.
                    Task<CoreReadinessResult> finished = await Task.WhenAny(pending).ConfigureAwait(false);
                    pending.Remove(finished);
                    CoreReadinessResult result = await finished.ConfigureAwait(false);
                    if (result.Outcome != CoreReadinessOutcome.Ready)
                    {
                        CandidateKey candidate = providers.Single(provider => provider.Context.GenerationId == result.GenerationId).Generation.Candidate;
                        failure = new("core-readiness-" + result.Outcome.ToString().ToLowerInvariant(), result.Failure is null
                            ? $"Core provider readiness ended with {result.Outcome}." : "Core provider readiness failed " + result.Failure, false, candidate);
                        break;
                    }
                }
                if (failure is not null) break;
                // A Ready result alone does not finish a layer. Each provider's attempt completion
                // and its lifetime's pending initialization work must also end within the
                // attempt's remaining budget before dependents start.
                await Task.WhenAll(layer.Select(async (provider, index) =>
                {
                    CoreReadinessAttempt attempt = layerAttempts[index];
                    try
                    {
                        await AwaitInitializationAsync(attempt.Completion).ConfigureAwait(false);
                        await AwaitInitializationAsync(provider.Generation.Lifetime.DrainInitializationAsync(CancellationToken.None))
                            .ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        // Carrying the candidate lets the outer handler name the provider that
                        // overran.
                        throw new CoreInitializationTimeoutException(provider.Generation.Candidate);
                    }

                    Task AwaitInitializationAsync(Task task)
                    {
                        // The budget is re-read before each wait, so the drain only gets what the
                        // completion wait left; an exhausted budget fails at once.
                        TimeSpan remaining = attempt.RemainingInitializationBudget;
                        if (remaining <= TimeSpan.Zero) throw new TimeoutException("Core initialization work exceeded its readiness deadline.");
                        return task.WaitAsync(remaining, stopping);
                    }
                })).ConfigureAwait(false);
                foreach (CoreProviderInitialization provider in layer)
                {
                    // Marking providers ready here is what lets their dependents pass the parent
                    // check in the next pass.
                    group.MarkReady(provider.Generation);
                    remaining.Remove(provider);
                }
            }
            if (failure is null)
            {
                // Cancellation is checked only after all completions finish and before anything is
                // committed.
                await Task.WhenAll(attempts.Select(attempt => attempt.Completion)).ConfigureAwait(false);
                stopping.ThrowIfCancellationRequested();
                // This re-check throws if the operation went stale or left its health phase while
                // readiness ran.
                CoreUpgradeOperation health = CurrentHealthOperation(operationId, recovered);
                await VerifyProvisionalExportsAsync().ConfigureAwait(false);
                // The ledger commit honors cancellation, while the journal commit and memory
                // retirement after it run with no token, so a shutdown does not stop them once the
                // ledger has recorded health.
                promotion = await ledger.CommitHealthyAsync(operationId, effective, recovered, stopping).ConfigureAwait(false);
                await journal.CommitAsync(effective, CancellationToken.None).ConfigureAwait(false);
                // Only I/O, access and invalid-operation errors while retiring the previous Memory
                // package are downgraded to a warning; other exceptions go to the promotion
                // failure handler.
                try { await memoryVersions.RetirePreviousAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                { Log.Warning("The previous Memory package remains retained after opening: {Cause}", ExceptionLogText.Cause(exception)); }
                group.Close();
                // The order matters: the group is closed and the cohort selected as core service
                // providers before admission is prepared and the registry activates the cohort.
                publication.SelectCoreServices(ImmutableCollectionsMarshal.AsImmutableArray(cohort.Select(owner => new CoreServiceProvider(owner.Candidate, owner.Lifetime.GenerationId)).ToArray()));
                foreach (CoreProviderInitialization provider in providers)
                    await initial.Generations[provider.Generation.Candidate.PluginId].CoreReadiness.PrepareAdmissionAsync(provider.Context).ConfigureAwait(false);
                // If activation fails here, the ledger has already committed, and the returned
                // retirement result still carries that promotion.
                if (!generations.TryActivateCore(cohort))
                    throw new InvalidOperationException("Core providers became unavailable before normal admission could open.");
                admitted?.Invoke();
                foreach (CoreProviderInitialization provider in providers)
                    initial.Generations[provider.Generation.Candidate.PluginId].CoreReadiness.Activate(provider.Context);
                // Every pending result was drained without a failure, so each Result task has
                // completed and reading it synchronously does not block.
                return new(CorePromotionOutcome.Activated, promotion, ImmutableCollectionsMarshal.AsImmutableArray(attempts.Select(attempt => attempt.Result.GetAwaiter().GetResult()).ToArray()), null, stores);
            }
        }
        catch (CoreInitializationTimeoutException exception)
        {
            failure = new("core-readiness-timedout", "Core initialization work exceeded its readiness deadline.", false, exception.Candidate);
        }
        catch (Exception exception)
        {
            // Cancellation through stopping, missing snapshot entries and failed checks all land
            // here as a generic promotion failure.
            failure = new("core-promotion-failed", "Core promotion failed " + ExceptionLogText.Cause(exception), false, null);
        }
        // Reached after a readiness failure or any caught exception.
        group.Close();
        bool retired = true;
        try
        {
            PluginHostedGeneration[] owned = cohort;
            // BeginRetirementAsync yields a task whose result is the close task. Retirement
            // therefore starts for every owner first, and then all closes and every started
            // attempt are awaited together.
            Task[] closes = await Task.WhenAll(owned.Select(owner => generations.BeginRetirementAsync(owner, false))).ConfigureAwait(false);
            await Task.WhenAll(closes.Concat(attempts.Select(attempt => attempt.Completion))).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            retired = false;
            // A cleanup error replaces any earlier diagnostic.
            failure = new("core-retirement-failed", "Core provider cleanup failed " + ExceptionLogText.Cause(exception), false, null);
        }
        // Only attempts whose result completed successfully are reported, so an attempt
        // interrupted before deciding is left out.
        return new(retired ? CorePromotionOutcome.Retired : CorePromotionOutcome.RetirementFailed, promotion,
            ImmutableCollectionsMarshal.AsImmutableArray(attempts.Where(attempt => attempt.Result.IsCompletedSuccessfully).Select(attempt => attempt.Result.Result!).ToArray()),
            failure, stores);

        // Uses a fresh snapshot and registry capture to confirm nothing changed during readiness.
        async Task VerifyProvisionalExportsAsync()
        {
            PluginPublication snapshot = await publication.GetSnapshotAsync(stopping).ConfigureAwait(false);
            PluginHostedGeneration[] owned = generations.Capture();
            foreach (CoreProviderInitialization expected in providers)
            {
                PluginHostedGeneration owner = expected.Generation;
                ImmutableArray<string> roles = ImmutableCollectionsMarshal.AsImmutableArray(owner.Manifest.Roles.Select(role => role.Id).Order(StringComparer.Ordinal).ToArray());
                // Each provider must still belong to this group, be owned and provisional (not
                // retiring, fenced, healthy, callback-enabled or self-disabled), and have a
                // context that matches the operation, generation and sorted nonempty roles. Its
                // published generation must export exactly those roles as registered services. Any
                // existing selection for its roles must already point to it. Every parent must be
                // owned, unfenced, not retiring, and either healthy or in the cohort.
                if (!ReferenceEquals(owner.CoreInitialization, group) || !owned.Contains(owner) || owner.RetirementRequested
                    || owner.Lifetime.IsFenced || owner.IsHealthy || owner.Lifetime.CanReceiveCallbacks
                    || owner.Lifetime.SelfDisableReason is not null
                    || expected.Context.OperationId != operationId || expected.Context.GenerationId != owner.Lifetime.GenerationId
                    || expected.Context.ContextRevision < 0
                    || expected.Context.Roles.IsDefault || !expected.Context.Roles.SequenceEqual(roles) || roles.IsEmpty
                    || !snapshot.Generations.TryGetValue(owner.Candidate.PluginId, out PublishedPluginGeneration? published)
                    || published.Candidate != owner.Candidate || published.GenerationId != owner.Lifetime.GenerationId
                    || published.CoreReadiness is null || !published.CoreServices.Keys.Order(StringComparer.Ordinal).SequenceEqual(roles)
                    || published.CoreServices.Values.Any(service => !service.IsRegistered)
                    || roles.Any(role => snapshot.CoreServiceProviders.TryGetValue(role, out CoreServiceProvider provider)
                        && provider != new CoreServiceProvider(owner.Candidate, owner.Lifetime.GenerationId))
                    || owner.Parents.Any(parent => !owned.Contains(parent) || parent.RetirementRequested || parent.Lifetime.IsFenced
                        || (!parent.IsHealthy && !cohort.Contains(parent))))
                    throw new InvalidOperationException("Core promotion requires exact provisional providers and healthy or co-reserved prerequisites.");
            }
        }
    }

    /// <summary>
    /// Resolves the operation from the ledger's current state and requires it to match this
    /// registry run and the phase for the recovered flag.
    /// </summary>
    private CoreUpgradeOperation CurrentHealthOperation(Guid operationId, bool recovered)
    {
        // Single throws when no operation, or more than one, has the id.
        CoreUpgradeOperation operation = ledger.Current.Operations.Single(item => item.OperationId == operationId);
        if (operation.RunId != generations.RunId
            || operation.Phase != (recovered ? CoreUpgradePhase.Recovering : CoreUpgradePhase.CheckingHealth))
            throw new InvalidOperationException("The core health operation is stale or not in its health phase.");
        return operation;
    }

    /// <summary>
    /// Lower stages form earlier layers.
    /// </summary>
    private static int Stage(CoreProviderInitialization provider) => CoreReadinessStages.Of(provider.Generation.Manifest.Roles.Select(role => role.Id));
}

/// <summary>
/// A TimeoutException carrying the candidate whose initialization overran its budget.
/// </summary>
internal sealed class CoreInitializationTimeoutException : TimeoutException
{
    public CoreInitializationTimeoutException(CandidateKey candidate) { Candidate = candidate; }
    internal CandidateKey Candidate { get; }
}
