/*
 * Tracks which retained packages of the Memory plugin may serve the core.session-store role, and
 * keeps the persisted current/previous pair in the upgrade ledger consistent with what actually
 * opened the store. At startup ResolveStartupAsync restores the recorded sources, picks the newest
 * eligible declared source and rewrites the role binding. OpeningContextAsync and
 * ObserveOpenedAsync then bracket each store opening, and the latter records the receipt as
 * LastOpen. ResolveCommittedWriterAsync, ProtectCommittedBindings and DecideRecovery use store
 * evidence to decide which writer and bindings a recovery may use. RequireSourceMutable, Protects
 * and RetirePreviousAsync guard the older package and eventually remove it, all consulting the
 * in-memory retainedSources map that RetainAsync fills.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreMemoryStoreVersions
{
    private readonly CoreUpgradeLedger ledger;
    private readonly IPluginPackageRuntime packages;
    private readonly PluginHostOptions paths;
    private readonly PluginGenerationRegistry generations;
    private readonly CoreDataJournal journal;
    private readonly PluginDiscovery discovery;
    private readonly PluginCatalog catalog;
    private readonly CoreServiceContracts contracts;
    private readonly CoreServiceRouter router;
    private readonly PluginPublicationState publication;
    private readonly IAppLayout layout;
    /// <summary>
    /// Plugin id of the Memory package. Only session-store bindings to this plugin are managed
    /// here; startup requests for any other store come back unchanged.
    /// </summary>
    internal const string MemoryPluginId = "taldenix.memory.sessions";
    /// <summary>
    /// Maps a candidate key to the package retained for it. RetainAsync stores each result under
    /// both the key asked for and the retained copy's own key, so an original source location and
    /// its retained copy resolve to the same package. The map lives only in memory and is updated
    /// by swapping in a new immutable instance.
    /// </summary>
    private ImmutableDictionary<CandidateKey, RetainedCorePackage> retainedSources =
        ImmutableDictionary<CandidateKey, RetainedCorePackage>.Empty;
    /// <summary>
    /// Required bindings of the last verified fresh-index observation, set by
    /// ProtectCommittedBindings. Protects and RequireSourceMutable treat every candidate in it as
    /// in use.
    /// </summary>
    private ImmutableArray<CoreRoleCandidate> committedBindings =
        ImmutableArray<CoreRoleCandidate>.Empty;
    /// <summary>
    /// Set by ResolveStartupAsync when the requested session-store binding names Memory.
    /// DecideRecovery reads it so that Memory rules still apply when the recovery request itself no
    /// longer names Memory.
    /// </summary>
    private bool memorySelected;

    public CoreMemoryStoreVersions(
        CoreUpgradeLedger ledger,
        IPluginPackageRuntime packages,
        PluginHostOptions paths,
        PluginGenerationRegistry generations,
        CoreDataJournal journal,
        PluginDiscovery discovery,
        PluginCatalog catalog,
        CoreServiceContracts contracts,
        CoreServiceRouter router,
        PluginPublicationState publication,
        IAppLayout layout)
    {
        this.ledger = ledger;
        this.packages = packages;
        this.paths = paths;
        this.generations = generations;
        this.journal = journal;
        this.discovery = discovery;
        this.catalog = catalog;
        this.contracts = contracts;
        this.router = router;
        this.publication = publication;
        this.layout = layout;
    }

    /// <summary>
    /// Ledger state is initialized before the Memory version record that sits on it.
    /// ResolveStartupAsync and OpeningContextAsync call this before reading ledger state.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await ledger.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await ledger.InitializeMemoryVersionsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True only for the session-store role bound to the Memory plugin; any version or source
    /// location of that plugin qualifies.
    /// </summary>
    internal static bool OwnsRole(string roleId, CandidateKey candidate)
        => roleId == "core.session-store" && candidate.PluginId == MemoryPluginId;

    /// <summary>
    /// Rewrites the requested startup bindings so the session-store role points at a verified
    /// Memory source, and persists the resulting current/previous pair. It restores the recorded
    /// sources first and then picks the newest declared eligible source as the offer. It refuses to
    /// continue when the last writer, or a newer recorded current, has no verified package, and
    /// finally binds the role to the best listed package.
    /// </summary>
    internal async Task<ImmutableArray<CoreRoleCandidate>> ResolveStartupAsync(
        ImmutableArray<CoreRoleCandidate> requested,
        CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);

        // If the journal holds a host install export, it is attached again by its upgrade id
        // before any binding is examined.
        var hostExport = await journal
            .ReadHostInstallExportAsync(cancellationToken)
            .ConfigureAwait(false);
        if (hostExport is not null)
        {
            await journal.AttachHostInstallExportAsync(
                hostExport.HostUpgradeId,
                cancellationToken).ConfigureAwait(false);
        }

        // SingleOrDefault throws if the request binds the session-store role more than once. A
        // missing binding leaves store null and memorySelected false.
        var store = requested.SingleOrDefault(binding => binding.RoleId == "core.session-store");
        memorySelected = store?.Candidate.PluginId == MemoryPluginId;
        if (!memorySelected)
        {
            return requested;
        }

        // existing is the persisted Memory pair. workingSource is the role's last healthy
        // candidate from the upgrade ledger, falling back to the role's previous candidate.
        var existing = ledger.MemoryVersions;
        var existingRole = ledger.Current.Roles
            .SingleOrDefault(role => role.RoleId == "core.session-store");
        var workingSource = existingRole?.Healthy ?? existingRole?.Previous;
        var acquired = new Dictionary<CandidateKey, RetainedCorePackage>();
        // Each distinct Memory key among the recorded current, the recorded previous and the
        // working source is restored from the application and bundled roots. Nulls and non-Memory
        // keys are dropped first, so at most three lookups run.
        foreach (var original in new[] { existing.Current?.Candidate, existing.Previous?.Candidate, workingSource }
                     .OfType<CandidateKey>().Where(candidate => candidate.PluginId == MemoryPluginId).Distinct())
        {
            var declarations = await packages.DiscoverHostRestorePackagesAsync(
                layout.ApplicationRoot,
                layout.BundledPluginsRoot,
                original,
                cancellationToken).ConfigureAwait(false);
            foreach (var candidate in declarations)
            {
                // Only a declaration with the exact plugin id and version that passes eligibility
                // and declares the session-store role is taken; other results of the lookup are
                // skipped.
                if (candidate.Key.PluginId != original.PluginId || candidate.Key.Version != original.Version ||
                    !Eligible(candidate) || !candidate.Manifest.Roles.Any(
                        role => role.Id == "core.session-store"))
                {
                    continue;
                }

                var restored = await RetainAsync(candidate.Key, cancellationToken).ConfigureAwait(false);
                // When the pair recorded a package for this key, the restored copy must carry the
                // same package fingerprint and service build digest. On a mismatch the next
                // declaration is tried instead.
                var recorded = new[] { existing.Current, existing.Previous }.OfType<RetainedCorePackage>()
                    .FirstOrDefault(package => package.Candidate == original);
                if (recorded is not null && (restored.PackageFingerprint != recorded.PackageFingerprint ||
                    restored.ServiceBuildDigest != recorded.ServiceBuildDigest))
                {
                    continue;
                }

                // The first matching restore wins. It is kept both for this method's later steps
                // and in retainedSources.
                acquired[original] = restored;
                retainedSources = retainedSources.SetItem(original, restored);
                break;
            }
        }

        var snapshot = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
        // suppliedOffer is true when the requested Memory candidate is neither recorded key. Only
        // then does the request win version ties in the ordering below. The null-forgiving store
        // is non-null because memorySelected was true.
        var suppliedOffer = store!.Candidate != existing.Current?.Candidate &&
            store.Candidate != existing.Previous?.Candidate;
        // declared holds every eligible Memory candidate from a fresh discovery scan that declares
        // the session-store role.
        var declared = snapshot.Families
            .Where(family => family.PluginId == MemoryPluginId)
            .SelectMany(family => family.Candidates)
            .Where(candidate => Eligible(candidate) && candidate.Manifest.Roles.Any(
                role => role.Id == "core.session-store"))
            .ToArray();

        // Candidates are ordered by highest version first. Among equal versions the order is: a
        // newly supplied request, then a source that is not user-installed, then the recorded
        // current, then the ordinally smallest source location. For example, with 2.1 at two
        // locations, only one of them user-installed, and 2.0 requested, the other 2.1 wins; if
        // the user-installed 2.1 were the new request, it would win. With no declared candidate,
        // startup fails.
        var newest = declared
            .OrderByDescending(candidate => PluginVersion.Parse(candidate.Key.Version), PluginVersion.Precedence)
            .ThenByDescending(candidate => suppliedOffer && candidate.Key == store.Candidate)
            .ThenByDescending(candidate => !paths.IsUserInstalled(candidate.Key))
            .ThenByDescending(candidate => candidate.Key == existing.Current?.Candidate)
            .ThenBy(candidate => candidate.Key.SourceLocation, StringComparer.Ordinal)
            .FirstOrDefault()?.Key
            ?? throw new InvalidOperationException(
                "No Memory source passes package, SDK and role eligibility. No other store was selected.");
        // The chosen source is retained, which also registers it in retainedSources.
        var offered = await RetainAsync(newest, cancellationToken).ConfigureAwait(false);

        // historicalWorking is the working source restored above when one was found; otherwise it
        // is retained from the current scan if still declared, and it stays null when neither
        // holds.
        var historicalWorking = workingSource is not null && acquired.TryGetValue(workingSource, out var found)
            ? found
            : null;
        if (historicalWorking is null && workingSource is not null &&
            declared.Any(candidate => candidate.Key == workingSource))
        {
            historicalWorking = await RetainAsync(workingSource, cancellationToken).ConfigureAwait(false);
        }

        // On a first Memory run, with no recorded current and no recorded opening, a known working
        // Memory source that cannot be retained stops startup; the offer is not used in its place.
        if (existing.Current is null && existing.LastOpen is null)
        {
            if (workingSource?.PluginId == MemoryPluginId && historicalWorking is null)
            {
                throw new InvalidOperationException(
                    "The known working Memory source is unavailable. No other source was selected to verify its image.");
            }
        }

        // eligible collects the packages verified in this run: the offer, each restored record and
        // the historical working source. IsListed checks membership by fingerprint and build
        // digest, not by key, so the same package under an alias key counts.
        List<RetainedCorePackage> eligible = [offered, .. acquired.Values];
        if (historicalWorking is not null)
        {
            eligible.Add(historicalWorking);
        }
        // A recorded package missing from eligible is added back when discovery still declares its
        // key and re-retaining it yields the same fingerprint and digest. The recorded object is
        // added, not the refreshed one.
        foreach (var kept in new[] { existing.Current, existing.Previous }.OfType<RetainedCorePackage>().Distinct())
        {
            if (!IsListed(kept) && declared.Any(candidate => candidate.Key == kept.Candidate))
            {
                var refreshed = await RetainAsync(kept.Candidate, cancellationToken).ConfigureAwait(false);
                if (refreshed.PackageFingerprint == kept.PackageFingerprint &&
                    refreshed.ServiceBuildDigest == kept.ServiceBuildDigest)
                {
                    eligible.Add(kept);
                }
            }
        }
        // The writer of the last recorded opening must be among the verified packages, compared
        // through Stamp by plugin id, version and fingerprint; otherwise startup fails instead of
        // handing the image to another writer.
        var owning = existing.LastOpen;
        if (owning is not null && !eligible.Any(item => Stamp(item) == owning.Writer))
        {
            throw new InvalidOperationException(
                "The committed Memory writer has no eligible verified package. No older writer was selected.");
        }
        // A recorded current that could not be verified blocks startup when it is at least as new
        // as the offer. When the offer is newer, the update below replaces that current.
        var existingCurrent = existing.Current;
        if (existingCurrent is not null && !IsListed(existingCurrent) &&
            PluginVersion.Precedence.Compare(
                PluginVersion.Parse(existingCurrent.Candidate.Version),
                PluginVersion.Parse(offered.Candidate.Version)) >= 0)
        {
            throw new InvalidOperationException(
                "The current Memory source is not eligible to verify its image. No older writer was selected.");
        }

        // The update receives the latest persisted pair as basis, and recorded entries are first
        // swapped for their freshly restored packages. The offer then becomes current, and
        // previous becomes the recorded package that last opened the store, else the old previous,
        // else the old current, else the historical working source. Example: current 2.0 (last
        // writer), previous 1.0 and offer 2.1 give current 2.1 and previous 2.0.
        var state = await ledger.UpdateMemoryVersionsAsync(
            basis =>
            {
                basis = basis with
                {
                    Current = KeptCurrent(basis.Current),
                    Previous = KeptCurrent(basis.Previous)
                };
                // If the persisted current already has the offer's fingerprint, the refreshed pair
                // is kept as is, even when the offer came under another key.
                if (basis.Current?.PackageFingerprint == offered.PackageFingerprint)
                {
                    return basis;
                }

                var writer = new[] { basis.Current, basis.Previous }.OfType<RetainedCorePackage>()
                        .FirstOrDefault(item => item.PackageFingerprint == basis.LastOpen?.Writer.PackageFingerprint)
                    ?? basis.Previous ?? basis.Current ?? historicalWorking;

                return basis with
                {
                    Current = offered,
                    Previous = writer
                };
            },
            cancellationToken).ConfigureAwait(false);

        // interrupted is true when the upgrade ledger holds a non-terminal operation that
        // requested this current Memory version for the session-store role. It lets that current
        // win a version tie over the last writer.
        var interrupted = ledger.Current.Operations.Any(operation =>
            operation.Phase is not (CoreUpgradePhase.Committed or CoreUpgradePhase.Rejected or
                CoreUpgradePhase.Recovered) &&
            operation.Request.Requested.Any(binding => binding.RoleId == "core.session-store" &&
                binding.Candidate.PluginId == MemoryPluginId &&
                binding.Candidate.Version == state.Current?.Candidate.Version));

        // working is the newest verified entry of the new pair. Ties go first to the current of an
        // interrupted operation, then to the last writer, then to the offer.
        var working = new[] { state.Current, state.Previous }.OfType<RetainedCorePackage>()
            .Where(item => IsListed(item))
            .OrderByDescending(item => PluginVersion.Parse(item.Candidate.Version), PluginVersion.Precedence)
            .ThenByDescending(item => interrupted && item.PackageFingerprint == state.Current?.PackageFingerprint)
            .ThenByDescending(item => item.PackageFingerprint == state.LastOpen?.Writer.PackageFingerprint)
            .ThenByDescending(item => item.PackageFingerprint == offered.PackageFingerprint)
            .First();

        // The selected source runs under its own key when it is the working build kept at another
        // location, so the role runs what was selected.
        var chosen = retainedSources.TryGetValue(store.Candidate, out var selected) &&
            selected.PackageFingerprint == working.PackageFingerprint &&
            selected.ServiceBuildDigest == working.ServiceBuildDigest ? store.Candidate : working.Candidate;
        // Replace swaps in the single session-store binding and keeps every other requested
        // binding, sorted by role id.
        return Replace(requested, [new CoreRoleCandidate("core.session-store", chosen)]);

        // Eligible rejects candidates that discovery flagged with problems, or whose manifest
        // fails the service contract check for its source location. Only PluginPreflightException
        // counts as ineligible; other exceptions propagate.
        bool Eligible(PluginDiscoveredCandidate candidate)
        {
            if (!candidate.Problems.IsEmpty)
            {
                return false;
            }

            try
            {
                contracts.Validate(candidate.Manifest, candidate.Key.SourceLocation);
                return true;
            }
            catch (PluginPreflightException)
            {
                return false;
            }
        }

        // The local functions read the method's eligible and acquired variables as they are at
        // call time, so IsListed sees entries added after its declaration.
        bool IsListed(RetainedCorePackage kept)
            => eligible.Any(item => item.PackageFingerprint == kept.PackageFingerprint &&
                item.ServiceBuildDigest == kept.ServiceBuildDigest);

        // KeptCurrent substitutes the package restored in this run for a recorded entry with the
        // same key. When nothing was restored for that key, the recorded entry is kept.
        RetainedCorePackage? KeptCurrent(RetainedCorePackage? kept)
            => kept is not null && acquired.TryGetValue(kept.Candidate, out var fresh) ? fresh : kept;
    }

    /// <summary>
    /// Captures the running Memory store for a host install. The outgoing package is retained, the
    /// role is fenced and drained, and the journal exports and attaches its data under the host
    /// upgrade id.
    /// </summary>
    internal async Task PrepareHostInstallAsync(
        Guid hostUpgradeId,
        CancellationToken cancellationToken)
    {
        if (hostUpgradeId == Guid.Empty)
        {
            throw new ArgumentException("A host upgrade identity is required.", nameof(hostUpgradeId));
        }

        var committed = publication.Current;
        // This returns without action unless the published session-store provider is Memory. The
        // provider read here is compared again after draining.
        if (!committed.CoreServiceProviders.TryGetValue(
                "core.session-store",
                out var selected) ||
            selected.Candidate.PluginId != MemoryPluginId)
        {
            return;
        }

        var outgoing = committed.Generations[MemoryPluginId];
        await RetainAsync(outgoing.Candidate, cancellationToken).ConfigureAwait(false);
        // The using declaration keeps the fence until the method returns, so export and attach run
        // while the role is still fenced.
        using var fence = router.Fence(["core.session-store"]);
        await fence.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
        // If the published provider changed while draining, the export is refused rather than
        // captured from a different provider.
        if (!publication.Current.CoreServiceProviders.TryGetValue(
                "core.session-store",
                out var current) ||
            current != selected)
        {
            throw new InvalidOperationException(
                "The running Memory provider changed before its host backup capture.");
        }

        await journal.ExportForHostInstallAsync(
            hostUpgradeId,
            outgoing,
            cancellationToken).ConfigureAwait(false);
        await journal.AttachHostInstallExportAsync(
            hostUpgradeId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retains the package for a source under the configured user plugin root and records it in
    /// retainedSources. Throws when the user roots report problems.
    /// </summary>
    internal async Task<RetainedCorePackage> RetainAsync(
        CandidateKey source,
        CancellationToken cancellationToken)
    {
        var roots = await paths.ReadUserRootsAsync(cancellationToken).ConfigureAwait(false);
        if (!roots.Problems.IsEmpty)
        {
            throw new InvalidOperationException("The configured package root could not be resolved.");
        }

        var retained = await packages
            .RetainCorePackageAsync(roots.Plugins, source, cancellationToken)
            .ConfigureAwait(false);
        // ImmutableInterlocked.Update retries the swap if another call changed the map in the
        // meantime, so parallel retains keep each other's entries. When the requested key and the
        // retained key are equal, both writes land on one entry.
        ImmutableInterlocked.Update(
            ref retainedSources,
            entries => entries.SetItem(source, retained).SetItem(retained.Candidate, retained));
        return retained;
    }

    /// <summary>
    /// The inventory as the role listing shows it: a retained copy of a package that is installed
    /// at its own location is that package kept, not another version, so it is left out.
    /// </summary>
    internal PluginDiscoverySnapshot? Listed(PluginDiscoverySnapshot? inventory)
    {
        // The map is read once so the whole filter sees one consistent set. A candidate is dropped
        // only when it is the retained copy of a different key in the same family; a copy whose
        // original is not listed stays. A null inventory yields null.
        var sources = retainedSources;
        return inventory is null ? null : inventory with { Families = [.. inventory.Families.Select(family => family with
        {
            Candidates = [.. family.Candidates.Where(candidate => !sources.Any(item => item.Key != candidate.Key &&
                item.Value.Candidate == candidate.Key && family.Candidates.Any(other => other.Key == item.Key)))]
        })] };
    }

    /// <summary>
    /// Builds the context handed to a store opening. The candidate is retained and made current
    /// unless KeepOfferedCurrent keeps a newer recorded current. A pending session-store export
    /// then supplies the operation id and, when no store is selected yet and the export comes from
    /// Memory, the store to open.
    /// </summary>
    internal async Task<CoreStoreOpeningContext> OpeningContextAsync(
        CandidateKey candidate,
        Guid operationId,
        CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await journal.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var retained = await RetainAsync(candidate, cancellationToken).ConfigureAwait(false);
        var state = ledger.MemoryVersions;
        // Example: with current 3.0, previous 2.0 and opening 2.0, the pair is left alone. With
        // current 2.0, no previous and opening 3.0, it becomes 3.0/2.0; an existing previous would
        // be kept as is.
        if (state.Current?.PackageFingerprint != retained.PackageFingerprint &&
            !KeepOfferedCurrent(state, retained))
        {
            state = await ledger.UpdateMemoryVersionsAsync(
                basis => basis with
                {
                    Current = retained,
                    Previous = basis.Previous ?? basis.Current
                },
                cancellationToken).ConfigureAwait(false);
        }
        var (pending, retiring) = await journal.PendingExportAsync(
            "core.session-store",
            cancellationToken).ConfigureAwait(false);
        var previous = state.Previous;
        // The caller's operation id is used only when no export is pending, and retiring is
        // reported only together with a pending export.
        var selectedStore = state.SelectedStore ?? (pending?.From.PluginId == MemoryPluginId ? pending.Source : null);
        return new CoreStoreOpeningContext(
            pending?.Id ?? operationId,
            Stamp(retained),
            CoreStoreEvidenceCopy.Store(selectedStore),
            previous is null ? null : Stamp(previous),
            previous?.Candidate.SourceLocation,
            retiring && pending is not null);
    }

    /// <summary>
    /// Records a completed Memory opening. The receipt must name exactly the retained package and
    /// its service build. The update fixes the selected store location once chosen, stores the
    /// receipt as LastOpen and moves current/previous so that the opened package is one of them.
    /// </summary>
    internal async Task ObserveOpenedAsync(
        CandidateKey candidate,
        CoreStoreOpeningReceipt receipt,
        CancellationToken cancellationToken)
    {
        // Non-Memory candidates are ignored, so callers may pass every opening through.
        if (candidate.PluginId != MemoryPluginId)
        {
            return;
        }

        var retained = await RetainAsync(candidate, cancellationToken).ConfigureAwait(false);
        if (receipt.Writer != Stamp(retained) || receipt.BackendBuildId != retained.ServiceBuildDigest)
        {
            throw new InvalidDataException("The Memory opening receipt does not identify its complete package and service.");
        }

        var copied = CoreStoreEvidenceCopy.Receipt(receipt)!;
        await ledger.UpdateMemoryVersionsAsync(
            state =>
            {
                // Once a store is selected, an opening that reports a different location is
                // rejected inside the update.
                if (state.SelectedStore is { } selected && selected.Location != copied.Store.Location)
                {
                    throw new InvalidDataException(
                        "The Memory opening changed the selected store identity.");
                }

                // Example: with current 3.0 and previous 2.0, opening 2.0 keeps 3.0 current and
                // stores 2.0 as previous. Opening 3.0 keeps previous at 2.0. Opening 4.0 makes 4.0
                // current and 3.0 previous.
                var keepCurrent = KeepOfferedCurrent(state, retained);
                var previous = keepCurrent ? retained :
                    state.Current?.PackageFingerprint == retained.PackageFingerprint ? state.Previous : state.Current;
                return state with
                {
                    SelectedStore = copied.Store,
                    Current = keepCurrent ? state.Current : retained,
                    Previous = previous,
                    LastOpen = copied
                };
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether a session-store switch needs a data handoff. It returns false only when all
    /// of these hold: the switch goes from Memory to Memory, and its From matches the writer of the
    /// last recorded opening on the selected store. The incumbent is healthy, unfenced and not
    /// retiring. Both manifests name the same store engine. No journal export is in progress for
    /// that store, either candidate or the writer.
    /// </summary>
    internal bool RequiresHandoff(CoreDataSwitch change, PreparedCoreUpgrade prepared)
    {
        if (change.RoleId != "core.session-store" ||
            change.From.PluginId != MemoryPluginId ||
            change.To.PluginId != MemoryPluginId ||
            ledger.MemoryVersions is not { SelectedStore: { } selected, LastOpen: { } opened } ||
            selected.Location != opened.Store.Location ||
            !MatchesWriter(change.From, opened))
        {
            return true;
        }

        var incumbent = prepared.Revision.Generations.SingleOrDefault(item =>
            item.Owner.Candidate == change.From);
        var replacement = prepared.Requested.Packages.SingleOrDefault(item =>
            item.Candidate == change.To)?.Inspection?.Manifest;
        if (incumbent is not { Healthy: true, RetirementRequested: false, Fenced: false } ||
            replacement is null)
        {
            return true;
        }

        // The incumbent manifest must name a store engine for the role, and the replacement must
        // name the same one; otherwise a handoff is required.
        var roleService = incumbent.Owner.Manifest.Roles
            .SingleOrDefault(role => role.Id == change.RoleId)?.StoreEngine;
        if (roleService is null || replacement.Roles
                .SingleOrDefault(role => role.Id == change.RoleId)?.StoreEngine != roleService)
        {
            return true;
        }

        // An exporting or exported journal operation for the role forces a handoff when it touches
        // the selected store location, either candidate or the last writer.
        return journal.Operations.Any(item =>
            item.RoleId == change.RoleId &&
            item.State is CoreDataOperationState.Exporting or CoreDataOperationState.Exported &&
            (item.Source?.Location == selected.Location ||
                item.From == change.From || item.To == change.To ||
                MatchesWriter(item.From, opened) || MatchesWriter(item.To, opened)));
    }

    /// <summary>
    /// True only when the candidate was retained in this process and its stamp and service build
    /// digest equal the receipt's. A key never passed through RetainAsync does not match.
    /// </summary>
    internal bool MatchesWriter(
        CandidateKey candidate,
        CoreStoreOpeningReceipt receipt)
        => retainedSources.TryGetValue(candidate, out var package) &&
            Stamp(package) == receipt.Writer &&
            package.ServiceBuildDigest == receipt.BackendBuildId;

    /// <summary>
    /// Turns a fresh-index observation into evidence bound to a retained writer. It finds the
    /// receipt's writer in the recorded pair, re-retains it and takes its bindings from the latest
    /// matching owned snapshot, else from the latest committed or recovered ledger operation. The
    /// original key is swapped for the retained key, and the bindings must pass a dependency
    /// preflight. Failed checks return null, and the listed exception types are logged and also
    /// yield null.
    /// </summary>
    internal async Task<CoreStoreActivationEvidence?> ResolveCommittedWriterAsync(
        CoreStoreActivationEvidence observation,
        CoreActivationStoreState ownedSnapshots,
        CancellationToken cancellationToken)
    {
        var evidence = CoreStoreEvidenceCopy.Evidence(observation.Evidence);
        // Only fresh-index evidence for a Memory writer is considered. The receipt's store must
        // equal the evidence store, and the recorded selected store when there is one. A null
        // evidence copy also returns null here.
        if (observation.RoleId != "core.session-store" ||
            evidence?.Kind != CoreStoreEvidenceKind.MemoryIndexFresh ||
            evidence.Store is not { } selected ||
            evidence.Receipt is not { } receipt ||
            receipt.Writer.PluginId != MemoryPluginId ||
            selected.Location != receipt.Store.Location ||
            ledger.MemoryVersions.SelectedStore is { } writerRead &&
                writerRead.Location != selected.Location)
        {
            return null;
        }

        try
        {
            var state = ledger.MemoryVersions;
            var writer = new[] { state.Current, state.Previous }.OfType<RetainedCorePackage>()
                .FirstOrDefault(package => Stamp(package) == receipt.Writer &&
                    package.ServiceBuildDigest == receipt.BackendBuildId);
            if (writer is null)
            {
                return null;
            }
            // Re-retaining confirms that the package behind the recorded entry still has the
            // receipt's stamp and build.
            var retained = await RetainAsync(writer.Candidate, cancellationToken).ConfigureAwait(false);
            if (Stamp(retained) != receipt.Writer ||
                retained.ServiceBuildDigest != receipt.BackendBuildId)
            {
                return null;
            }

            // The latest owned snapshot whose receipt equals this one, and whose candidate matches
            // the writer, supplies the original key and its bindings.
            var prospective = ownedSnapshots.Stores.LastOrDefault(item =>
                item.RoleId == "core.session-store" &&
                item.Candidate is not null &&
                item.Evidence.Kind == CoreStoreEvidenceKind.MemoryIndexFresh &&
                item.Evidence.Receipt == receipt &&
                MatchesWriter(item.Candidate, receipt));
            var original = prospective?.Candidate;
            var bindings = prospective?.RequiredBindings ?? [];
            if (original is null)
            {
                // Fallback: the latest committed or recovered upgrade operation whose effective
                // session-store binding matches this writer, with its effective bindings used as
                // they are.
                var committed = ledger.Current.Operations.LastOrDefault(operation =>
                    operation.Phase is CoreUpgradePhase.Committed or CoreUpgradePhase.Recovered &&
                    operation.Effective.Any(binding => binding.RoleId == "core.session-store" &&
                        MatchesWriter(binding.Candidate, receipt)));
                if (committed is null)
                {
                    return null;
                }
                original = committed.Effective.Single(binding => binding.RoleId == "core.session-store").Candidate;
                bindings = committed.Effective;
            }

            // The chosen bindings must bind the session-store role to that original key itself.
            if (!bindings.Any(binding => binding.RoleId == "core.session-store" &&
                    binding.Candidate == original))
            {
                return null;
            }

            // Every binding to the original key, in any role, is rewritten to the retained key;
            // all other bindings are unchanged. Example: session-store and a second role both
            // bound to the original yield both bound to the retained key, and a third role stays
            // as it was.
            var resolved = ImmutableCollectionsMarshal.AsImmutableArray(bindings
                .Select(binding => binding.Candidate == original
                    ? new CoreRoleCandidate(binding.RoleId, retained.Candidate)
                    : binding)
                .ToArray());
            var proven = await PreflightWriterBindingsAsync(
                retained.Candidate,
                resolved,
                cancellationToken).ConfigureAwait(false);
            return proven is null
                ? null
                : CoreStoreEvidenceCopy.Capture(
                    "core.session-store",
                    retained.Candidate,
                    proven.Value,
                    evidence);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or BadImageFormatException
            or NotSupportedException)
        {
            Log.Warning("The observed Memory writer could not be resolved {Cause}",
                ExceptionLogText.Cause(exception));
            return null;
        }
    }

    /// <summary>
    /// Checks that the writer and its required dependencies, as fixed by the given bindings, can be
    /// activated from the packages currently discovered. Each role must be bound once, dependency
    /// choices must agree with the bindings and the graph must be acyclic. Each package, in
    /// activation order, must pass prospective inspection, exact role coverage and service import
    /// validation. Returns the bindings of the packages reached from the writer, or null.
    /// </summary>
    private async Task<ImmutableArray<CoreRoleCandidate>?> PreflightWriterBindingsAsync(
        CandidateKey writer,
        ImmutableArray<CoreRoleCandidate> bindings,
        CancellationToken token)
    {
        if (bindings.IsDefaultOrEmpty ||
            bindings.GroupBy(binding => binding.RoleId, StringComparer.Ordinal)
                .Any(group => group.Count() != 1))
        {
            return null;
        }

        // actual maps each plugin id to its one bound candidate. Single throws
        // InvalidOperationException when roles bind different candidates of the same plugin;
        // ResolveCommittedWriterAsync catches that and returns null.
        var actual = bindings
            .GroupBy(binding => binding.Candidate.PluginId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(binding => binding.Candidate).Distinct().Single(),
                StringComparer.Ordinal);
        // roles maps each role id to its bound plugin id. Repeated role ids were already rejected
        // above.
        var roles = bindings
            .ToImmutableDictionary(
                binding => binding.RoleId,
                binding => binding.Candidate.PluginId,
                StringComparer.Ordinal);
        var snapshot = await discovery.ScanAsync(token).ConfigureAwait(false);
        // known holds every problem-free discovered candidate under its full key, so only a
        // package present in this scan at that exact key can be selected.
        var known = snapshot.Families
            .SelectMany(family => family.Candidates)
            .Where(candidate => candidate.Problems.IsEmpty)
            .ToDictionary(candidate => candidate.Key);

        // required collects one chosen candidate per plugin id while Select walks required
        // dependencies depth first, starting from the writer.
        var required = new Dictionary<string, PluginDiscoveredCandidate>(StringComparer.Ordinal);
        bool Select(CandidateKey candidate)
        {
            // A plugin that was already chosen succeeds only for the same key. This also ends
            // recursion around a dependency cycle; the graph check below rejects the cycle itself.
            if (required.TryGetValue(candidate.PluginId, out var selected))
            {
                return selected.Key == candidate;
            }
            if (!known.TryGetValue(candidate, out var item))
            {
                return false;
            }
            required.Add(candidate.PluginId, item);
            foreach (var dependency in item.Manifest.Dependencies.Where(dep => dep.Required))
            {
                // A dependency is resolved to a plugin id through the role bindings, then to that
                // plugin's bound candidate. An id that cannot be resolved, or an unbound plugin,
                // fails the whole selection.
                var id = dependency.BoundId(roles);
                if (id is null || !actual.TryGetValue(id, out var parent) || !Select(parent))
                {
                    return false;
                }
            }
            return true;
        }
        if (!Select(writer))
        {
            return null;
        }

        var graph = PluginDependencyGraph.Create(required.Values, roles);
        if (graph.Cycles.Count != 0)
        {
            return null;
        }
        // available grows with each activated candidate, so later candidates resolve their parents
        // against earlier ones. prospective passes each inspected export closure on to the
        // inspections after it.
        var available = new Dictionary<string, CandidateKey>(StringComparer.Ordinal);
        var prospective = new Dictionary<string, ImmutableArray<PluginAssemblyMetadataSource>>(StringComparer.Ordinal);
        // closure keeps only the bindings whose plugin was reached from the writer; bindings for
        // unrelated roles are dropped.
        var closure = ImmutableCollectionsMarshal.AsImmutableArray(
            bindings.Where(binding => required.ContainsKey(binding.Candidate.PluginId)).ToArray());
        foreach (var candidate in graph.ActivationOrder)
        {
            token.ThrowIfCancellationRequested();
            var resolution = graph.Resolve(candidate, available);
            if (!resolution.CanActivate)
            {
                return null;
            }

            var (preflight, manifest) = await PluginGenerationFactory.InspectProspectiveAsync(
                candidate,
                packages,
                required[candidate.PluginId],
                contracts,
                resolution.Parents,
                _ => ImmutableArray<Assembly>.Empty,
                prospective,
                roles,
                token).ConfigureAwait(false);
            if (!CoreUpgradeLedger.CoversExactRoles(closure, candidate, manifest))
            {
                return null;
            }

            PluginGenerationFactory.ValidateServiceImports(
                candidate,
                manifest,
                resolution.Parents.ToDictionary(
                    parent => parent.PluginId,
                    parent => required[parent.PluginId].Manifest,
                    StringComparer.Ordinal));
            // A default export closure is stored as empty, so the entries passed to later
            // inspections are not default arrays.
            prospective[candidate.PluginId] = preflight.ExportClosure.IsDefault
                ? [] : preflight.ExportClosure;
            available[candidate.PluginId] = candidate;
        }

        return closure;
    }

    /// <summary>
    /// Records the required bindings of the latest fresh-index session-store observation, once its
    /// writer matches the receipt and those bindings bind the writer to the role. Otherwise the
    /// bindings protected earlier stay as they were.
    /// </summary>
    internal void ProtectCommittedBindings(CoreActivationStoreState stores)
    {
        var observation = stores.Stores.LastOrDefault(item =>
            item.RoleId == "core.session-store" &&
            item.Evidence.Kind == CoreStoreEvidenceKind.MemoryIndexFresh);
        if (observation is not { Candidate: { } writer, Evidence.Receipt: { } receipt } ||
            !MatchesWriter(writer, receipt) ||
            !observation.RequiredBindings.Any(binding =>
                binding.RoleId == "core.session-store" && binding.Candidate == writer))
        {
            return;
        }

        committedBindings = observation.RequiredBindings;
    }

    /// <summary>
    /// Throws for a source location that belongs to any candidate Protects covers, drawn from
    /// retained keys, the recorded pair and the protected bindings. Other locations pass.
    /// </summary>
    internal void RequireSourceMutable(string sourceLocation)
    {
        var state = ledger.MemoryVersions;
        if (retainedSources.Keys
                .Concat(new[] { state.Current?.Candidate, state.Previous?.Candidate }.OfType<CandidateKey>())
                .Concat(committedBindings.Select(binding => binding.Candidate))
                .Any(candidate => candidate.SourceLocation == sourceLocation && Protects(candidate)))
        {
            throw new InvalidOperationException(
                "This package is required by the selected Memory image and cannot be removed or forgotten.");
        }
    }

    /// <summary>
    /// A candidate is protected when it is the recorded current or previous key, appears in the
    /// protected bindings, or is a retained alias whose package fingerprint equals the recorded
    /// current or previous. A copy kept at another location is therefore protected along with its
    /// original.
    /// </summary>
    internal bool Protects(CandidateKey candidate)
    {
        var state = ledger.MemoryVersions;
        return candidate == state.Current?.Candidate || candidate == state.Previous?.Candidate ||
            committedBindings.Any(binding => binding.Candidate == candidate) ||
            retainedSources.TryGetValue(candidate, out var package) &&
                (package.PackageFingerprint == state.Current?.PackageFingerprint ||
                    package.PackageFingerprint == state.Previous?.PackageFingerprint);
    }

    /// <summary>
    /// Chooses how the session-store role may recover. When Memory is not involved, the proposed
    /// recovery passes through as Previous. A verified fresh-index receipt leads to Committed
    /// recovery with the observed writer's bindings. Otherwise recovery to the recorded previous is
    /// allowed only when the latest observation shows the image unchanged since before the write;
    /// all remaining cases are Unavailable.
    /// </summary>
    internal CoreStoreRecoveryDecision DecideRecovery(
        ImmutableArray<CoreRoleCandidate> requested,
        ImmutableArray<CoreRoleCandidate> proposedRecovery,
        CoreActivationStoreState stores)
    {
        if (!memorySelected && !requested.Any(binding =>
                binding.RoleId == "core.session-store" && binding.Candidate.PluginId == MemoryPluginId))
        {
            return new CoreStoreRecoveryDecision(
                CoreStoreRecoveryKind.Previous, proposedRecovery, null);
        }

        var state = ledger.MemoryVersions;
        var observations = stores.Stores
            .Where(item => item.RoleId == "core.session-store")
            .ToArray();
        // A fresh-index receipt whose observation carries no candidate blocks recovery outright,
        // even if a later observation has one.
        if (observations.Any(item => item.Candidate is null &&
            item.Evidence is { Kind: CoreStoreEvidenceKind.MemoryIndexFresh, Receipt: not null }))
        {
            return Unavailable("The selected Memory image has an unresolved committed writer. No previous provider may open it.");
        }

        var observation = observations.LastOrDefault(item => item.Evidence is
            { Kind: CoreStoreEvidenceKind.MemoryIndexFresh, Receipt: not null });
        if (observation is not null)
        {
            var receipt = observation.Evidence.Receipt;
            var writer = observation.Candidate;
            // The observed writer must be Memory, must match its receipt through a retained key,
            // and must agree with the recorded LastOpen in both writer and store. A null LastOpen
            // fails the check.
            if (writer is null || writer.PluginId != MemoryPluginId ||
                !MatchesWriter(writer, receipt) ||
                state.LastOpen?.Writer != receipt.Writer ||
                state.LastOpen.Store != receipt.Store)
            {
                return Unavailable("The committed Memory writer could not be verified.");
            }

            ProtectCommittedBindings(stores);
            // Only observed bindings whose role occurs in the request or the proposal are carried
            // over, and they replace the proposal's bindings for those roles. Example: observed
            // {session-store, search}, request {session-store} and proposal {session-store, audit}
            // yield the observed session-store plus the proposed audit; search is dropped.
            var recovery = ImmutableCollectionsMarshal.AsImmutableArray(observation.RequiredBindings.Where(binding =>
                    requested.Any(item => item.RoleId == binding.RoleId) ||
                    proposedRecovery.Any(item => item.RoleId == binding.RoleId))
                .ToArray());
            return new CoreStoreRecoveryDecision(
                CoreStoreRecoveryKind.Committed,
                Replace(proposedRecovery, recovery),
                null);
        }

        var pending = observations.LastOrDefault();
        // before holds when the latest observation has a candidate and a store, is a before-write
        // identity or commencing-index record, and its observed image fingerprint equals its
        // non-empty before-image fingerprint, meaning the image is unchanged since that snapshot.
        var before = pending?.Candidate is not null &&
            pending.Evidence is { } beforeEvidence &&
            (beforeEvidence.Kind is CoreStoreEvidenceKind.StoreIdentityBeforeWrite or
                CoreStoreEvidenceKind.MemoryIndexCommencing) &&
            beforeEvidence.Store is { } beforeStore &&
            beforeEvidence.BeforeImageFingerprint is { Length: > 0 } fingerprint &&
            beforeEvidence.ObservedImageFingerprint == fingerprint;
        // Previous recovery also needs a recorded previous, a selected store that is absent or at
        // the observed location, and no recorded opening or one written by previous. A
        // before-write record further needs no receipt, a structure, and a ledger role whose
        // healthy or previous key is that previous package directly or through a same-fingerprint
        // alias.
        if (before && state.Previous is { } previous &&
            (state.SelectedStore is null || state.SelectedStore.Location == pending!.Evidence.Store!.Location) &&
            (state.LastOpen is null || state.LastOpen.Writer == Stamp(previous)) &&
            (pending!.Evidence.Kind != CoreStoreEvidenceKind.StoreIdentityBeforeWrite ||
                pending.Evidence is { Receipt: null, Structure: not null } &&
                ledger.Current.Roles
                    .Any(role => role.RoleId == "core.session-store" &&
                        new[] { role.Healthy, role.Previous }.OfType<CandidateKey>().Any(
                            candidate => candidate == previous.Candidate ||
                                retainedSources.TryGetValue(candidate, out var retained) &&
                                retained.PackageFingerprint == previous.PackageFingerprint))))
        {
            return new CoreStoreRecoveryDecision(
                CoreStoreRecoveryKind.Previous,
                Replace(proposedRecovery, ImmutableCollectionsMarshal.AsImmutableArray(
                [
                    new CoreRoleCandidate("core.session-store", previous.Candidate)
                ])),
                null);
        }

        return Unavailable("The selected Memory image has no verified previous writer. No other store was selected.");

        // Unavailable carries no bindings and a memory-store-unverified diagnostic with the given
        // message.
        CoreStoreRecoveryDecision Unavailable(string message) => new(
            CoreStoreRecoveryKind.Unavailable,
            [],
            new CoreUpgradeDiagnostic(
                "memory-store-unverified",
                message,
                false,
                null));
    }

    /// <summary>
    /// Removes the recorded previous Memory package once the current one has written the store and
    /// nothing still uses the previous under any key: no live generation, no unfinished upgrade
    /// request and no journal export in progress. The removal is recorded as RemovalIntent before
    /// the source is removed and forgotten, and both previous and the intent are cleared
    /// afterwards.
    /// </summary>
    internal async Task RetirePreviousAsync(CancellationToken cancellationToken)
    {
        var state = ledger.MemoryVersions;
        if (state.Previous is not { } previous || state.Current is not { } current ||
            state.LastOpen?.Writer != Stamp(current))
        {
            return;
        }

        // aliases gathers every retained key whose package has the previous fingerprint, plus the
        // previous key itself, so a copy at another location counts as the same package.
        var aliases = retainedSources
            .Where(item => item.Value.PackageFingerprint == previous.PackageFingerprint)
            .Select(item => item.Key)
            .Append(previous.Candidate)
            .ToArray();
        if (generations.Capture().Any(owner => aliases.Contains(owner.Candidate)))
        {
            return;
        }
        if (ledger.Current.Operations.Any(operation =>
                operation.Phase is not (CoreUpgradePhase.Committed or CoreUpgradePhase.Rejected or
                    CoreUpgradePhase.Recovered) &&
                operation.Request.Requested.Any(binding => aliases.Contains(binding.Candidate))))
        {
            return;
        }

        if (journal.Operations.Any(operation =>
                operation.State is CoreDataOperationState.Exporting or CoreDataOperationState.Exported &&
                (aliases.Contains(operation.From) || aliases.Contains(operation.To))))
        {
            return;
        }
        // An intent naming a different package stops retirement. An intent naming this same
        // package means an earlier call stopped partway, and the removal is repeated without
        // rewriting the intent.
        if (state.RemovalIntent is not null && state.RemovalIntent != previous.Candidate)
        {
            throw new InvalidDataException("The pending Memory source removal names a different package.");
        }

        if (state.RemovalIntent is null)
        {
            state = await ledger.UpdateMemoryVersionsAsync(
                basis => basis with { RemovalIntent = previous.Candidate },
                cancellationToken).ConfigureAwait(false);
        }
        // The removal uses the recorded intent's location, which equals the previous key after the
        // checks above.
        var roots = await paths.ReadUserRootsAsync(cancellationToken).ConfigureAwait(false);
        await packages.RemoveSourceAsync(
            roots.Plugins,
            paths.BundledRoot,
            new PluginSourceRemoval(state.RemovalIntent.SourceLocation, false),
            cancellationToken).ConfigureAwait(false);
        // The catalog is initialized before the candidate is forgotten. The pair is cleared only
        // after removal and forgetting both return, so a failure leaves the intent in place for
        // the next call.
        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await catalog.ForgetCandidateAsync(state.RemovalIntent, cancellationToken).ConfigureAwait(false);
        await ledger.UpdateMemoryVersionsAsync(
            basis => basis with { Previous = null, RemovalIntent = null },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when a different package is current and the opening package is either the recorded
    /// previous or older than current by version precedence. Example: with current 3.0 and previous
    /// 2.0, opening 2.0 or 2.5 keeps 3.0 current, while opening 3.0 or 4.0 does not.
    /// </summary>
    private static bool KeepOfferedCurrent(
        MemoryStoreVersionState state,
        RetainedCorePackage opening)
        => state.Current is { } current && current.PackageFingerprint != opening.PackageFingerprint &&
            (state.Previous?.PackageFingerprint == opening.PackageFingerprint ||
                PluginVersion.Precedence.Compare(
                    PluginVersion.Parse(current.Candidate.Version),
                    PluginVersion.Parse(opening.Candidate.Version)) > 0);

    /// <summary>
    /// Writer identity made of plugin id, version and package fingerprint. Callers compare the
    /// service build digest separately where it matters.
    /// </summary>
    private static CoreStoreVersion Stamp(RetainedCorePackage package) => new(
        package.Candidate.PluginId,
        package.Candidate.Version,
        package.PackageFingerprint);

    /// <summary>
    /// Example: source {a→x, b→y, c→z} with replacements {b→w} gives {a→x, b→w, c→z}. A replacement
    /// for a role missing from source is simply added, and the result is sorted ordinally by role
    /// id.
    /// </summary>
    private static ImmutableArray<CoreRoleCandidate> Replace(
        ImmutableArray<CoreRoleCandidate> source,
        ImmutableArray<CoreRoleCandidate> replacements)
        => ImmutableCollectionsMarshal.AsImmutableArray(source
            .Where(binding => !replacements.Any(item => item.RoleId == binding.RoleId))
            .Concat(replacements)
            .OrderBy(binding => binding.RoleId, StringComparer.Ordinal)
            .ToArray());
}
