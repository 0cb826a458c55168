/*
 * Builds the shared, renderer-independent plan for starting system plugins. It reconciles the data
 * store, initializes the saved-choice catalog, reads the user package roots and scans for
 * installed plugins. It then reconciles bundled defaults against what is installed and reads the
 * recovery journal. For each plugin id whose discovered family has a candidate declaring roles, it
 * assesses the saved choice and inspects the layout of ready candidates, giving per-plugin choices
 * plus layout reservations. PrepareAsync caches one task under a lock, so concurrent callers share
 * a single preparation, and a faulted or canceled task is replaced on the next call.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Prepares the renderer-independent layer of system plugin startup.</summary>
public sealed class PluginStartupPreparation
{
    private readonly PluginCatalog catalog;
    private readonly PluginDiscovery discovery;
    private readonly PluginStartupLayoutPlanner layouts;
    private readonly PluginJournal journal;
    private readonly PluginStartupOptions options;
    private readonly PluginHostOptions hostOptions;
    private readonly DataStoreLocations dataStore;
    private Task<PreparedPluginStartup>? preparation;
    private readonly object gate = new();

    /// <summary>Initializes plugin startup preparation.</summary>
    public PluginStartupPreparation(
        PluginCatalog catalog, PluginDiscovery discovery,
        PluginStartupLayoutPlanner layouts,
        PluginJournal journal, PluginStartupOptions options,
        PluginHostOptions hostOptions, DataStoreLocations dataStore)
    {
        this.dataStore = dataStore;
        this.catalog = catalog;
        this.discovery = discovery;
        this.layouts = layouts;
        this.journal = journal;
        this.options = options;
        this.hostOptions = hostOptions;
        // An uninitialized ImmutableArray cannot be enumerated, so it is rejected with an argument
        // error before the catalog validates the defaults' contents.
        if (options.BundledDefaults.IsDefault)
            throw new ArgumentException("Bundled defaults must be an initialized collection.",
                nameof(options));
        PluginCatalog.ValidateBundledDefaults(options.BundledDefaults);
    }

    /// <summary>Gets the packaged bundle directory for this startup.</summary>
    internal string BundledRoot => this.hostOptions.BundledRoot;

    /// <summary>Completes one shared discovery, recovery, and saved-choice read.</summary>
    public Task<PreparedPluginStartup> PrepareAsync(
        CancellationToken stopping, CancellationToken cancellationToken = default)
    {
        // Both tokens are checked before the cache is touched, so an already-canceled caller never
        // starts or joins a preparation.
        cancellationToken.ThrowIfCancellationRequested();
        stopping.ThrowIfCancellationRequested();
        lock (gate)
        {
            // A pending or successful task is reused; only a faulted or canceled one is replaced,
            // so a failed attempt can be retried while a success is computed once.
            if (this.preparation is null || this.preparation.IsFaulted ||
                this.preparation.IsCanceled)
            {
                // The shared work runs under the stopping token only; a caller's own token never
                // cancels it.
                this.preparation = this.PrepareCoreAsync(stopping);
            }

            // WaitAsync lets one caller stop waiting without canceling the shared task that other
            // callers may still await.
            return this.preparation.WaitAsync(cancellationToken);
        }
    }

    private async Task<PreparedPluginStartup> PrepareCoreAsync(
        CancellationToken cancellationToken)
    {
        // The steps run strictly in sequence; the catalog is initialized only after data store
        // reconciliation has completed.
        await this.dataStore.ReconcileAsync(cancellationToken).ConfigureAwait(false);

        await this.catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var roots = await this.hostOptions.ReadUserRootsAsync(
            cancellationToken).ConfigureAwait(false);
        var discovered = await this.discovery.ScanAsync(
            cancellationToken).ConfigureAwait(false);
        // Collects every candidate key across all discovered families; it serves both to filter
        // bundled defaults and to test removals in OverrideRemoved.
        var installed = discovered.Families
            .SelectMany(family => family.Candidates)
            .Select(candidate => candidate.Key)
            .ToHashSet();
        // Only bundled defaults whose candidate is actually installed are reconciled; if none are,
        // reconciliation is skipped.
        var bundled = options.BundledDefaults
            .Where(bundle => installed.Contains(bundle.Candidate))
            .ToArray();
        if (bundled.Length > 0)
            try
            {
                // The catalog calls back with a selected candidate to ask whether its user
                // override was removed from disk.
                await this.catalog.ReconcileBundledAsync(
                    bundled, selected =>
                        OverrideRemoved(selected, installed, discovered, roots),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException ||
                !cancellationToken.IsCancellationRequested)
            {
                // Any failure is logged and startup goes on with the saved choices, except a
                // cancellation raised while the stopping token is canceled, which propagates.
                Log.ForContext<PluginStartupPreparation>().Error(error,
                    "The bundled plugin defaults could not be reconciled with the saved choices; startup continues with the saved choices as they are");
            }

        var recovery = await this.journal.InitializeAsync(
            cancellationToken).ConfigureAwait(false);
        // Core-only mode comes from the options or from the recovery journal's next level.
        var coreOnly = this.options.CoreOnly ||
            recovery.NextStartupLevel == PluginStartupRecoveryLevel.CoreOnly;
        // Ids come from both discovery and saved choices, deduplicated and sorted ordinally, so
        // the choice list has a stable order.
        var requestedIds = discovered.Families
            .Select(family => family.PluginId)
            .Union(this.catalog.Current.Families.Select(family => family.PluginId),
                StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        var reservations = new List<PluginStartupLayoutReservation>();
        var choices = new List<PluginStartupChoice>();
        foreach (var id in requestedIds)
        {
            // Ids with no discovered candidate declaring roles produce no choice, which includes
            // ids known only from saved choices.
            if (!discovered.Families.Any(item => item.PluginId == id &&
                    item.Candidates.Any(candidate =>
                        !candidate.Manifest.Roles.IsEmpty)))
                continue;
            var saved = this.catalog.Current.Families
                .FirstOrDefault(family => family.PluginId == id);
            var choice = ChooseRequested(
                id, saved, discovered, coreOnly, recovery.CanLoad);
            if (choice.Eligibility == PluginStartupEligibility.ReadyToLoad)
            {
                // Single assumes one family per id and one candidate per key; duplicates would
                // throw here.
                var candidate = discovered.Families.Single(family => family.PluginId == id)
                    .Candidates.Single(candidate => candidate.Key == choice.SelectedCandidate);
                var inspection = this.layouts.Inspect(
                    candidate.Manifest, candidate.Key.SourceLocation);
                // A layout that fails inspection downgrades the choice to Invalid with the
                // inspection's problems, and no reservation is made for it.
                if (inspection.Layout is { } layout)
                    reservations.Add(new(candidate.Key, layout));
                else
                    choice = choice with
                    {
                        Eligibility = PluginStartupEligibility.Invalid,
                        Problems = inspection.Problems
                    };
            }

            choices.Add(choice);
        }

        // A cancellation arriving during the loop ends the run as canceled instead of returning a
        // result.
        cancellationToken.ThrowIfCancellationRequested();
        return new(
            new(discovered, [.. choices], recovery.NextStartupLevel),
            [.. reservations]);
    }

    /// <summary>
    /// True only when the selected candidate is no longer installed, its parent directory equals
    /// the user plugins or extensions root after real-path resolution and trailing-separator
    /// trimming, and discovery reported no problem at a fully qualified path inside that root.
    /// Example: selected /u/plugins/foo, roots.Plugins /u/plugins/ gives parent /u/plugins, a
    /// match; one problem under /u/plugins makes the result false.
    /// </summary>
    private static bool OverrideRemoved(
        CandidateKey selected, HashSet<CandidateKey> installed,
        PluginDiscoverySnapshot discovered, UserPackageRoots roots)
    {
        if (installed.Contains(selected))
            return false;
        var parent = Path.GetDirectoryName(selected.SourceLocation);
        // A source location with no parent directory can never sit directly under a user root.
        if (parent is not { Length: > 0 })
            return false;
        parent = Path.TrimEndingDirectorySeparator(ToolPaths.Real(parent));
        var owner = new[] { roots.Plugins, roots.Extensions }
            .Select(item => Path.TrimEndingDirectorySeparator(ToolPaths.Real(item)))
            .FirstOrDefault(item => string.Equals(
                parent, item, StringComparison.Ordinal));
        return owner is not null && !discovered.Problems.Any(problem =>
            Path.IsPathFullyQualified(problem.SourceLocation) &&
            PathContainment.IsWithin(
                ToolPaths.Real(problem.SourceLocation), owner));
    }

    /// <summary>
    /// Maps the resolver's status one-to-one onto startup eligibility, and takes problems from the
    /// installed family, or none when nothing is installed.
    /// </summary>
    private static PluginStartupChoice ChooseRequested(
        string id, SavedPluginFamily? family, PluginDiscoverySnapshot discovery,
        bool coreOnly, bool recoveryAvailable)
    {
        var assessment = PluginSelectionResolver.Assess(
            id, family, discovery.Families.FirstOrDefault(item => item.PluginId == id),
            coreOnly, recoveryAvailable);
        var eligibility = assessment.Status switch
        {
            PluginSelectionStatus.NoSelection => PluginStartupEligibility.NoSelection,
            PluginSelectionStatus.Missing => PluginStartupEligibility.Missing,
            PluginSelectionStatus.Disabled => PluginStartupEligibility.Disabled,
            PluginSelectionStatus.CoreOnly => PluginStartupEligibility.CoreOnly,
            PluginSelectionStatus.RecoveryBlocked =>
                PluginStartupEligibility.RecoveryBlocked,
            PluginSelectionStatus.Incompatible => PluginStartupEligibility.Incompatible,
            PluginSelectionStatus.Invalid => PluginStartupEligibility.Invalid,
            PluginSelectionStatus.Ready => PluginStartupEligibility.ReadyToLoad,
            _ => throw new System.Diagnostics.UnreachableException()
        };
        return new(
            id, assessment.Selected, assessment.RequestedEnabled, eligibility,
            assessment.Installed?.Problems ?? []);
    }
}
