using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Tensor.Common;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Keeps the model list of every registered Tensor engine kind under one shared model folder.
/// </summary>
/// <remarks>
/// The model folder is one user setting shared with the engine extension, so the list can take a
/// change made anywhere. The store watches the model folder setting and rescans; a rescan replaces
/// every kind’s list when the folder changed and keeps all of them against the folder otherwise.
/// A pack list, and an engine built on it, survives a rescan because retired lists stay open until
/// the store is disposed.
/// </remarks>
internal sealed class TensorModelStore(CoreSettings settings, IReadOnlyList<ITensorEngineProvider> providers, TensorSourceAccess access, Action changed) : IAsyncDisposable
{
    /// <summary>One kind’s installed list and its most recent report.</summary>
    private sealed class Family(TensorModelPackManager packs, IReadOnlyList<TensorModelPackDefinition> builtIn)
    {
        /// <summary>Gets the kind’s model list.</summary>
        public TensorModelPackManager Packs { get; } = packs;

        /// <summary>Gets the kind’s built-in models, listed even where not installed.</summary>
        public IReadOnlyList<TensorModelPackDefinition> BuiltIn { get; } = builtIn;

        /// <summary>Gets or sets the most recent report, which a read outside a rescan returns.</summary>
        public TensorInstalledReport Report { get; set; } = TensorInstalledReport.Empty;
    }

    private readonly Lock sync = new();
    private readonly SemaphoreSlim rescans = new(1, 1);
    private Dictionary<string, Family> families = new(StringComparer.Ordinal);
    private readonly List<TensorModelPackManager> retired = [];
    private string? store;
    private IChangeSubscription? settingsChanges;
    private bool subscribing;
    private bool disposed;

    /// <summary>Gets the source the well and polish installers download from.</summary>
    internal HuggingFaceModelSource Source { get; } = new(access: access);

    /// <summary>
    /// Gets the model list of one kind, together with the model folder it lists under.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the requesting provider.</param>
    /// <param name="cancellationToken">Token that cancels the read of the settings.</param>
    /// <returns>The current model list and the model folder it lists under.</returns>
    internal async Task<(TensorModelPackManager Packs, string ModelStore)> CurrentAsync(string modelStoreKey, CancellationToken cancellationToken)
    {
        // The returned folder pairs with this list; a later folder change swaps the list without
        // changing what was returned.
        var (family, current) = await FamilyAsync(modelStoreKey, cancellationToken).ConfigureAwait(false);
        return (family.Packs, current);
    }

    /// <summary>
    /// Gets a model list whose read rescans first when the folder changed.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the kind the list belongs to.</param>
    /// <returns>A model list whose every read is current.</returns>
    /// <remarks>
    /// The installers read through this view, so a model installed beside the current folder lands
    /// in a rescanned list instead of the folder that was current when the host started.
    /// </remarks>
    internal ITensorModelPackManager View(string modelStoreKey) => new CurrentPacks(this, modelStoreKey);

    /// <summary>
    /// Gets the built-in models of one kind together with what the model folder holds.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the kind to ask.</param>
    /// <param name="saved">The definition the client applied, which is kept while its package is installed.</param>
    /// <param name="cancellationToken">Token that cancels the reads of the settings and the model folder.</param>
    /// <returns>The models the kind offers and the models the folder holds.</returns>
    internal async Task<TensorModelListing> ListingAsync(string modelStoreKey, TensorModelPackDefinition saved, CancellationToken cancellationToken)
    {
        var (family, _) = await FamilyAsync(modelStoreKey, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<TensorModelPackDefinition> builtIn;
        TensorInstalledReport report;
        string folder;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            builtIn = family.BuiltIn;
            report = family.Report;
            // The folder is set by the scan that FamilyAsync ensured, so it is not null once a
            // family is returned.
            folder = store!;
        }

        // The listing reads outside the lock; report and folder are the snapshot taken together
        // above.
        return await TensorInstalledPacks.ListAsync(family.Packs, folder, builtIn, report, saved, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Ask whether a model is installed on the host.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the kind the model belongs to.</param>
    /// <param name="model">The model to check.</param>
    /// <param name="cancellationToken">Token that cancels the read of the settings.</param>
    /// <returns>True when the model folder holds the model.</returns>
    /// <remarks>
    /// The well cannot await the installed-model list, so setup asks here before it acquires a
    /// model whose first acquire would otherwise wait for the download.
    /// </remarks>
    internal async Task<bool> IsInstalledAsync(string modelStoreKey, TensorModelKey model, CancellationToken cancellationToken)
    {
        var (family, _) = await FamilyAsync(modelStoreKey, cancellationToken).ConfigureAwait(false);
        lock (sync)
        {
            // Answers from the last report, without touching the model folder.
            return family.Report.Installed.Any(installed => installed.Key == model);
        }
    }

    /// <summary>
    /// Gets the installed package of a model and the model folder it is installed under.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the kind the model belongs to.</param>
    /// <param name="model">The model to find.</param>
    /// <param name="cancellationToken">Token that cancels the read of the settings.</param>
    /// <returns>The last report answer for the model and the folder it was given under.</returns>
    /// <exception cref="InvalidOperationException">The model is not installed under the folder.</exception>
    internal async Task<(TensorModelPackDefinition Definition, string ModelStore)> RequireInstalledAsync(string modelStoreKey, TensorModelKey model, CancellationToken cancellationToken)
    {
        var (family, current) = await FamilyAsync(modelStoreKey, cancellationToken).ConfigureAwait(false);
        TensorModelPackDefinition? installed;
        lock (sync)
        {
            installed = family.Report.Installed.FirstOrDefault(installed => installed.Key == model);
        }

        // The returned folder is the one the report was taken under, not a fresh read.
        return installed is not null
            ? (installed, current)
            : throw new InvalidOperationException($"{model} is not installed.");
    }

    /// <summary>
    /// Rescans every model list against the model folder the user chose.
    /// </summary>
    /// <param name="cancellationToken">Token that cancels the scan.</param>
    /// <returns>A task that completes when every list matches the folder.</returns>
    /// <remarks>One scan at a time, in call order across every list, so a change during a scan
    /// takes the next one and a folder change reaches all of them. A scan that fails leaves the
    /// currently known lists in place.</remarks>
    internal async Task RescanAsync(CancellationToken cancellationToken)
    {
        await SubscribeAsync(cancellationToken).ConfigureAwait(false);
        var modelStore = (await settings.ReadTensorModelStoreAsync(cancellationToken).ConfigureAwait(false))!;
        // The folder is read before the semaphore, so a scan queued behind another still compares
        // against the value read at its own call; a later setting change triggers its own scan.
        await rescans.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool rebuilt;
        try
        {
            Dictionary<string, Family> reported;
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                rebuilt = store != modelStore;
                // A rescan against a changed folder builds fresh lists and fills them off the
                // lock; the old lists stay live for readers until the swap below, so a failed scan
                // leaves them untouched.
                reported = rebuilt ? Create(modelStore) : families;
            }

            var reports = new Dictionary<string, TensorInstalledReport>(StringComparer.Ordinal);
            try
            {
                foreach (var provider in providers)
                {
                    var key = provider.Definition.ModelStoreKey;
                    // The providers run outside the lock because they await; every provider's key
                    // is present because both lists come from the same provider set.
                    reports[key] = await provider.GetInstalledModelsAsync(reported[key].Packs, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // Only lists this scan created are closed on failure; when nothing was rebuilt the
                // lists are the live ones and must stay open.
                if (rebuilt)
                {
                    Close(reported);
                }

                throw;
            }

            lock (sync)
            {
                // Disposal may have run while the providers awaited; new lists are closed here
                // because disposal only closed what the store held at that time.
                if (disposed)
                {
                    if (rebuilt)
                    {
                        Close(reported);
                    }

                    throw new ObjectDisposedException(nameof(TensorModelStore));
                }

                foreach (var (key, report) in reports)
                {
                    var family = reported[key];
                    // Registration and the report update happen under the lock, so a reader never
                    // sees a report whose models the list does not yet hold.
                    foreach (var installed in report.Installed)
                    {
                        // A duplicate key is logged and skipped rather than failing the whole
                        // scan.
                        Register(family.Packs, installed);
                    }

                    family.Report = report;
                }

                if (rebuilt)
                {
                    // Replaced lists are retired, not disposed, because an engine or lease built
                    // on them may still be in use; they close only on disposal.
                    retired.AddRange(families.Values.Select(family => family.Packs));
                    families = reported;
                    store = modelStore;
                }
            }
        }
        finally
        {
            _ = rescans.Release();
        }

        if (rebuilt)
        {
            Log.Information("The Tensor model list now reads model files from {ModelStore}", modelStore);
        }

        // One change per pass, so a folder change reaches a client already holding a listing.
        changed();
    }

    /// <summary>Stops watching the settings and closes every list and its Tensor handle.</summary>
    public async ValueTask DisposeAsync()
    {
        TensorModelPackManager[] closed;
        IChangeSubscription? subscription;
        // Everything to close is collected under the lock, then disposed outside it, because
        // subscription disposal awaits.
        lock (sync)
        {
            if (disposed)
            {
                return;
            }

            // Set first so scans and subscriptions in flight see it and close what they create.
            disposed = true;
            var lists = new List<TensorModelPackManager>();
            lists.AddRange(families.Values.Select(family => family.Packs));
            lists.AddRange(retired);
            closed = lists.ToArray();
            // Cleared so a second disposal path cannot close the same lists twice.
            families.Clear();
            retired.Clear();
            subscription = settingsChanges;
            settingsChanges = null;
        }

        if (subscription is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }

        foreach (var packs in closed)
        {
            packs.Dispose();
        }

        Source.Dispose();
    }

    /// <summary>
    /// Gets one kind’s model list, making the list current first when the folder changed.
    /// </summary>
    /// <param name="modelStoreKey">The model folder owner key of the kind to get.</param>
    /// <param name="cancellationToken">Token that cancels the read of the settings.</param>
    /// <returns>The kind’s model list with the folder the reads run against.</returns>
    private async Task<(Family Family, string ModelStore)> FamilyAsync(string modelStoreKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelStoreKey);

        // Reads the folder when it has never been read, or rescans while it still differs.
        var modelStore = (await settings.ReadTensorModelStoreAsync(cancellationToken).ConfigureAwait(false))!;
        var current = false;
        lock (sync)
        {
            // Only the folder is compared here; the rescan does the real work under the semaphore,
            // so two callers seeing a stale folder both scan, and the second finds it current.
            current = store == modelStore;
        }

        if (!current)
        {
            await RescanAsync(cancellationToken).ConfigureAwait(false);
        }

        lock (sync)
        {
            // Checked again after the rescan because disposal can run while it awaits.
            ObjectDisposedException.ThrowIf(disposed, this);
            // The key comes from the caller; one not declared by any provider fails here rather
            // than creating a list.
            return !families.TryGetValue(modelStoreKey, out var family)
                ? throw new InvalidOperationException("No registered engine kind keeps its models under '" + modelStoreKey + "'.")
                : (family, store!);
        }
    }

    /// <summary>
    /// Puts a kind’s model list at the owner's per-kind folder below the chosen model folder.
    /// </summary>
    /// <remarks>
    /// Every provider keeps its models under the model folder it shares with the others, so each is
    /// gated by the key its definition names; without the join two providers
    /// would share one list and one folder.
    /// </remarks>
    private Dictionary<string, Family> Create(string folder) =>
        providers.ToDictionary(provider => provider.Definition.ModelStoreKey, provider => new Family(
            new TensorModelPackManager(new TensorModelCatalog(provider.BuiltInModels),
                Path.Combine(folder, provider.Definition.ModelStoreKey), access: access),
            provider.BuiltInModels), StringComparer.Ordinal);

    /// <summary>Closes the lists a cancelled or failed scan created.</summary>
    /// <param name="families">The lists the scan created but no store holds.</param>
    private static void Close(Dictionary<string, Family> families)
    {
        foreach (var family in families.Values)
        {
            family.Packs.Dispose();
        }
    }

    /// <summary>
    /// Registers one installed model with a kind’s model list.
    /// </summary>
    /// <param name="manager">The list to register into.</param>
    /// <param name="definition">The installed package to register.</param>
    private static void Register(TensorModelPackManager manager, TensorModelPackDefinition definition)
    {
        try
        {
            // Blocks on the registration because it runs under the lock, where awaiting is not
            // allowed.
            _ = manager.RegisterAsync(definition).GetAwaiter().GetResult();
        }
        catch (ArgumentException exception)
        {
            // Another package already holds the key.
            Log.Warning(exception, "Tensor model {ModelKey} is left out of the model list", definition.Key);
        }
    }

    /// <summary>Starts watching the model folder setting once.</summary>
    /// <param name="cancellationToken">Token that cancels the registration.</param>
    /// <remarks>Every kind's list shares this one subscription, and the lock keeps two callers from
    /// subscribing concurrently; the others only rescan.</remarks>
    private async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        lock (sync)
        {
            // The subscribing flag closes the window between releasing the lock and storing the
            // subscription, so concurrent first scans subscribe once.
            if (disposed || settingsChanges is not null || subscribing)
            {
                return;
            }

            subscribing = true;
        }

        IChangeSubscription subscription;
        try
        {
            subscription = await settings
                .SubscribeAsync(SettingChangedAsync, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (sync)
            {
                // Cleared on failure so the next scan tries to subscribe again.
                subscribing = false;
            }

            throw;
        }

        bool keep;
        lock (sync)
        {
            subscribing = false;
            // Disposal may have run during the await; its check found no subscription to dispose,
            // so it is disposed here.
            keep = !disposed;
            if (keep)
            {
                settingsChanges = subscription;
            }
        }

        if (!keep)
        {
            // Disposed while subscribing; the subscription is not kept.
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rescans the model lists when the model folder setting changes.
    /// </summary>
    /// <param name="change">The setting change and its context.</param>
    /// <param name="cancellationToken">Token that cancels the rescan.</param>
    /// <returns>A task that completes when the rescan finishes.</returns>
    private async ValueTask SettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only the global model folder setting triggers a rescan; a per-project value of the same
        // key is ignored.
        if (change.Key != "tensor.model-store" || change.Context.ProjectId is not null)
        {
            return;
        }

        try
        {
            await RescanAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Disposed while the rescan ran.
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The handler logs other failures instead of throwing them back into the settings
            // notifier; cancellation still propagates.
            Log.Warning(exception, "The Tensor model list was not rescanned after {SettingKey} changed", change.Key);
        }
    }

    /// <summary>A model list whose reads rescan before reading.</summary>
    /// <param name="owner">The store that owns the current list.</param>
    /// <param name="modelStoreKey">The model folder owner key of the kind the view lists for.</param>
    private sealed class CurrentPacks(TensorModelStore owner, string modelStoreKey) : ITensorModelPackManager
    {
        /// <summary>
        /// Gets the view’s kind’s current list.
        /// </summary>
        /// <param name="cancellationToken">Token that cancels the read of the setting.</param>
        /// <returns>The kind’s list behind the current folder.</returns>
        private async Task<TensorModelPackManager> PacksAsync(CancellationToken cancellationToken) =>
            (await owner.CurrentAsync(modelStoreKey, cancellationToken).ConfigureAwait(false)).Packs;

        public async Task<IReadOnlyList<TensorModelPackDefinition>> GetDefinitionsAsync(CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).GetDefinitionsAsync(cancellationToken).ConfigureAwait(false);

        public async Task<TensorModelPackDefinition> RegisterAsync(TensorModelPackDefinition definition, CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).RegisterAsync(definition, cancellationToken).ConfigureAwait(false);

        public async Task<TensorModelPackDefinition> GetRequiredDefinitionAsync(TensorModelKey key, CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).GetRequiredDefinitionAsync(key, cancellationToken).ConfigureAwait(false);

        public async Task<TensorModelPackStatus> GetStatusAsync(TensorModelKey key, CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).GetStatusAsync(key, cancellationToken).ConfigureAwait(false);

        public async Task InstallAsync(TensorModelKey key, IProgress<TensorModelInstallProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await (await PacksAsync(cancellationToken).ConfigureAwait(false)).InstallAsync(key, progress, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Rescans even when the install fails or is cancelled, since a partial install may
                // have changed the folder.
                await RescanAfterAsync().ConfigureAwait(false);
            }
        }

        public async Task<TensorModelImportResult> ImportAsync(TensorModelImportRequest request, IProgress<TensorModelInstallProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            try
            {
                return await (await PacksAsync(cancellationToken).ConfigureAwait(false)).ImportAsync(request, progress, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await RescanAfterAsync().ConfigureAwait(false);
            }
        }

        public async Task<TensorModelPackStatus> VerifyAsync(TensorModelKey key, CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).VerifyAsync(key, cancellationToken).ConfigureAwait(false);

        public async Task<TensorModelPackLease> AcquireAsync(TensorModelKey key, CancellationToken cancellationToken = default) =>
            await (await PacksAsync(cancellationToken).ConfigureAwait(false)).AcquireAsync(key, cancellationToken).ConfigureAwait(false);

        public async Task RemoveAsync(TensorModelKey key, CancellationToken cancellationToken = default)
        {
            try
            {
                await (await PacksAsync(cancellationToken).ConfigureAwait(false)).RemoveAsync(key, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await RescanAfterAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Lists the models of the current folder after the view changes the folder's content.</summary>
        private async Task RescanAfterAsync()
        {
            try
            {
                // Not cancelled by the caller's token, so a cancelled install still leaves the
                // lists matching the folder.
                await owner.RescanAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // The open view outlived its store.
            }
        }
    }
}
