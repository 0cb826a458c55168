/*
 * Handles starting, stopping and reconciling hosted plugin generations against the published
 * catalog. Rebuild is the shared publishing step: it runs a caller-supplied swap, records every
 * discovered candidate, publishes, and then re-registers the captured generations with the
 * infrastructure. Activation goes through the host, and the callers read an empty result or one
 * with no Active status as a failure and isolate the plugin. ReconcileFamilyAfterOverrideAsync
 * clears one family's standby quarantine under two gates and validates every manifest before
 * publishing. It then reloads that family and restores the old standby list if no activation came
 * back Active.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Host;
using Taldenix.Agent.Sdk;
using Serilog;
using CoreCandidateKey = Taldenix.Agent.Plugin.CandidateKey;
using CoreCandidateSelection = Taldenix.Agent.Plugin.CandidateSelection;
using CoreCatalogSnapshotV1 = Taldenix.Agent.Plugin.CatalogSnapshotV1;
using CoreFamilyCurrentState = Taldenix.Agent.Plugin.FamilyCurrentStateV1;
using CoreFamilyMapEntry = Taldenix.Agent.Plugin.FamilyMapEntryV1;
using CoreSelectionReason = Taldenix.Agent.Plugin.SelectionReason;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The canonical lifecycle and policy authority for discovered application integrations.</summary>
public sealed partial class PluginManager : IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle
{
    /// <summary>
    /// The reconcile callback runs first, so any selectable-snapshot swap is done before candidates
    /// are recorded and the publication goes out. The infrastructure is cancelled and then
    /// re-registered with each generation captured after publishing.
    /// </summary>
    private void Rebuild(PluginCatalogPublication publication, Action reconcile)
    {
        reconcile();
        foreach (var family in publication.Snapshot.Families)
            foreach (var candidate in family.Candidates.Select(item => item.Candidate))
                plugins.RecordDiscoveredCandidate(candidate);
        catalog.Publish(publication);
        infrastructure.Cancel();
        foreach (var generation in generations.Capture())
            infrastructure.Register(generation);
    }

    /// <summary>
    /// An empty array means nothing was started: either there is no host or the extension runtime
    /// is Deactivated. Callers such as ActivateSelectedAsync treat that the same as a failed
    /// activation.
    /// </summary>
    private async Task<ImmutableArray<PluginActivationResult>> StartHostedCandidateAsync(PluginDiscoveredCandidate candidate, CancellationToken token)
    {
        if (host is null)
            return ImmutableArray<PluginActivationResult>.Empty;
        if (candidate.Manifest.Extension?.Runtime == ExtensionRuntimeKind.Deactivated)
            return ImmutableArray<PluginActivationResult>.Empty;
        var owner = await host.ActivateAsync(candidate, token).ConfigureAwait(false);
        // Roles not marked CoreActivated are recorded directly on the plugin registry.
        // CoreActivated roles are activated only when the activation returned a share.
        foreach (var role in candidate.Manifest.Roles.Where(item => !item.CoreActivated))
            plugins.ActivatedRole(owner.Owner, role.Id);
        if (owner.share is not null)
            foreach (var role in candidate.Manifest.Roles.Where(item => item.CoreActivated))
                owner.share.ActivateRole(owner.Owner, role.Id);
        // A successful activation yields exactly one Success entry, built from the activated
        // generation's candidate rather than from the input candidate.
        return ImmutableArray.Create(PluginActivationResult.Success(owner.Candidate.PluginId, owner.Candidate.Version, owner.Candidate.SourceLocation));
    }

    /// <summary>
    /// A fenced lifetime reports Quarantined, and every other lifetime reports Active.
    /// </summary>
    private PluginGenerationProgress Progress(PluginHostedGeneration owner) => new(owner.Candidate, owner.Lifetime.GenerationId, owner.Lifetime.IsFenced
            ? PluginGenerationPhase.Quarantined : PluginGenerationPhase.Active);

    /// <summary>
    /// SingleOrDefault returns null when no candidate is enabled and throws when more than one is
    /// enabled.
    /// </summary>
    private SavedPluginCandidate? Selected(SavedPluginFamily family) => family.Candidates.SingleOrDefault(candidate => candidate.Enabled);

    private async Task StopHostedActivationAsync(Task<ImmutableArray<PluginActivationResult>> activation, CancellationToken token)
    {
        ImmutableArray<PluginActivationResult> results;
        try { results = await activation.ConfigureAwait(false); }
        catch (PluginException) { return /* Quarantine publications already own this failure. */; }
        // Both an empty result and a result without any Active entry count as failure. A cancelled
        // token suppresses the standby isolation.
        if ((results.IsDefaultOrEmpty || !results.Any(result => result.Status == PluginActivationStatus.Active))
            && !token.IsCancellationRequested)
            IsolateFailureStandby("Fallback failed its startup health check");
    }

    private async Task<ImmutableArray<PluginActivationResult>> ReconcileDependentsAsync(PluginHostedGeneration runtime, CancellationToken token)
    {
        var candidate = runtime.Candidate;
        // If another captured generation has the same plugin id but a different lifetime, this
        // runtime is not reloaded.
        if (generations.Capture().Any(current => current.Candidate.PluginId == candidate.PluginId && !ReferenceEquals(current.Lifetime, runtime.Lifetime)))
            return ImmutableArray<PluginActivationResult>.Empty;
        // The reload goes ahead only when this candidate is still the enabled choice of its family
        // in the current catalog. Single throws if the family is missing.
        if (catalog.Current.Families.Single(family => family.PluginId == candidate.PluginId).Candidates.SingleOrDefault(choice => choice.Enabled)?.Candidate != candidate)
            return ImmutableArray<PluginActivationResult>.Empty;
        var result = await ReloadCoreAsync(candidate.PluginId, token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Scans candidates from every other family and reloads those that are eligible by default and
    /// have a local binding resolving to parentId. It always returns empty, whatever the reloads
    /// produce.
    /// </summary>
    private async Task<ImmutableArray<PluginActivationResult>> RecoverDependentsAsync(string parentId, CancellationToken token)
    {
        if (profileOwns is not null)
            return ImmutableArray<PluginActivationResult>.Empty;
        // Profile transitions own this exact control state. Do not publish an unprofiled dependent as a side effect.
        foreach (var child in catalog.Current.Discovered.SelectMany(family => family.Candidates).Where(item => item.Key.PluginId != parentId))
        {
            // Candidates whose default choice is not Eligible are skipped without a reload.
            var choice = DefaultChoice(child);
            if (choice.Eligibility != PluginStartupEligibility.Eligible)
                continue;
            var dependencies = PluginDependency.LocalBindings(child.Manifest);
            if (dependencies.IsDefaultOrEmpty || !dependencies.Select(dependency => dependency.BoundId(roles)).Contains(parentId))
                continue;
            await ReloadCoreAsync(child.Key.PluginId, token).ConfigureAwait(false);
        }
        return ImmutableArray<PluginActivationResult>.Empty;
    }

    /// <summary>Drops only this dependent family's sticky standby after that exact family successfully reconciles.</summary>
    public async Task<ImmutableArray<PluginActivationResult>> ReconcileFamilyAfterOverrideAsync(string dependentId, CancellationToken token = default)
    {
        // failClosedGate is taken before policyTransitionGate, and the inner gate is released
        // first when the block ends.
        await using (await failClosedGate.AcquireAsync(token).ConfigureAwait(false))
        {
            await using var gate = await policyTransitionGate.AcquireAsync(token).ConfigureAwait(false);
            ThrowIfStopping(token);
            var previous = catalog.Current.Standbys;
            // Single throws unless exactly one standby entry matches dependentId. Only that entry
            // loses its QuarantinedUntil and LastFailureReason.
            var remaining = previous.Single(family => family.PluginId == dependentId) with
            {
                QuarantinedUntil = null, LastFailureReason = null,
            };
            var current = previous.SetItem(previous.FindIndex(family => family.PluginId == dependentId), remaining);
            // Every manifest is checked against the modified standby list. Any problem returns
            // Failed with lines formatted as "[code] message", before anything is published.
            var errors = AllManifests().SelectMany(manifest => PluginDependency.LocalProblems(manifest, catalog.Current.Discovered, current)).ToArray();
            if (errors.Length != 0)
                return Failed(dependentId, errors.Select(error => $"[{error.Code}] {error.Message}"));
            var publication = catalog.Plan(current, catalog.Current.Selections, catalog.CoreRolePublication);
            // Form only this dependent candidate; Rebuild exports it only after a full publication succeeds.
            var winner = DeterministiclySelectable(catalog.Current.Discovered.Single(family => family.PluginId == dependentId));
            // Each candidate is given a control state. An available candidate is Active; otherwise
            // it is OverrideQuarantined if override-quarantined, and CompatibilityQuarantined if
            // not.
            foreach (var family in publication.Snapshot.Families)
                controlStore.RecordControlState(family.Candidates.Select(candidate =>
                    (candidate.Candidate as CoreCandidateKey ?? new CoreCandidateKey(candidate.Candidate.PluginId,
                        candidate.Candidate.Version, candidate.Candidate.SourceLocation), candidate.Available ? PluginControlState.Active
                        : candidate.OverrideQuarantined ? PluginControlState.OverrideQuarantined : PluginControlState.CompatibilityQuarantined)));
            // The swap makes the old current selectable snapshot the previous one, and the new
            // snapshot becomes current.
            Rebuild(publication, () => { previousSelectable = currentSelectable; currentSelectable = publication.Snapshot; });
            // CancellationToken.None lets the reload finish even if the caller's token is
            // cancelled after the publication went out.
            var result = await ReconcileDependentsAsync(winner with { Status = PluginStatus.Reconciling },
                CancellationToken.None).ConfigureAwait(false);
            // Do not demote this family before its own independent reconciliation succeeds.
            if (result.IsDefaultOrEmpty || !result.Any(activation => activation.Status == PluginActivationStatus.Active))
                await PersistFamilyAsync(previous, CancellationToken.None).ConfigureAwait(false);
            return result;
        }
    }

    /// <summary>Returns an explicitly typed empty atomic initialization report; no health probe is executed.</summary>
    /// <returns>An empty immutable activation array.</returns>
    public ImmutableArray<PluginActivationResult> ActivateAll() => ImmutableArray<PluginActivationResult>.Empty;

    private async Task<ImmutableArray<PluginActivationResult>> ActivateSelectedAsync(PluginStartupChoice choice)
    {
        // Only a CoreCandidateKey selection is activated; any other selection returns empty.
        if (choice.SelectedCandidate is not CoreCandidateKey candidate)
            return ImmutableArray<PluginActivationResult>.Empty;
        // Single throws if the key matches no discovered candidate or more than one.
        var selected = catalog.Current.Discovered
            .SelectMany(family => family.Candidates).Single(found => found.Key == candidate);
        var result = await StartHostedCandidateAsync(selected, CancellationToken.None).ConfigureAwait(false);
        // An empty result, such as from a Deactivated runtime, is isolated as a
        // StartupHealthFailed failure.
        if (result.IsDefaultOrEmpty || !result.Any(item => item.Status == PluginActivationStatus.Active))
            IsolateFailure(selected.Key.PluginId, FailureReason.StartupHealthFailed, "Startup health probing failed");
        return result;
    }

    /// <summary>
    /// The collection expression yields an empty immutable array.
    /// </summary>
    public ImmutableArray<PluginActivationResult> ActivateSelectable() => [];
}
