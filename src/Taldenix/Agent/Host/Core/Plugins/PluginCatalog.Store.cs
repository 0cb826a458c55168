/*
 * Keeps the saved plugin catalog in memory and in the persisted "plugins" store, and applies every
 * change as a function from the current catalog to a new one. InitializeAsync reads the stored
 * JSON once, normalizes and validates it, and sets an unreadable copy aside instead of failing.
 * Every mutator goes through UpdateAsync. It makes sure the catalog is read, then under a
 * single-writer semaphore applies the change, validates it, saves it, swaps the current reference
 * and finally raises Changed. Readers use the current reference without locking.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The saved plugin catalog: which versions of each family the host keeps, which one it loads, and
/// the user's core-role choices. Every change is written whole before it becomes current.
/// </summary>
public sealed class PluginCatalog
{
    internal const string StoreName = "plugins";
    internal const string AssetName = "catalog.json";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IPersist persist;
    /// <summary>
    /// Serializes the first read and every write, so each change starts from the last saved
    /// catalog.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Replaced whole and never edited in place. It is written through Volatile so lock-free
    /// readers see a fully built catalog.
    /// </summary>
    private SavedPluginCatalog? current;
    private ImmutableArray<PluginSetAsideValue> setAside = [];

    public PluginCatalog(IPersist persist) => this.persist = persist;

    public PluginCatalog(IPersist persist, Taldenix.Agent.Host.Core.Settings.CoreSettings settings) : this(persist) => Settings = settings;

    /// <summary>The host settings the plugin roots and feature profiles are kept in.</summary>
    internal Taldenix.Agent.Host.Core.Settings.CoreSettings Settings { get; } = null!;

    /// <summary>Raised after every saved change.</summary>
    internal event EventHandler? Changed;

    /// <summary>A saved catalog that could not be read, kept beside the new one.</summary>
    internal ImmutableArray<PluginSetAsideValue> SetAside => setAside;

    /// <summary>Why the saved choices could not be read, or null when they were.</summary>
    internal string? UnreadableChoices { get; private set; }

    internal SavedPluginCatalog? CurrentOrNull => Volatile.Read(ref current);

    internal SavedPluginCatalog Current => CurrentOrNull ?? throw new InvalidOperationException("The plugin catalog has not been read yet.");

    /// <summary>Reads the saved catalog once; a missing file is an empty catalog.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Checked before and after taking the semaphore, so concurrent first callers read the
        // store only once.
        if (CurrentOrNull is not null) return;
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (CurrentOrNull is not null) return;
            string? text = await persist.ReadStringAsync(StoreName, AssetName, cancellationToken).ConfigureAwait(false);
            SavedPluginCatalog catalog;
            try
            {
                // A missing asset reads as null and becomes an empty catalog. JSON that
                // deserializes to null is treated as unreadable.
                catalog = text is null ? new([]) : JsonSerializer.Deserialize<SavedPluginCatalog>(text, Json)
                    ?? throw new InvalidDataException("The plugin catalog is empty.");
                // Families left default by the deserializer are kept as they are. Otherwise each
                // family is normalized before validation.
                catalog = catalog with { Families = catalog.Families.IsDefault ? catalog.Families : [.. catalog.Families.Select(SavedPluginCatalogRules.Normalize)] };
                SavedPluginCatalogRules.Validate(catalog);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException)
            {
                // The unreadable choices are kept beside the catalog, and the host starts from the
                // bundled defaults.
                const string kept = "catalog.unreadable.json";
                // The unreadable text is kept under a separate asset name, so the next save of
                // catalog.json does not overwrite it.
                await persist.SaveStringAsync(StoreName, kept, text!, cancellationToken).ConfigureAwait(false);
                UnreadableChoices = error.Message;
                setAside = setAside.Add(new PluginSetAsideValue("plugin catalog", error.Message, kept));
                // Loading continues with an empty catalog. The set-aside entry and
                // UnreadableChoices let the failure be reported later.
                catalog = new([]);
            }
            Volatile.Write(ref current, catalog);
        }
        finally { writes.Release(); }
    }

    /// <summary>Refuses bundled defaults that name one plugin twice or carry no location.</summary>
    internal static void ValidateBundledDefaults(ImmutableArray<PluginBundledDefault> defaults)
    {
        // A default (uninitialized) array is refused, while an empty one passes.
        if (defaults.IsDefault) throw new ArgumentException("Bundled defaults must be initialized.", nameof(defaults));
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (PluginBundledDefault bundle in defaults)
        {
            ArgumentNullException.ThrowIfNull(bundle?.Candidate, nameof(defaults));
            // Ids are compared ordinally, so two defaults that differ only in case are both
            // accepted.
            if (!PluginIdSyntax.IsValid(bundle.Candidate.PluginId) || !ids.Add(bundle.Candidate.PluginId))
                throw new ArgumentException($"Bundled default '{bundle.Candidate.PluginId}' is invalid or repeated.", nameof(defaults));
            if (!Path.IsPathFullyQualified(bundle.Candidate.SourceLocation))
                throw new ArgumentException($"Bundled default '{bundle.Candidate.PluginId}' needs an absolute location.", nameof(defaults));
        }
    }

    /// <summary>
    /// Follows new bundled builds: a family on the bundled default moves to the new bundled
    /// version, and an explicit choice whose package is gone returns to it.
    /// </summary>
    internal Task ReconcileBundledAsync(IReadOnlyList<PluginBundledDefault> bundled, Func<CandidateKey, bool> overrideRemoved,
        CancellationToken cancellationToken) => UpdateAsync(catalog =>
    {
        // For each bundled build, either a new family is added or the existing family is brought
        // up to the new bundled version.
        var families = catalog.Families.ToList();
        foreach (PluginBundledDefault bundle in bundled)
        {
            CandidateKey key = bundle.Candidate;
            int index = families.FindIndex(family => family.PluginId == key.PluginId);
            // A family the catalog lacks is added on the bundled default, holding only the bundled
            // version, enabled as the bundle says.
            if (index < 0)
            {
                families.Add(new SavedPluginFamily(key.PluginId, new CandidateSelection(CandidateSelectionMode.BundledDefault), key,
                    [new SavedPluginCandidate(key, bundle.Enabled, false, null, CoreEnabled: true)], null!));
                continue;
            }
            SavedPluginFamily family = families[index];
            // The family's current version is its first enabled candidate; none enabled means the
            // family is off.
            CandidateKey? selected = family.Candidates.FirstOrDefault(candidate => candidate.Enabled)?.Candidate;
            // A family follows the bundle unless its selection is Explicit. An explicit family
            // follows only when it has an enabled version whose package overrideRemoved reports
            // gone. Example: Explicit on 1.2 with its package removed switches to BundledDefault
            // on the new bundled key. Explicit with nothing enabled stays put.
            bool follow = family.Selection?.Mode != CandidateSelectionMode.Explicit || selected is not null && overrideRemoved(selected);
            // The new bundled version is added, disabled, when the family does not list it yet.
            ImmutableArray<SavedPluginCandidate> candidates = family.Candidates.Any(candidate => candidate.Candidate == key)
                ? family.Candidates
                : family.Candidates.Add(new SavedPluginCandidate(key, false, false, null, CoreEnabled: true));
            if (follow)
            {
                // The family stays off when the user had turned it off.
                bool enabled = selected is not null;
                // Only the bundled version can be enabled, and only if some version was enabled
                // before.
                candidates = [.. candidates.Select(candidate => candidate with { Enabled = enabled && candidate.Candidate == key })];
                family = family with { Selection = new CandidateSelection(CandidateSelectionMode.BundledDefault), LastResolvedBundled = key };
            }
            families[index] = SavedPluginCatalogRules.Normalize(family with { Candidates = candidates });
        }
        return catalog with { Families = [.. families] };
    }, cancellationToken);

    internal bool IsCoreCandidateDisabled(CandidateKey candidate) => IsCoreCandidateDisabled(Current, candidate);

    internal bool IsCoreCandidateFallback(CandidateKey candidate) => IsCoreCandidateFallback(Current, candidate);

    /// <summary>
    /// A version the catalog does not list counts as neither disabled nor fallback.
    /// </summary>
    internal static bool IsCoreCandidateDisabled(SavedPluginCatalog catalog, CandidateKey candidate)
        => Find(catalog, candidate) is { CoreEnabled: false };

    internal static bool IsCoreCandidateFallback(SavedPluginCatalog catalog, CandidateKey candidate)
        => Find(catalog, candidate) is { FallbackOpt: true };

    /// <summary>
    /// Each key is applied to the result of the previous one, and all of them are saved in a single
    /// write.
    /// </summary>
    internal Task DisableCoreCandidatesAsync(IReadOnlyCollection<CandidateKey> candidates, CancellationToken cancellationToken)
        => UpdateAsync(catalog => candidates.Aggregate(catalog, (saved, key) => Set(saved, key, candidate => candidate with { CoreEnabled = false })), cancellationToken);

    internal Task EnableCoreCandidateAsync(CandidateKey candidate, CancellationToken cancellationToken)
        => UpdateAsync(catalog => Set(catalog, candidate, saved => saved with { CoreEnabled = true }), cancellationToken);

    internal Task SetCoreFallbackAsync(CandidateKey candidate, bool fallback, CancellationToken cancellationToken)
        => UpdateAsync(catalog => Set(catalog, candidate, saved => saved with { FallbackOpt = fallback }), cancellationToken);

    /// <summary>Opts a version in or out of automatic fallback.</summary>
    internal Task SetFallbackAsync(CandidateKey candidate, bool fallback, CancellationToken cancellationToken)
        => SetCoreFallbackAsync(candidate, fallback, cancellationToken);

    /// <summary>
    /// Saves a family's selection; the version it resolves to becomes the enabled one when the
    /// family was on. Returns that version, or null when the selection resolves to none.
    /// </summary>
    internal Task<CandidateKey?> SelectAsync(string pluginId, CandidateSelection selection, CandidateKey? bundled,
        CancellationToken cancellationToken) => ChooseAsync(pluginId, selection, bundled, enable: false, cancellationToken);

    /// <summary>Saves a family's selection and turns the version it resolves to on.</summary>
    internal Task<CandidateKey?> EnableAsync(string pluginId, CandidateSelection selection, CandidateKey? bundled,
        CancellationToken cancellationToken) => ChooseAsync(pluginId, selection, bundled, enable: true, cancellationToken);

    /// <summary>Turns every version of a family off; its selection stays.</summary>
    internal Task DisableAsync(string pluginId, CancellationToken cancellationToken) => UpdateAsync(catalog => catalog with
    {
        Families = [.. catalog.Families.Select(family => family.PluginId != pluginId ? family
            : family with { Candidates = [.. family.Candidates.Select(saved => saved with { Enabled = false })] })],
    }, cancellationToken);

    /// <summary>An installed version becomes the family's explicit selection, on or off as asked.</summary>
    internal async Task ApplyInstallAsync(CandidateKey candidate, bool enable, CancellationToken cancellationToken)
        => await ChooseAsync(candidate.PluginId, new CandidateSelection(CandidateSelectionMode.Explicit, candidate.Version, candidate.SourceLocation),
            null, enable, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The resolved version is captured inside the change, so the caller gets exactly the version
    /// that was saved.
    /// </summary>
    private async Task<CandidateKey?> ChooseAsync(string pluginId, CandidateSelection selection, CandidateKey? bundled, bool enable,
        CancellationToken cancellationToken)
    {
        CandidateKey? resolved = null;
        await UpdateAsync(catalog =>
        {
            var families = catalog.Families.ToList();
            int index = families.FindIndex(family => family.PluginId == pluginId);
            // A new family starts with the given bundled key and no candidates.
            SavedPluginFamily family = index < 0
                ? new SavedPluginFamily(pluginId, selection, bundled!, [], null!)
                : families[index];
            // A bundled key passed in wins. Otherwise the family's last resolved bundled version
            // is used for resolution and saved again.
            CandidateKey? lastBundled = bundled ?? family.LastResolvedBundled;
            resolved = PluginSelectionResolver.Resolve(pluginId, selection, lastBundled);
            // The family counts as on when enabling was asked or any version was already enabled,
            // so SelectAsync keeps an off family off.
            bool on = enable || family.Candidates.Any(saved => saved.Enabled);
            var candidates = family.Candidates;
            // A resolved version the family does not list is added so it can be marked enabled.
            if (resolved is not null && !candidates.Any(saved => saved.Candidate == resolved))
                candidates = candidates.Add(new SavedPluginCandidate(resolved, false, false, null));
            // At most the resolved version ends up enabled. When nothing resolves, every version
            // turns off.
            family = SavedPluginCatalogRules.Normalize(family with
            {
                Selection = selection,
                LastResolvedBundled = lastBundled!,
                Candidates = [.. candidates.Select(saved => saved with { Enabled = on && saved.Candidate == resolved })],
            });
            if (index < 0) families.Add(family);
            else families[index] = family;
            return catalog with { Families = [.. families] };
        }, cancellationToken).ConfigureAwait(false);
        // Null when the selection resolves to no version.
        return resolved;
    }

    /// <summary>Drops a version from its family; true when the catalog held it.</summary>
    internal async Task<bool> ForgetCandidateAsync(CandidateKey candidate, CancellationToken cancellationToken)
    {
        bool removed = false;
        await UpdateAsync(catalog =>
        {
            // Checked inside the update, so the answer matches the catalog the removal was applied
            // to.
            removed = Find(catalog, candidate) is not null;
            // A family left with no versions is dropped. A forgotten version also stops counting
            // as the family's last resolved bundled one.
            return catalog with
            {
                Families = [.. catalog.Families
                    .Select(family => family.PluginId != candidate.PluginId ? family : SavedPluginCatalogRules.Normalize(family with
                    {
                        Candidates = family.Candidates.RemoveAll(saved => saved.Candidate == candidate),
                        LastResolvedBundled = family.LastResolvedBundled == candidate ? null! : family.LastResolvedBundled,
                    }))
                    .Where(family => !family.Candidates.IsEmpty)],
            };
        }, cancellationToken).ConfigureAwait(false);
        return removed;
    }

    private static SavedPluginCandidate? Find(SavedPluginCatalog catalog, CandidateKey candidate)
        => catalog.Families.FirstOrDefault(family => family.PluginId == candidate.PluginId)?.Candidates
            .FirstOrDefault(saved => saved.Candidate == candidate);

    /// <summary>
    /// Applies change to one candidate, creating a missing family on the bundled default and a
    /// missing candidate with the core role on. This lets flags be set for versions the catalog has
    /// not seen.
    /// </summary>
    private static SavedPluginCatalog Set(SavedPluginCatalog catalog, CandidateKey key, Func<SavedPluginCandidate, SavedPluginCandidate> change)
    {
        var families = catalog.Families.ToList();
        int index = families.FindIndex(family => family.PluginId == key.PluginId);
        if (index < 0)
        {
            families.Add(new SavedPluginFamily(key.PluginId, new CandidateSelection(CandidateSelectionMode.BundledDefault), null!,
                [change(new SavedPluginCandidate(key, false, false, null, CoreEnabled: true))], null!));
            return catalog with { Families = [.. families] };
        }
        SavedPluginFamily family = families[index];
        int at = family.Candidates.ToList().FindIndex(saved => saved.Candidate == key);
        families[index] = family with
        {
            Candidates = at < 0 ? family.Candidates.Add(change(new SavedPluginCandidate(key, false, false, null, CoreEnabled: true)))
                : family.Candidates.SetItem(at, change(family.Candidates[at])),
        };
        return catalog with { Families = [.. families] };
    }

    private async Task UpdateAsync(Func<SavedPluginCatalog, SavedPluginCatalog> change, CancellationToken cancellationToken)
    {
        // The catalog is read before the semaphore is taken, because InitializeAsync waits on the
        // same non-reentrant semaphore.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Current is read under the semaphore, so the change sees the result of the previous
            // write.
            SavedPluginCatalog next = change(Current);
            // A change that fails validation throws before anything is written, leaving both the
            // stored and in-memory catalog unchanged.
            SavedPluginCatalogRules.Validate(next);
            await persist.SaveStringAsync(StoreName, AssetName, JsonSerializer.Serialize(next, Json), cancellationToken).ConfigureAwait(false);
            // The in-memory catalog changes only after the save succeeds.
            Volatile.Write(ref current, next);
        }
        finally { writes.Release(); }
        // Raised after the semaphore is released, so handlers can start another update.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
