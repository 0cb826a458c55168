/*
 * Builds a point-in-time catalog of every plugin family, with its candidates, why it is or isn't
 * running, its core roles and its set-aside entries, and re-runs a transition that restores core
 * dependents. RefreshCatalog reads run state, the saved catalog, discovery, the load journal, the
 * current publication and in-flight generations while holding viewGate. It hands the result to
 * catalogPublisher and records clear reports against the committed revision. Subscribers are
 * notified only after the lock is released. RestoreCoreDependentsAsync checks its request, then
 * starts a transition under activationGate whose body confirms the committed core providers are
 * still the healthy ones named.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginManager : IPluginManager
{
    /// <summary>
    /// Derives one catalog snapshot from current state and publishes it when the publisher accepts
    /// it; the method has no parameters and returns nothing.
    /// </summary>
    private void RefreshCatalog()
    {
        PluginCatalogSnapshot notification;
        // The inputs are read and the snapshot is committed while holding viewGate, but the
        // notification goes out at the end of the method, after the lock is released.
        lock (viewGate)
        {
            var run = runState.Read(); var saved = catalog.CurrentOrNull; var discovery = Discovered;
            var load = journal.Snapshot; var currentPublication = published;
            // Each captured generation owner becomes a progress entry. A fenced lifetime reports
            // Stopping and any other reports Loading.
            var progress = generations.Capture().Select(owner => new PluginGenerationProgress(
                owner.Candidate, owner.Lifetime.GenerationId,
                owner.Lifetime.IsFenced ? PluginGenerationPhase.Stopping : PluginGenerationPhase.Loading)).ToArray();
            var stopped = Volatile.Read(ref disposed);
            // Opening is attempted in core-only mode, or when this run's startup record is Normal.
            // When the startup record belongs to another run or is absent, the next startup level
            // decides instead. Its negation reaches the selection resolver.
            var attemptOpen = options.CoreOnly ||
                load.Startup?.RunId == generations.RunId && load.Startup.Level == PluginStartupRecoveryLevel.Normal ||
                load.Startup?.RunId != generations.RunId && load.NextStartupLevel == PluginStartupRecoveryLevel.Normal;
            // Ordinal union of four sources, so a family still appears when it is only saved, only
            // active or only in progress.
            var ids = (discovery?.Families.Select(item => item.PluginId) ?? Array.Empty<string>())
                .Union(saved?.Families.Select(item => item.PluginId) ?? Array.Empty<string>(), StringComparer.Ordinal)
                .Union(currentPublication.Generations.Keys, StringComparer.Ordinal)
                .Union(progress.Select(item => item.Candidate.PluginId), StringComparer.Ordinal);
            var families = ImmutableArray.CreateBuilder<PluginFamilySnapshot>();
            foreach (var id in ids.Order(StringComparer.Ordinal))
            {
                // Core-role families are skipped here because the core-role projection below
                // reports them.
                if (IsCoreRoleFamily(id)) continue;
                var savedFamily = saved?.Families.FirstOrDefault(item => item.PluginId == id);
                var found = discovery?.Families.FirstOrDefault(item => item.PluginId == id);
                currentPublication.Generations.TryGetValue(id, out var active);
                // The resolver's Selected and RequestedEnabled values are reused below, and its
                // Status drives the disabled reason.
                var selection = PluginSelectionResolver.Assess(id, savedFamily, found, !attemptOpen, load.CanLoad);
                var selected = selection.Selected;
                // Candidate keys come from discovery, the saved family and the active generation,
                // and the union drops duplicate keys. They are sorted highest PluginVersion
                // precedence first, then by source location. For example, 2.0 lists above 1.5.
                var ordered = (found?.Candidates.Select(item => item.Key) ?? Array.Empty<CandidateKey>()).Union(savedFamily?.Candidates.Select(item => item.Candidate) ?? Array.Empty<CandidateKey>()).Union(active is null ? Array.Empty<CandidateKey>() : [active.Candidate])
                    .OrderByDescending(item => PluginVersion.Parse(item.Version), PluginVersion.Precedence).ThenBy(item => item.SourceLocation, StringComparer.Ordinal);
                var candidates = ImmutableArray.CreateBuilder<PluginCandidateSnapshot>();
                foreach (var key in ordered)
                {
                    var discoveredCandidate = found?.Candidates.FirstOrDefault(item => item.Key == key);
                    var savedCandidate = savedFamily?.Candidates.FirstOrDefault(item => item.Candidate == key);
                    run.Attempts.TryGetValue(key, out var attempt);
                    // The manifest warning exists only for a discovered candidate. It is merged
                    // with the attempt's warnings without duplicates, so identical text appears
                    // once, and the result is joined with spaces or left null when empty.
                    var warning = discoveredCandidate is null ? null : PluginContractCompatibility.WarningFor(discoveredCandidate.Manifest.ContractVersion);
                    var attemptWarnings = attempt is null || attempt.ContractWarnings.IsDefaultOrEmpty ? ImmutableArray<string>.Empty : attempt.ContractWarnings;
                    var contractWarnings = new[] { warning }.Where(item => item is not null).Concat(attemptWarnings).Distinct(StringComparer.Ordinal).ToArray();
                    // A candidate with no saved entry reports Enabled and FallbackOpt as false.
                    // LastLoad is the latest journal record for this key.
                    candidates.Add(new PluginCandidateSnapshot(key, discoveredCandidate?.Manifest.Name, discoveredCandidate is not null,
                        contractWarnings.Length == 0 ? null : string.Join(" ", contractWarnings), savedCandidate?.Enabled ?? false,
                        savedCandidate?.FallbackOpt ?? false, savedCandidate?.LastSuccessfulLoad,
                        load.Records.LastOrDefault(item => item.Candidate == key), attempt, discoveredCandidate?.Problems ?? ImmutableArray<PluginDiscoveryProblem>.Empty)
                    {
                        EncryptionSubscriber = discoveredCandidate?.Manifest.EncryptionSubscriber ?? false,
                        DataRemovalPrompt = discoveredCandidate?.Manifest.DataRemovalPrompt,
                        Description = discoveredCandidate?.Manifest.Description,
                        ToolDeclarations = discoveredCandidate is null ? PluginToolDeclarations.None : PluginToolDeclarations.From(discoveredCandidate.Manifest)
                    });
                }
                var candidateView = candidates.ToImmutable();
                var selectedView = candidateView.FirstOrDefault(item => item.Candidate == selected);
                var requestedEnabled = selection.RequestedEnabled;
                // Lists this family's in-flight generations, excluding the active one, ordered by
                // generation id, together with whether a request for the family is running.
                var operation = new PluginOperationProgress(runningRequests.Contains(id),
                    ImmutableCollectionsMarshal.AsImmutableArray(progress.Where(item => item.Candidate.PluginId == id && item.GenerationId != active?.GenerationId).OrderBy(item => item.GenerationId).ToArray()));
                // An active generation means no reason, and disposal means Closing. For a Ready
                // selection the first match wins: loading in progress, then dependency-blocked,
                // then a failed attempt outcome, then self-disabled, then a last-loaded candidate
                // in the bad set (Quarantined), else NotLoaded.
                PluginDisabledReason? effective = active is not null ? null :
                    stopped ? PluginDisabledReason.Closing :
                    selection.Status switch
                    {
                        PluginSelectionStatus.NoSelection => PluginDisabledReason.NoSelection,
                        PluginSelectionStatus.Missing => PluginDisabledReason.Missing,
                        PluginSelectionStatus.Disabled => PluginDisabledReason.UserDisabled,
                        PluginSelectionStatus.CoreOnly => PluginDisabledReason.CoreOnly,
                        PluginSelectionStatus.RecoveryBlocked => PluginDisabledReason.RecoveryBlocked,
                        PluginSelectionStatus.Incompatible => PluginDisabledReason.Incompatible,
                        PluginSelectionStatus.Invalid => PluginDisabledReason.Invalid,
                        PluginSelectionStatus.Ready => operation.Generations.Any(item => item.Phase == PluginGenerationPhase.Loading) ? PluginDisabledReason.NotLoaded :
                            selectedView?.LastAttempt?.Outcome == PluginActivationOutcome.DependencyBlocked ? PluginDisabledReason.DependencyBlocked :
                            selectedView?.LastAttempt?.Outcome is PluginActivationOutcome.Failed or PluginActivationOutcome.Rejected or PluginActivationOutcome.StartupFailed
                                or PluginActivationOutcome.HostFailure or PluginActivationOutcome.Crashed ? PluginDisabledReason.Failed :
                            run.SelfDisabled.ContainsKey(id) ? PluginDisabledReason.SelfDisabled :
                            selectedView?.LastLoad is { } lastLoad && load.BadCandidates.Contains(lastLoad.Candidate) ? PluginDisabledReason.Quarantined : PluginDisabledReason.NotLoaded,
                        _ => throw new System.Diagnostics.UnreachableException()
                    };
                // The family's manifest fields come from the selected candidate, or from the first
                // discovered one when the selection isn't discovered.
                var described = found?.Candidates.FirstOrDefault(item => item.Key == selected) ?? found?.Candidates.FirstOrDefault();
                var manifest = described?.Manifest;
                var designated = options.BundledDefaults.FirstOrDefault(item => item.Candidate.PluginId == id)?.Candidate;
                // DisabledDetail carries the self-disable text for SelfDisabled and the last
                // attempt's diagnostic for Failed or DependencyBlocked. A bundled default is
                // reported only when its candidate was discovered.
                families.Add(new PluginFamilySnapshot(id, requestedEnabled, active is null ? PluginEffectiveState.Disabled : PluginEffectiveState.Enabled,
                    effective, savedFamily?.Selection, selected, active is null ? null : new PluginActiveGeneration(active.Candidate, active.GenerationId, active.BuildIdentity),
                    operation, candidateView)
                {
                    DisabledDetail = effective == PluginDisabledReason.SelfDisabled ? run.SelfDisabled[id] : effective is PluginDisabledReason.Failed or PluginDisabledReason.DependencyBlocked ? selectedView?.LastAttempt?.Diagnostic : null,
                    BundledDefault = found is not null && found.Candidates.Any(item => item.Key == designated) ? designated : null,
                    Kind = manifest?.Kind ?? default,
                    Runtime = manifest?.Extension?.Runtime
                });
            }
            // Without a saved catalog, no core candidate counts as disabled or fallback.
            var coreRoles = this.coreRoles.Project(memoryVersions.Listed(discovery), currentPublication, candidate => saved is not null && PluginCatalog.IsCoreCandidateDisabled(saved, candidate),
                candidate => saved is not null && PluginCatalog.IsCoreCandidateFallback(saved, candidate),
                candidate => load.Records.LastOrDefault(item => item.Candidate == candidate));
            var switches = lastSwitches;
            // Each role gets its last switch. When CoreRoleSelection yields a self-disable reason
            // for it, that reason becomes RunningReason.
            coreRoles = ImmutableCollectionsMarshal.AsImmutableArray(coreRoles.Select(role =>
            {
                var withSwitch = role with { LastSwitch = switches.GetValueOrDefault(role.RoleId) };
                var reason = CoreRoleSelection.SelfDisabledReason(withSwitch);
                return reason is null ? withSwitch : withSwitch with { RunningReason = reason };
            }).ToArray());
            // Set-aside entries are listed from the catalog first, then the core roles, then the
            // upgrade entry when one exists.
            var setAside = catalog.SetAside.AsSpan().ToArray()
                .Concat(this.coreRoles.SetAside.AsSpan().ToArray()).ToImmutableArray();
            var upgradeSetAside = upgrades.SetAside;
            if (upgradeSetAside is not null) setAside = setAside.Add(upgradeSetAside);
            // Revision 0 is passed in, and the revision used afterwards is the one on the snapshot
            // Commit returns. Initialized needs a saved catalog, discovery and an initialized
            // journal. Blocked candidates sort ordinally, so version "10.0" comes before "9.0".
            notification = new PluginCatalogSnapshot(0, saved is not null && discovery is not null && load.IsInitialized, stopped, families.ToImmutable(), discovery?.Problems ?? ImmutableArray<PluginDiscoveryProblem>.Empty, load.Problem)
            {
                CoreRoles = coreRoles,
                ToolWarnings = currentPublication.ToolWarnings, SetAside = setAside,
                UnreadableChoices = catalog.UnreadableChoices,
                BlockedCandidates = ImmutableCollectionsMarshal.AsImmutableArray(load.BadCandidates.OrderBy(candidate => candidate.PluginId, StringComparer.Ordinal)
                    .ThenBy(candidate => candidate.Version, StringComparer.Ordinal)
                    .ThenBy(candidate => candidate.SourceLocation, StringComparer.Ordinal).ToArray())
            };
            // A null result means nothing was published, and no notification follows.
            notification = catalogPublisher.Commit(notification);
            if (notification is not null)
            {
                // Clear reports are keyed to the newly committed revision.
                clearReports.Set(notification.Revision, ClearParticipantReports.Declaring(discovery));
            }
            else if (clearReports is { } reports && !reports.HasValue && discovery is not null)
            {
                // When nothing was committed and reports were never set, they are keyed to
                // runState's published revision, but only if one is published.
                var (revision, isPublished) = runState.PublishedCatalog;
                if (isPublished) reports.Set(revision, ClearParticipantReports.Declaring(discovery));
            }
        }
        // Notification happens outside viewGate.
        if (notification is not null) runState.NotifyCatalog(notification);
    }
    /// <summary>Restore child dependents whose parents remain healthy.</summary>
    public Task<ImmutableArray<PluginActivationResult>> RestoreCoreDependentsAsync(
        CoreDependentRestoration request, CancellationToken cancellationToken = default)
    {
        // Validation runs before any lock is taken, so a bad request never starts a transition.
        ArgumentNullException.ThrowIfNull(request);
        CoreUpgradeLedger.RequireBindings(request.HealthyProviders);
        RequireDistinctFamilies(request.DepartedCoreFamilies); RequireDistinctFamilies(request.AffectedFamilies);
        // Transition roots are the healthy providers' plugin ids plus the departed core families,
        // deduplicated and sorted ordinally.
        var roots = ImmutableCollectionsMarshal.AsImmutableArray(request.HealthyProviders.Select(binding => binding.Candidate.PluginId)
            .Concat(request.DepartedCoreFamilies).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray());
        // Disposal and attachment are checked under activationGate, the same lock that starts the
        // transition.
        lock (activationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (activation is null || generationFactory is null)
                throw new InvalidOperationException("Management must attach before restoring core dependents.");
            return RunOwnedAsync(token => RunTransitionAsync(roots, false, ImmutableArray<string>.Empty,
                true, request.AffectedFamilies, true, async transitionToken =>
                {
                    // The snapshot is read inside the transition, so the check sees the providers
                    // committed at that point.
                    var current = await publication.GetSnapshotAsync(transitionToken).ConfigureAwait(false);
                    var owners = generations.Capture();
                    foreach (var binding in request.HealthyProviders)
                    {
                        // Each named binding must still be its role's committed provider, with a
                        // live owner of the same generation that is healthy, not retiring and not
                        // fenced. Any mismatch throws and aborts the restoration.
                        if (!current.CoreServiceProviders.TryGetValue(binding.RoleId, out var selected) ||
                            selected.Candidate != binding.Candidate || !owners.Any(owner => owner.Candidate == selected.Candidate &&
                            owner.Lifetime.GenerationId == selected.GenerationId && owner.IsHealthy && !owner.RetirementRequested &&
                            !owner.Lifetime.IsFenced))
                            throw new InvalidOperationException("The committed core providers changed before dependent restoration.");
                    }
                    // The body itself yields no results of its own.
                    return ImmutableArray<PluginActivationResult>.Empty;
                }, token), cancellationToken);
        }
    }
}
