/*
 * Keeps a ledger of the encryption state each plugin reports and combines it with the vault's
 * storage state to decide each plugin's key and directive. Reports and removals go through a gated
 * update that writes the ledger before caching it and then raises a change signal. A catalog
 * subscription replaces the installed set whenever a newer initialized snapshot arrives. After
 * every report, removal or newer snapshot, the coordinator checks whether the vault is decrypting
 * plugins and no installed plugin still holds encrypted or failed data. If so, it asks the vault
 * to complete decryption.
 */
namespace Taldenix.Agent.Host.Core.Security;

using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Encryption;
using Taldenix.Agent.Sdk;
using Serilog;

/// <summary>
/// Tracks each plugin's reported encryption state. Turning security off finishes once
/// no installed plugin still holds encrypted data.
/// </summary>
public sealed class PluginEncryptionCoordinator : IChangeNotifier, IAsyncDisposable
{
    private readonly VaultSecurityManager vault;
    private readonly PluginEncryptionLedger ledger;
    private readonly ILogger logger;
    /// <summary>
    /// Lets only one ledger update run at a time, so two read-modify-write passes over the entries
    /// cannot interleave and lose a change.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ChangeSignal changes;
    /// <summary>
    /// Null until first read. Entries loads it from the ledger, and UpdateAsync replaces it only
    /// after a successful ledger write.
    /// </summary>
    private ImmutableDictionary<string, PluginEncryptionEntry>? entries;
    /// <summary>
    /// Null until the first initialized catalog snapshot arrives. Until then PendingDecryption
    /// counts every encrypted or failed entry as pending, and RemovedWithEncryptedData reports
    /// nothing.
    /// </summary>
    private volatile ImmutableHashSet<string>? installed;
    private volatile PluginCatalogSnapshot? catalog;
    private IAsyncDisposable? catalogWatch;

    public PluginEncryptionCoordinator(
        VaultSecurityManager vault,
        PluginEncryptionLedger ledger,
        ILogger logger)
    {
        this.vault = vault;
        this.ledger = ledger;
        this.logger = logger;
        this.changes = new ChangeSignal(nameof(PluginEncryptionCoordinator), this.logger);
    }

    /// <summary>
    /// Reads the ledger on first access and reuses that result until UpdateAsync swaps in a newer
    /// dictionary.
    /// </summary>
    public ImmutableDictionary<string, PluginEncryptionEntry> Entries
        => this.entries ??= this.ledger.Read();

    /// <summary>
    /// True while any entry is Encrypted or Failed for an installed plugin. Before the first scan,
    /// any such entry counts.
    /// </summary>
    public bool HasPendingDecryption => this.PendingDecryption.Any();

    /// <summary>The installed plugins, or null before the first catalog scan.</summary>
    public IReadOnlySet<string>? Installed => this.installed;

    /// <summary>Plugins no longer installed whose data is still encrypted.</summary>
    public IReadOnlyList<string> RemovedWithEncryptedData
    {
        get
        {
            ImmutableHashSet<string>? known = this.installed;
            if (known is null)
            {
                // Before the first scan no plugin can be called removed, so nothing is offered for
                // cleanup.
                return [];
            }

            // The pattern binds first, so this reads as (state is Encrypted or Failed) and not
            // installed. Ordinal sorting keeps the list stable across cultures.
            return this.Entries
                .Where(entry => entry.Value.State is PluginEncryptionState.Encrypted
                    or PluginEncryptionState.Failed
                    && !known.Contains(entry.Key))
                .Select(entry => entry.Key)
                .Order(StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Every installed plugin that opted into the encryption, with its last reported
    /// state, or null when it has not reported yet.
    /// </summary>
    public IReadOnlyList<PluginEncryptionStatus> Subscribers()
    {
        PluginCatalogSnapshot? snapshot = this.catalog;
        if (snapshot is null)
        {
            // First scan has not completed; nothing to offer.
            return [];
        }

        ImmutableDictionary<string, PluginEncryptionEntry> reported = this.Entries;
        // Each family yields at most one row, taken from its first candidate that is both
        // installed and an encryption subscriber. The name falls back to the plugin id, and the
        // state stays null until the plugin reports.
        return snapshot.Families
            .Select(static family => (plugin: family.PluginId,
                provider: family.Candidates.FirstOrDefault(candidate =>
                    candidate.Installed && candidate.EncryptionSubscriber)))
            .Where(static item => item.provider is not null)
            .Select(item => new PluginEncryptionStatus(
                item.plugin,
                item.provider!.DisplayName ?? item.plugin,
                reported.TryGetValue(item.plugin, out PluginEncryptionEntry? entry)
                    ? entry.State
                    : null))
            .OrderBy(static status => status.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
    /// <summary>Plugins whose data is still encrypted while they are installed.</summary>
    private IEnumerable<string> PendingDecryption => this.Entries
        .Where(entry => entry.Value.State is PluginEncryptionState.Encrypted
            or PluginEncryptionState.Failed
            && (this.installed is not { } known || known.Contains(entry.Key)))
        .Select(entry => entry.Key);

    /// <summary>
    /// Tracks the installed plugin list. Removed plugins with encrypted data are listed
    /// for Settings to offer explicit cleanup.
    /// </summary>
    public async Task WatchCatalogAsync(
        PluginManagerRunState plugins,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plugins);
        // A second call keeps the existing subscription and returns without subscribing again.
        if (this.catalogWatch is not null)
        {
            return;
        }

        this.catalogWatch = await plugins.SubscribeCatalogAsync(async (changed, token) =>
        {
            if (!changed.Snapshot.IsInitialized)
            {
                return;
            }

            PluginCatalogSnapshot? seen = this.catalog;
            // Drops equal or older revisions so a late callback cannot roll the catalog back. For
            // example, with revision 5 seen, revisions 5 and 4 are ignored and revision 6 is
            // applied.
            if (seen is not null && seen.Revision >= changed.Snapshot.Revision)
            {
                return;
            }

            this.catalog = changed.Snapshot;
            // A family counts as installed when any of its candidates is installed, whether or not
            // that candidate subscribes to encryption.
            this.installed = [
                .. changed.Snapshot.Families
                    .Where(static family => family.Candidates.Any(
                        static candidate => candidate.Installed))
                    .Select(static family => family.PluginId)];
            this.changes.Send();
            // A plugin that leaves the installed set stops counting as pending, which can be what
            // lets turning security off finish.
            await this.FinishSecurityOffIfDoneAsync(token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The plugin's key and directive under the vault's current storage state.
    /// </summary>
    public PluginEncryptionGrant Grant(string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        PluginEncryptionState? state = this.Entries.TryGetValue(pluginId, out PluginEncryptionEntry? entry)
            ? entry.State : null;
        // With the vault Enrolled, a plugin reported Encrypted gets its key and None, while Failed
        // or unreported gets its key and Encrypt. While DecryptingPlugins, only Encrypted or
        // Failed plugins get a key, with Decrypt. Any other storage state throws.
        return this.vault.Record.State switch
        {
            VaultStorageState.Off => new PluginEncryptionGrant(null, EncryptionDirective.None),
            VaultStorageState.Enrolled => new PluginEncryptionGrant(
                this.Key(pluginId),
                state is PluginEncryptionState.Encrypted
                    ? EncryptionDirective.None
                    : EncryptionDirective.Encrypt),
            VaultStorageState.DecryptingPlugins when
                    state is PluginEncryptionState.Encrypted or PluginEncryptionState.Failed
                => new PluginEncryptionGrant(this.Key(pluginId), EncryptionDirective.Decrypt),
            VaultStorageState.DecryptingPlugins => new PluginEncryptionGrant(null, EncryptionDirective.None),
            _ => throw new InvalidOperationException("Plugins do not load while storage is converting."),
        };
    }

    /// <summary>
    /// Records the plugin's reported state and finishes turning security off when
    /// nothing is left to decrypt.
    /// </summary>
    public async Task ReportAsync(
        string pluginId,
        PluginEncryptionState state,
        string? failureCategory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        await this.UpdateAsync(
            current => current.SetItem(
                pluginId,
                new PluginEncryptionEntry(
                    state,
                    state is PluginEncryptionState.Failed ? failureCategory : null,
                    DateTimeOffset.UtcNow)),
            cancellationToken).ConfigureAwait(false);
        this.logger.Information(
            "Plugin {PluginId} reports its data {EncryptionState}{FailureCategory}",
            pluginId,
            state,
            state is PluginEncryptionState.Failed && failureCategory is not null
                ? $" ({failureCategory})"
                : string.Empty);
        // A report that moves the last pending plugin out of Encrypted or Failed lets security-off
        // complete here.
        await this.FinishSecurityOffIfDoneAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a plugin's bookkeeping, and with it any offer to turn protection off for it.
    /// </summary>
    public async Task ForgetAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        // Removing an id with no entry leaves the dictionary unchanged, but it is still written to
        // the ledger and a change is still signalled.
        await this.UpdateAsync(current => current.Remove(pluginId), cancellationToken)
            .ConfigureAwait(false);
        await this.FinishSecurityOffIfDoneAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => this.changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Completes plugin decryption once no installed plugin has encrypted data left.</summary>
    public async Task FinishSecurityOffIfDoneAsync(CancellationToken cancellationToken = default)
    {
        // Acts only while the vault is DecryptingPlugins; in any other storage state it does
        // nothing.
        if (this.vault.Record.State == VaultStorageState.DecryptingPlugins
            && !this.HasPendingDecryption)
        {
            await this.vault.CompletePluginDecryptionAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Ends the catalog subscription before closing the change signal, so no later catalog
        // callback sends on a closed signal.
        if (this.catalogWatch is not null)
        {
            await this.catalogWatch.DisposeAsync().ConfigureAwait(false);
        }

        await this.changes.CloseAsync().ConfigureAwait(false);
        this.gate.Dispose();
    }

    /// <summary>
    /// Derived from the vault for this plugin's store on each call. Grant asks for it only in the
    /// states that hand out a key.
    /// </summary>
    private StoreKey Key(string pluginId)
        => this.vault.DeriveStoreKey(StoreKind.Plugin, pluginId);

    private async Task UpdateAsync(
        Func<ImmutableDictionary<string, PluginEncryptionEntry>,
            ImmutableDictionary<string, PluginEncryptionEntry>> change,
        CancellationToken cancellationToken)
    {
        // Waiting can throw on cancellation before the gate is held, so the try block starts only
        // after the gate is acquired.
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ImmutableDictionary<string, PluginEncryptionEntry> next = change(this.Entries);
            // The ledger is written before the cache is replaced. A failed write throws and leaves
            // Entries and the change signal untouched.
            await this.ledger.WriteAsync(next, cancellationToken).ConfigureAwait(false);
            this.entries = next;
        }
        finally
        {
            this.gate.Release();
        }

        // Sent only after a successful write and after the gate is released, so subscribers see
        // the new Entries.
        this.changes.Send();
    }
}
