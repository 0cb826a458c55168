/*
 * Prepares core plugin packages for one ledger operation without publishing them. PrepareAsync
 * checks that the operation is current, matches the selected declarations to the effective role
 * bindings, and builds a dependency graph from those declarations plus live healthy generations
 * that are not being retired. It then inspects each selected candidate in activation order and
 * records the result in a PreparedCoreActivation that the planner tracks. A plan is meant to go
 * through preparation, then Claim, then FinishExecution, then DisposeAsync. Disposing the planner
 * disposes every plan it still tracks, and each plan waits for preparation and any claimed
 * execution before releasing itself.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Reflection;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Terminal non-hosted activation failure retained by the one core admission authority.</summary>
internal sealed class CoreProviderSelfDisabledException : InvalidOperationException
{
    /// <summary>
    /// Carries the candidate and the reason text it was given, which is also used as the exception
    /// message.
    /// </summary>
    public CoreProviderSelfDisabledException(CandidateKey candidate, string reason)
        : base(reason)
    {
        Candidate = candidate;
        Reason = reason;
    }

    internal CandidateKey Candidate { get; }
    internal string Reason { get; }
}

/// <summary>Prepares immutable core packages and their stack/dependency evidence.</summary>
public sealed class CoreActivationPlanner : IAsyncDisposable
{
    private readonly IPluginPackageRuntime packages;
    private readonly CoreServiceContracts contracts;
    private readonly PluginGenerationRegistry generations;
    private readonly CoreUpgradeLedger ledger;
    private readonly object gate = new();
    /// <summary>
    /// Plans stay here from registration in PrepareAsync until Release, which DisposeAsync on the
    /// plan calls; planner disposal disposes whatever is still registered.
    /// </summary>
    private readonly HashSet<PreparedCoreActivation> prepared = [];
    /// <summary>
    /// Set under the gate by DisposeAsync; after that, PrepareAsync throws ObjectDisposedException
    /// before it registers a new plan.
    /// </summary>
    private bool closed;

    /// <summary>Creates the per-run planner after the shared package runtime and ledger are ready.</summary>
    public CoreActivationPlanner(IPluginPackageRuntime packages, CoreServiceContracts contracts,
        PluginGenerationRegistry generations, CoreUpgradeLedger ledger)
    {
        this.packages = packages;
        this.contracts = contracts;
        this.generations = generations;
        this.ledger = ledger;
    }

    /// <summary>Materialize active parent bytes and independent child packages without publishing them.</summary>
    internal async Task<PreparedCoreActivation> PrepareAsync(
        Guid operationId,
        ImmutableArray<CoreRoleCandidate> effective,
        ImmutableArray<PluginDiscoveredCandidate> selected,
        bool prepareRecovery = false,
        CancellationToken cancellationToken = default)
    {
        // Single throws if the operation id is absent from the ledger or appears more than once.
        var operation = ledger.Current.Operations.Single(item => item.OperationId == operationId);
        if (operation.RunId != generations.RunId
            || operation.Phase is not (CoreUpgradePhase.Preparing or CoreUpgradePhase.Recovering))
            throw new InvalidOperationException("Core preparation requires the current preparation or recovery operation.");
        // Recovery mode applies when the ledger phase is Recovering, or when the caller asks for
        // it during Preparing.
        var recovery = operation.Phase == CoreUpgradePhase.Recovering || prepareRecovery;
        effective = CoreUpgradeLedger.ValidateEffectiveMapping(
            operation,
            effective,
            recovery);
        // For requested recovery, each binding's candidate must equal the healthy or previous
        // provider the ledger retains for that role.
        if (prepareRecovery && effective.Any(binding => !ledger.Current.Roles.Any(history =>
                history.RoleId == binding.RoleId
                && (history.Healthy == binding.Candidate || history.Previous == binding.Candidate))))
        {
            throw new InvalidOperationException(
                "Pre-retirement recovery preparation requires retained healthy provider identities for every role."
            );
        }
        // This planner only prepares the exact immutable declarations selected for that run.
        if (selected.IsDefaultOrEmpty
            || selected.Any(candidate => candidate is null
                || !candidate.Problems.IsEmpty
                || candidate.Manifest.Kind != FeatureKind.Plugin)
            || !selected.Select(candidate => candidate.Key).OrderBy(key => key.PluginId, StringComparer.Ordinal)
                .SequenceEqual(effective.Select(binding => binding.Candidate)
                    .Distinct().OrderBy(key => key.PluginId, StringComparer.Ordinal)))
        {
            // Selected keys and distinct effective candidates are both sorted by plugin id and
            // compared as full keys. If two roles bind to the same provider, one declaration
            // satisfies both. A duplicate or extra declaration changes the sequence, so the
            // comparison fails.
            throw new ArgumentException(
                "Core preparation requires one valid discovered declaration for every effective provider.",
                nameof(selected));
        }
        var retainedRevision = generations.CaptureRevision();
        // The same selected set is passed in both declaration positions; the resulting scope names
        // the plugins whose generations this transition affects.
        var retiring = PluginTransitionScope.ForCoreRoles(
            effective.Select(binding => binding.RoleId), selected, selected, retainedRevision.Generations);
        // Only healthy, unfenced generations that are not retiring and not affected by this
        // transition can act as parents whose exports are reused.
        var parents = retainedRevision.Generations
            .Where(state => state.Healthy && !state.Fenced && !state.RetirementRequested
                && !retiring.Affected.Contains(state.Owner.Candidate.PluginId))
            .Select(state => state.Owner).ToArray();
        var liveById = parents.ToDictionary(owner => owner.Candidate.PluginId, StringComparer.Ordinal);
        // ToDictionary throws if two selected declarations share a plugin id.
        var declarations = selected.ToDictionary(candidate => candidate.Key.PluginId, StringComparer.Ordinal);
        // Role providers are resolved across the new declarations and the live parent manifests
        // together, so a dependency on a role can bind to either.
        var roleProviders = PluginDependencyGraph.RoleProviders(
            selected.Select(candidate => candidate.Manifest).Concat(parents.Select(owner => owner.Manifest)),
            effective);
        // Live parents are wrapped as candidates with no problems so the graph can resolve
        // dependencies onto them.
        var graph = PluginDependencyGraph.Create(
            selected.Concat(parents.Select(owner => new PluginDiscoveredCandidate(
                owner.Candidate, owner.Manifest, ImmutableArray<PluginDiscoveryProblem>.Empty))),
            roleProviders);
        var plan = new PreparedCoreActivation(this, operationId, generations.RunId, effective, recovery);
        // The plan is registered before any inspection so that planner disposal also reaches a
        // partly prepared plan. The closed check shares the lock to avoid adding after disposal
        // started.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            prepared.Add(plan);
        }
        // Tracks the candidate being worked on so failures can name it; it stays null if the first
        // loop never runs.
        CandidateKey? inspecting = null;
        try
        {
            foreach (var candidate in selected)
            {
                inspecting = candidate.Key;
                // A cycle is reported by resolving against an empty map, only to collect its
                // problems.
                if (graph.Cycles.ContainsKey(candidate.Key.PluginId))
                    throw new PluginDependencyBlockedException(
                        graph.Resolve(candidate.Key, new Dictionary<string, CandidateKey>()).Problems);
                // Every manifest is checked against the service contracts before any package is
                // inspected.
                contracts.Validate(candidate.Manifest, candidate.Key.SourceLocation);
            }
            // Starts with live parents. Each candidate is added after it passes, so later
            // candidates in activation order can resolve against it.
            var available = parents.ToDictionary(owner => owner.Candidate.PluginId,
                owner => owner.Candidate, StringComparer.Ordinal);
            // Export closures of candidates already inspected in this run, keyed by plugin id,
            // used when later children are inspected.
            var prospective = new Dictionary<string, ImmutableArray<PluginAssemblyMetadataSource>>(StringComparer.Ordinal);
            // Live generations that the prepared packages depend on, directly or through
            // ancestors.
            var prerequisites = new HashSet<PluginHostedGeneration>();
            // Activation order also contains the live parents, but only selected declarations are
            // inspected.
            foreach (var candidate in graph.ActivationOrder.Where(candidate =>
                declarations.ContainsKey(candidate.PluginId)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                inspecting = candidate;
                var resolution = graph.Resolve(candidate, available);
                if (!resolution.CanActivate)
                    throw new PluginDependencyBlockedException(resolution.Problems);
                // The package is owned before inspection, so the plan lists it even when
                // inspection fails.
                var package = plan.Own(candidate, resolution.Parents);
                // A live parent supplies its loaded exports. A parent prepared in this run gets an
                // empty array here, and its exports come from the prospective closures instead.
                var (inspection, manifest) = await PluginGenerationFactory
                    .InspectProspectiveAsync(
                        candidate,
                        packages,
                        declarations[candidate.PluginId],
                        contracts,
                        resolution.Parents,
                        parent => liveById.TryGetValue(parent, out var owner)
                            ? owner.Exports
                            : ImmutableArray<Assembly>.Empty,
                        prospective,
                        roleProviders,
                        cancellationToken).ConfigureAwait(false);
                // For example, a provider bound to two roles that advertises only one of them
                // fails here.
                if (!CoreUpgradeLedger.CoversExactRoles(effective, candidate, manifest))
                    throw new PluginPreflightException(ImmutableCollectionsMarshal.AsImmutableArray([
                        new PluginDiscoveryProblem(candidate.SourceLocation,
                            "core-role-coverage",
                            "The provider does not advertise its exact effective role set.")]));
                package.Inspection = inspection;
                // A default closure is stored as empty so later lookups never see a default array.
                prospective[candidate.PluginId] = inspection.ExportClosure.IsDefault
                    ? []
                    : inspection.ExportClosure;
                available[candidate.PluginId] = candidate;
                // Each live parent, with all its ancestors, becomes an external prerequisite of
                // the plan.
                foreach (var parent in resolution.Parents)
                    if (liveById.TryGetValue(parent.PluginId, out var owner))
                        Close(owner, prerequisites);
            }
            // Fails if activation order omitted any selected candidate.
            if (plan.Packages.Length != selected.Length)
                throw new InvalidOperationException("The core activation graph is incomplete.");
            plan.ExternalParents = ImmutableCollectionsMarshal.AsImmutableArray(prerequisites.ToArray());
            // The parents are checked again against the current registry before preparation is
            // marked complete.
            plan.RequireExternalParents(generations);
            plan.FinishPreparation();
            return plan;
        }
        catch (Exception error)
        {
            // Disposal awaits the preparation signal, so it must be completed here or cleanup
            // would never finish. TrySetResult makes a second call harmless.
            plan.FinishPreparation();
            try
            {
                await plan.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception cleanup)
            {
                // Both failures are kept when cleanup also fails.
                throw new AggregateException(
                    "Core package preparation and cleanup failed.",
                    error,
                    cleanup);
            }
            // Cancellation is rethrown as is only when the caller's token asked for it; other
            // cancellations are wrapped.
            if (error is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;
            if (error is PluginPreflightException preflight)
                PluginPreflightException.Log(inspecting, preflight.Problems, "CorePreparation");
            // Problems are carried from preflight or dependency failures; any other error gives an
            // empty list.
            throw new CorePreparationException(
                inspecting,
                ExceptionLogText.Cause(error),
                error is PluginPreflightException supplied ? supplied.Problems
                    : error is PluginDependencyBlockedException blocked ? blocked.Problems
                    : ImmutableArray<PluginDiscoveryProblem>.Empty);
        }
    }

    /// <summary>
    /// Called by the plan at the end of its disposal.
    /// </summary>
    internal void Release(PreparedCoreActivation plan)
    {
        lock (gate) prepared.Remove(plan);
    }

    /// <summary>Close the build boundary and discard all unclaimed core preparations.</summary>
    public async ValueTask DisposeAsync()
    {
        PreparedCoreActivation[] preparedPackages;
        lock (gate)
        {
            closed = true;
            // The snapshot is taken under the lock, and plans are disposed outside it because each
            // plan's disposal calls Release, which takes the same gate.
            preparedPackages = prepared.ToArray();
        }
        await Task.WhenAll(preparedPackages.Select(plan => plan.DisposeAsync().AsTask()))
            .ConfigureAwait(false);
    }

    /// <summary>Includes the parent and every ancestor so an external child
    /// close or restart cannot drain a parent whose exports are reused.</summary>
    private static void Close(PluginHostedGeneration owner, HashSet<PluginHostedGeneration> prerequisites)
    {
        // Add returns false for a generation already collected, which stops the walk at shared
        // ancestors.
        if (!prerequisites.Add(owner)) return;
        foreach (var parent in owner.Parents) Close(parent, prerequisites);
    }

}

/// <summary>Pinned build resources awaiting the claim performed by the activation coordinator.</summary>
internal sealed class PreparedCoreActivation : IAsyncDisposable
{
    private readonly CoreActivationPlanner owner;
    private readonly object gate = new();
    /// <summary>
    /// Completed by FinishPreparation on both success and failure. Claim needs it completed
    /// successfully, and disposal waits for it.
    /// </summary>
    private readonly TaskCompletionSource prepared = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<CorePreparedPackage> packages = [];
    /// <summary>
    /// Created by Claim; disposal waits for it until FinishExecution completes it.
    /// </summary>
    private TaskCompletionSource? execution;
    private Task? disposal;
    private bool closing;

    public PreparedCoreActivation(
        CoreActivationPlanner owner,
        Guid operationId,
        Guid runId,
        ImmutableArray<CoreRoleCandidate> effective,
        bool recovered)
    {
        this.owner = owner;
        OperationId = operationId;
        RunId = runId;
        Recovered = recovered;
        Effective = effective;
        ExternalParents = [];
    }

    internal Guid OperationId { get; }
    internal Guid RunId { get; }
    internal bool Recovered { get; }
    internal ImmutableArray<CoreRoleCandidate> Effective { get; }
    /// <summary>
    /// Each access returns a fresh copy of the owned packages.
    /// </summary>
    internal ImmutableArray<CorePreparedPackage> Packages
        => ImmutableCollectionsMarshal.AsImmutableArray(packages.ToArray());
    internal ImmutableArray<PluginHostedGeneration> ExternalParents { get; set; }

    internal CorePreparedPackage Own(CandidateKey candidate, ImmutableArray<CandidateKey> parents)
    {
        var package = new CorePreparedPackage(candidate, parents);
        packages.Add(package);
        return package;
    }

    internal void FinishPreparation() => prepared.TrySetResult();

    /// <summary>
    /// A plan can be claimed once, only after preparation completed, and not once disposal has
    /// begun.
    /// </summary>
    internal void Claim()
    {
        lock (gate)
        {
            if (closing || execution is not null || !prepared.Task.IsCompletedSuccessfully)
                throw new InvalidOperationException(
                    "The core activation preparation is unavailable or already consumed.");
            execution = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    internal void FinishExecution()
    {
        // Does nothing if the plan was never claimed.
        lock (gate) execution?.TrySetResult();
    }

    internal void RequireExternalParents(PluginGenerationRegistry generations)
    {
        var owned = generations.Capture();
        // Every external parent must still appear in the registry capture and be healthy.
        if (ExternalParents.Any(parent => !owned.Contains(parent) || !parent.IsHealthy))
            throw new InvalidOperationException(
                "A prepared core prerequisite changed; prepare against its current generation.");
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            closing = true;
            // Repeated disposal shares one task; a faulted attempt is started again.
            if (disposal is null || disposal.IsFaulted) disposal = DisposeCoreAsync();
            return new ValueTask(disposal);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // A claimed plan is not torn down until its preparation and execution have both finished.
        await prepared.Task.ConfigureAwait(false);
        Task? completion;
        lock (gate) completion = execution?.Task;
        if (completion is not null) await completion.ConfigureAwait(false);
        packages.Clear();
        ExternalParents = [];
        // Removes the plan from the planner only after its resources are cleared.
        owner.Release(this);
    }
}

/// <summary>
/// A prepared candidate with the parents it resolved to; Inspection is filled in after preflight
/// succeeds.
/// </summary>
internal sealed class CorePreparedPackage
{
    public CorePreparedPackage(
        CandidateKey candidate,
        ImmutableArray<CandidateKey> parents)
    {
        Candidate = candidate;
        Parents = parents;
    }

    internal CandidateKey Candidate { get; }
    internal ImmutableArray<CandidateKey> Parents { get; }
    internal PluginPreflightInspection? Inspection { get; set; }

    internal PluginPreparedCandidate Take()
    {
        // Fails until preflight has stored an inspection.
        var inspection = Inspection ?? throw new InvalidOperationException(
            "Core package preflight is not complete.");
        return new PluginPreparedCandidate(
            Candidate, inspection, [], [],
            runtimeBound: false);
    }
}

/// <summary>
/// Carries the candidate being worked on and any discovery problems from a failed preparation.
/// </summary>
internal sealed class CorePreparationException : InvalidOperationException
{
    internal CorePreparationException(CandidateKey candidate, string message, ImmutableArray<PluginDiscoveryProblem> problems)
        : base(message)
    {
        Candidate = candidate;
        Problems = problems;
    }

    internal CandidateKey Candidate { get; }
    internal ImmutableArray<PluginDiscoveryProblem> Problems { get; }
}

/// <summary>Successful non-hosted core-store evidence paired with the claimed launch resources.</summary>
internal sealed record CoreStoreActivationEvidence(
    string RoleId,
    CandidateKey Candidate,
    ImmutableArray<CoreRoleCandidate> RequiredBindings,
    Taldenix.Agent.Sdk.CoreStoreOpeningEvidence Evidence);
