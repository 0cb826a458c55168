/*
 * Routes per-family plugin state changes (reload, enable, select, disable and fallback marking)
 * and two host-wide journal tasks through AdmitOperationAsync, each as a family list plus a
 * delegate that does the actual work. Family-scoped calls go through TransitionAsync, which checks
 * the id first; the journal tasks pass an empty family list instead. RunTransitionAsync chains a
 * ManagerOperation onto CurrentOperation, waits on activation and then runs either a family
 * transition or, for an empty list, the action inside the load queue, recording every result.
 * Disabling updates the catalog and sessions, then retires hosted generations through
 * BeginFamilyRetirement, which plans under planningGate.
 */
namespace Taldenix.Agent.Host.Core.Plugins {
    public sealed partial class PluginManager : System.IAsyncDisposable, IPluginManager, IPluginManagement, IPluginManagementLifecycle {
        /// <summary>
        /// Re-activates the family from its saved enabled state inside a family transition with
        /// lifecycle on and no extra families to reconcile.
        /// </summary>
        internal System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> ReloadAsync(string pluginId, System.Threading.CancellationToken cancellationToken = default) {
            return TransitionAsync(pluginId, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>((System.Threading.CancellationToken token) => {
                return ActivateSavedEnabledAsync(pluginId, token, false);
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>));
        }
        internal System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> DisableAsync(string pluginId, System.Threading.CancellationToken cancellationToken = default) {
            return TransitionAsync(pluginId, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>((System.Threading.CancellationToken token) => {
                return DisableCoreAsync(pluginId, token);
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>));
        }
        /// <summary>
        /// Enable and Select share SelectCoreAsync, and only the enable flag differs; it decides
        /// whether catalog.EnableAsync or catalog.SelectAsync persists the choice.
        /// </summary>
        internal System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> EnableAsync(string pluginId, Taldenix.Agent.Plugin.CandidateSelection selection, System.Threading.CancellationToken cancellationToken = default) {
            return TransitionAsync(pluginId, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>((System.Threading.CancellationToken token) => {
                return SelectCoreAsync(pluginId, selection, true, token);
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>));
        }
        internal System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> SelectAsync(string pluginId, Taldenix.Agent.Plugin.CandidateSelection selection, System.Threading.CancellationToken cancellationToken = default) {
            return TransitionAsync(pluginId, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>((System.Threading.CancellationToken token) => {
                return SelectCoreAsync(pluginId, selection, false, token);
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>));
        }
        /// <summary>
        /// Unlike the other family transitions this passes lifecycle as false, and it only writes
        /// the fallback flag to the catalog. The empty result leaves nothing for RecordAttempt. A
        /// null candidate throws before its PluginId is read.
        /// </summary>
        internal System.Threading.Tasks.Task SetFallbackCandidateAsync(Taldenix.Agent.Plugin.CandidateKey candidate, bool fallback, System.Threading.CancellationToken cancellationToken = default) {
            System.ArgumentNullException.ThrowIfNull(candidate);
            return TransitionAsync(candidate.PluginId, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>(async (System.Threading.CancellationToken token) => {
                await catalog.SetFallbackAsync(candidate, fallback, token).ConfigureAwait(false);
                return System.Collections.Immutable.ImmutableArray<PluginActivationResult>.Empty;
            } ), cancellationToken, false, null, false, default(System.Collections.Immutable.ImmutableArray<string>));
        }
        /// <summary>
        /// The empty family list makes this a host-wide operation rather than a transition of one
        /// family; the journal is cleared and no activation results come back.
        /// </summary>
        internal System.Threading.Tasks.Task ClearLoadLogAsync(System.Threading.CancellationToken cancellationToken = default) {
            return AdmitOperationAsync(System.Collections.Immutable.ImmutableArray<string>.Empty, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>(async (System.Threading.CancellationToken token) => {
                await journal.ClearAsync(token).ConfigureAwait(false);
                return System.Collections.Immutable.ImmutableArray<PluginActivationResult>.Empty;
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>), true);
        }
        /// <summary>
        /// Same host-wide admission as ClearLoadLogAsync, but it releases one blocked candidate
        /// from the journal; a null key throws before admission.
        /// </summary>
        internal System.Threading.Tasks.Task ReleaseBlockedCandidateAsync(Taldenix.Agent.Plugin.CandidateKey candidate, System.Threading.CancellationToken cancellationToken = default) {
            System.ArgumentNullException.ThrowIfNull(candidate);
            return AdmitOperationAsync(System.Collections.Immutable.ImmutableArray<string>.Empty, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>>(async (System.Threading.CancellationToken token) => {
                await journal.ReleaseCandidateAsync(candidate, token).ConfigureAwait(false);
                return System.Collections.Immutable.ImmutableArray<PluginActivationResult>.Empty;
            } ), cancellationToken, false, null, true, default(System.Collections.Immutable.ImmutableArray<string>), true);
        }
        /// <summary>
        /// Works out which candidate the selection means, then swaps communication to it while
        /// persisting the choice. For BundledDefault mode the configured default for this family
        /// counts only if an installed scan really contains it. Example: options name a default for
        /// "x" but the scan lacks it, so bundled stays null and the catalog's saved
        /// LastResolvedBundled is used instead.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> SelectCoreAsync(string pluginId, Taldenix.Agent.Plugin.CandidateSelection selection, bool enable, System.Threading.CancellationToken cancellationToken) {
            System.ArgumentNullException.ThrowIfNull(selection);
            Taldenix.Agent.Plugin.CandidateKey bundled = null;
            if (selection.Mode == Taldenix.Agent.Plugin.CandidateSelectionMode.BundledDefault) {
                // SingleOrDefault throws if two configured bundled defaults name the same family.
                Taldenix.Agent.Plugin.CandidateKey designated = System.Linq.ImmutableArrayExtensions.SingleOrDefault<PluginBundledDefault>(options.BundledDefaults, new System.Func<PluginBundledDefault, bool>((PluginBundledDefault item) => {
                    return item.Candidate.PluginId == pluginId;
                } ))?.Candidate;
                if (designated != null) {
                    // The installed scan runs only in BundledDefault mode and only when a default
                    // is configured for this family, so other selections need no disk scan.
                    if (System.Linq.Enumerable.Any<PluginDiscoveredCandidate>(System.Linq.Enumerable.SelectMany<PluginDiscoveredFamily, PluginDiscoveredCandidate>((await ScanInstalledAsync(cancellationToken).ConfigureAwait(false)).Families, new System.Func<PluginDiscoveredFamily, System.Collections.Generic.IEnumerable<PluginDiscoveredCandidate>>((PluginDiscoveredFamily item) => {
                        return item.Candidates;
                    } )), new System.Func<PluginDiscoveredCandidate, bool>((PluginDiscoveredCandidate item) => {
                        return item.Key == designated;
                    } ))) {
                        bundled = designated;
                    }
                }
            }
            // A default confirmed just now wins over the one the catalog remembers from an earlier
            // resolution; with neither, the resolver gets null.
            Taldenix.Agent.Plugin.CandidateKey lastBundled = bundled ?? System.Linq.ImmutableArrayExtensions.SingleOrDefault<SavedPluginFamily>(catalog.Current.Families, new System.Func<SavedPluginFamily, bool>((SavedPluginFamily family) => {
                return family.PluginId == pluginId;
            } ))?.LastResolvedBundled;
            // The resolved key is computed before anything is persisted. The catalog write happens
            // inside the delegate and receives bundled, which may be null, instead of lastBundled.
            Taldenix.Agent.Plugin.CandidateKey resolved = PluginSelectionResolver.Resolve(pluginId, selection, lastBundled);
            return await ReplaceCommunicationAsync(pluginId, resolved, enable, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Taldenix.Agent.Plugin.CandidateKey>>((System.Threading.CancellationToken token) => {
                return enable ? catalog.EnableAsync(pluginId, selection, bundled, token) : catalog.SelectAsync(pluginId, selection, bundled, token);
            } ), cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Skips resolution: the installed candidate is both the target and the key handed back
        /// from the catalog update. The candidate is not null-checked here, so callers must pass
        /// one.
        /// </summary>
        private System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> SelectInstalledCoreAsync(Taldenix.Agent.Plugin.CandidateKey candidate, bool enable, System.Threading.CancellationToken cancellationToken) {
            return ReplaceCommunicationAsync(candidate.PluginId, candidate, enable, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Taldenix.Agent.Plugin.CandidateKey>>(async (System.Threading.CancellationToken token) => {
                await catalog.ApplyInstallAsync(candidate, enable, token).ConfigureAwait(false);
                return candidate;
            } ), cancellationToken);
        }
        /// <summary>
        /// The catalog is marked disabled first and the self-disabled marker is cleared. Sessions
        /// are then told with CancellationToken.None so a cancelled caller cannot leave them half
        /// updated.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> DisableCoreAsync(string pluginId, System.Threading.CancellationToken cancellationToken) {
            await catalog.DisableAsync(pluginId, cancellationToken).ConfigureAwait(false);
            runState.ClearSelfDisabled(pluginId);
            PluginHostedGeneration[] retiring;
            try {
                await generationFactory.Sessions.SetPluginFamilyEnabledAsync(pluginId, false, System.Threading.CancellationToken.None).ConfigureAwait(false);
            } finally {
                // Running in finally means retirement starts and the startup layouts are withdrawn
                // even when the sessions call throws.
                retiring = BeginFamilyRetirement(pluginId, null);
                // A turned-off family's panels leave the dock catalog (and the palette) with it;
                // its next load publishes them again.
                foreach (PluginHostedGeneration owner in retiring) publication.WithdrawStartupLayout(owner.Candidate);
            }
            // Waits with the caller's token. The first generation that has not finished retiring
            // ends the loop with one RetirementIncomplete result, and later generations are not
            // waited for.
            foreach (PluginHostedGeneration owner in retiring) {
                if (!await generations.WaitForRetirementAsync(owner, cancellationToken).ConfigureAwait(false)) {
                    return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<PluginActivationResult>(new PluginActivationResult[]{new PluginActivationResult(owner.Candidate, PluginActivationOutcome.RetirementIncomplete, "The family is disabled but its prior generation has not completed retirement.", default(System.Collections.Immutable.ImmutableArray<PluginDiscoveryProblem>), default(System.Collections.Immutable.ImmutableArray<string>))});
                }
            }
            // An empty result means every retiring generation finished, including the case where
            // none were hosted.
            return System.Collections.Immutable.ImmutableArray<PluginActivationResult>.Empty;
        }
        /// <summary>
        /// Requests retirement of the family's hosted generations and starts retiring them without
        /// waiting, returning the roots so callers can wait. With an expected revision, any
        /// mismatch or replan from the batch request reaches the caller. Without one, a replan from
        /// the batch request just recaptures the revision and tries again.
        /// </summary>
        internal PluginHostedGeneration[] BeginFamilyRetirement(string pluginId, PluginTransitionRevision expected = null) {
            PluginHostedGeneration[] roots;
            PluginActivationPlan plan;
            while (true) {
                // The lock is taken anew on each pass, so other planners can run between retries.
                lock (planningGate) {
                    PluginTransitionRevision revision = this.CaptureTransitionRevision(pluginId);
                    if (expected != null && !expected.EquivalentTo(revision)) {
                        throw new PluginTransitionReplanException();
                    }
                    this.RequireTransitionCoverage(revision.Scope);
                    try {
                        // The ledger comes from the caller's expected revision when one is given,
                        // otherwise from the revision captured on this pass.
                        roots = generations.RequestRetirementBatch(new string[]{pluginId}, (expected ?? revision).Ledger).Roots;
                        break;
                    } catch (PluginTransitionReplanException) when (expected == null) {
                        continue;
                    }
                }
            }
            // Only an actual retirement marks the running activation plan as mutated; an empty
            // batch leaves it alone.
            if (roots.Length != 0) {
                plan = this.CurrentActivationPlan;
                if (plan != null) {
                    plan.Mutated = true;
                }
            }
            foreach (PluginHostedGeneration root in roots) {
                // The returned task is not awaited here; DisableCoreAsync waits through
                // WaitForRetirementAsync instead.
                generations.RetireAsync(root, false);
            }
            return roots;
        }
        /// <summary>
        /// Rejects ids that fail PluginIdSyntax with an ArgumentException before admission, then
        /// admits the operation with that single id as its family list.
        /// </summary>
        private System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> TransitionAsync(string pluginId, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>> action, System.Threading.CancellationToken cancellationToken, bool inheritedCallback = false, System.Collections.Generic.IEnumerable<string> inheritedFamilies = null, bool lifecycle = true, System.Collections.Immutable.ImmutableArray<string> reconcile = default) {
            if (!PluginIdSyntax.IsValid(pluginId)) {
                throw new System.ArgumentException("A plugin family identity is required.", "pluginId");
            }
            return AdmitOperationAsync(System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<string>(new string[]{pluginId}), action, cancellationToken, inheritedCallback, inheritedFamilies, lifecycle, reconcile, true);
        }
        /// <summary>
        /// Core-role families cannot be changed directly; the exception carries the id and points
        /// callers to the role.
        /// </summary>
        private void ThrowIfCoreRoleFamily(string pluginId) {
            if (IsCoreRoleFamily(pluginId)) {
                throw new CoreRoleFamilyException(pluginId, $"{pluginId} provides a core role; it is managed through its role.");
            }
        }
        /// <summary>
        /// A family counts as core-role if any candidate in the latest discovery snapshot declares
        /// roles, or if any hosted generation does. A family no longer discovered but still hosted
        /// with roles therefore still counts. A null snapshot skips only the first check.
        /// </summary>
        private bool IsCoreRoleFamily(string pluginId) {
            PluginDiscoverySnapshot snapshot = Discovered;
            bool declared;
            if (snapshot == null) {
                declared = false;
            } else {
                declared = System.Linq.Enumerable.Any<PluginDiscoveredCandidate>(System.Linq.Enumerable.SelectMany<PluginDiscoveredFamily, PluginDiscoveredCandidate>(snapshot.Families, new System.Func<PluginDiscoveredFamily, System.Collections.Generic.IEnumerable<PluginDiscoveredCandidate>>((PluginDiscoveredFamily family) => {
                    return family.Candidates;
                } )), new System.Func<PluginDiscoveredCandidate, bool>((PluginDiscoveredCandidate candidate) => {
                    return candidate.Key.PluginId == pluginId && !candidate.Manifest.Roles.IsEmpty;
                } ));
            }
            return declared || System.Linq.Enumerable.Any<PluginHostedGeneration>(generations.Capture(), new System.Func<PluginHostedGeneration, bool>((PluginHostedGeneration generation) => {
                return generation.Candidate.PluginId == pluginId && !generation.Manifest.Roles.IsEmpty;
            } ));
        }
        /// <summary>
        /// Chains a new operation under the current one and makes it current until the finally
        /// restores the parent. Its FamilyId is the first root, or null when roots is empty, and it
        /// owns the load queue only in that empty case. Family roots go to
        /// ExecuteFamilyTransitionAsync. An empty list enters the load queue, checks cancellation
        /// once more, and runs the action with request progress switched on.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>> RunTransitionAsync(System.Collections.Immutable.ImmutableArray<string> roots, bool callback, System.Collections.Immutable.ImmutableArray<string> callingFamilies, bool lifecycle, System.Collections.Immutable.ImmutableArray<string> reconcile, bool reconcileAutomatically, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Immutable.ImmutableArray<PluginActivationResult>>> action, System.Threading.CancellationToken cancellationToken) {
            PluginManager.ManagerOperation operation = new PluginManager.ManagerOperation(this, CurrentOperation, System.Linq.ImmutableArrayExtensions.FirstOrDefault<string>(roots), roots.IsEmpty){Plan = new PluginActivationPlan()};
            System.IDisposable load;
            try {
                CurrentOperation = operation;
                load = null;
                try {
                    // Cancellation while waiting here skips both branches; the finally still
                    // restores CurrentOperation.
                    await activation.WaitAsync(cancellationToken).ConfigureAwait(false);
                    System.Collections.Immutable.ImmutableArray<PluginActivationResult> results;
                    if (!roots.IsEmpty) {
                        results = await this.ExecuteFamilyTransitionAsync(roots, callback, callingFamilies, lifecycle, reconcile, reconcileAutomatically, operation, action, cancellationToken).ConfigureAwait(false);
                    } else {
                        load = await operations.EnterLoadAsync(callback, cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        SetRequestProgress(System.Array.Empty<string>(), true);
                        results = await action.Invoke(cancellationToken).ConfigureAwait(false);
                    }
                    // Both branches record every result before it is returned.
                    foreach (PluginActivationResult result in results) {
                        RecordAttempt(result);
                    }
                    return results;
                } finally {
                    // load is set only once EnterLoadAsync succeeded, so progress is switched off
                    // and the queue left only when they were actually entered.
                    if (load != null) {
                        SetRequestProgress(System.Array.Empty<string>(), false);
                        load.Dispose();
                    }
                    CurrentOperation = operation.Parent;
                    operation.Dispose();
                }
            } finally {
                if (operation != null) {
                    operation.Dispose();
                }
            }
        }
        /// <summary>
        /// Throws for a default array, any id that fails syntax, or duplicates under ordinal
        /// comparison. Example: ["a","a"] gives one distinct id against a length of two and throws.
        /// An empty, non-default array passes.
        /// </summary>
        internal static void RequireDistinctFamilies(System.Collections.Immutable.ImmutableArray<string> families) {
            if (families.IsDefault || (System.Linq.ImmutableArrayExtensions.Any<string>(families, new System.Func<string, bool>((string id) => {
                return !PluginIdSyntax.IsValid(id);
            } )) || System.Linq.Enumerable.Count<string>(System.Linq.Enumerable.Distinct<string>(families, System.StringComparer.Ordinal)) != families.Length)) {
                throw new System.ArgumentException("Core restoration requires distinct plugin family identities.", "request");
            }
        }
        /// <summary>
        /// One manager call's context, linked to the operation it started under through Parent. Its
        /// policy frame is chained to the parent's frame in the same way.
        /// </summary>
        private sealed class ManagerOperation : System.IDisposable {
            private readonly PluginManager owner;
            internal PluginPolicyInvocation Frame {
                get;
            }
            /// <summary>
            /// Kept as an int so it can be cleared with Interlocked and read with Volatile; 1 means
            /// active.
            /// </summary>
            private int active = 1;
            internal ManagerOperation(PluginManager owner, PluginManager.ManagerOperation parent, string familyId = null, bool ownsLoadQueue = false) {
                this.owner = owner;
                Parent = parent;
                FamilyId = familyId;
                OwnsLoadQueue = ownsLoadQueue;
                // The frame is built with this operation and the parent's frame, or null at the
                // outermost level.
                Frame = new PluginPolicyInvocation(this, parent?.Frame);
            }
            internal PluginManager.ManagerOperation Parent {
                get;
            }
            internal string FamilyId {
                get;
            }
            internal PluginTransitionScope Scope {
                get;
                set;
            }
            internal PluginTransitionScope StartupReservation {
                get;
                set;
            }
            internal System.Collections.Immutable.ImmutableDictionary<string, PluginDiscoveredCandidate> PlannedDeclarations {
                get;
                set;
            }
            internal bool OwnsLoadQueue {
                get;
                set;
            }
            /// <summary>
            /// Init-only: RunTransitionAsync gives each operation a fresh plan when creating it.
            /// </summary>
            internal PluginActivationPlan Plan {
                get;
                init;
            }
            /// <summary>
            /// True only for the manager that created the operation and only until Dispose, so a
            /// disposed or foreign operation is never treated as active.
            /// </summary>
            internal bool IsActiveFor(PluginManager manager) {
                return owner == manager && System.Threading.Volatile.Read(in active) != 0;
            }
            /// <summary>
            /// Clears the active flag before disposing the frame, so IsActiveFor turns false as
            /// teardown begins.
            /// </summary>
            public void Dispose() {
                System.Threading.Interlocked.Exchange(ref active, 0);
                Frame.Dispose();
            }
        }
    }
}
