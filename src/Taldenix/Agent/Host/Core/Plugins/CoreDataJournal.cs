/*
 * Keeps a saved journal of core data handoffs, each moving a role's data from an outgoing provider
 * to an incoming one. The journal is one JSON array, and each handoff also has its own archive
 * blob. ExportAsync records each switch as Exporting before the outgoing store writes its archive,
 * then marks it Exported with the archive's hash and length. ImportAsync hands Exported archives
 * to the target or returning generation, and CommitAsync finishes what remains; finishing deletes
 * the archive. A host install writes a separate export record, which AttachHostInstallExportAsync
 * later turns into a self-handoff. Every journal change goes through RecordAsync under the writes
 * gate, after InitializeAsync has loaded the journal once.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The core data journal: the data handoffs between an outgoing and an incoming core provider.
/// The outgoing store exports into an archive (plugins/core-data-&lt;id&gt;.bin), the incoming one
/// imports it, and the healthy commit ends the operation. A host install leaves one export behind
/// (plugins/core-host-export.json) that the next host attaches as a pending operation.
/// </summary>
public sealed class CoreDataJournal
{
    /// <summary>
    /// Journal asset inside PluginJournal.StoreName, holding the whole operation list as one JSON
    /// array.
    /// </summary>
    private const string AssetName = "core-data.json";
    /// <summary>
    /// Separate record written by ExportForHostInstallAsync and read back by
    /// AttachHostInstallExportAsync; it never becomes part of the journal array itself.
    /// </summary>
    private const string HostExportName = "core-host-export.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IPersist persist;
    /// <summary>
    /// Shared by InitializeAsync and RecordAsync; SemaphoreSlim is not reentrant, so code holding
    /// it must not call InitializeAsync.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Replaced whole, and only after the journal has been saved, so it never runs ahead of the
    /// file.
    /// </summary>
    private ImmutableArray<CoreDataOperation> operations = [];
    private bool initialized;

    public CoreDataJournal(IPersist persist) => this.persist = persist;

    internal ImmutableArray<CoreDataOperation> Operations => operations;

    internal async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A caller that waited behind the first initializer returns here without reading
            // again.
            if (initialized) return;
            string? text = await persist.ReadStringAsync(PluginJournal.StoreName, AssetName, cancellationToken).ConfigureAwait(false);
            // An absent journal asset means no handoffs have been recorded yet.
            operations = text is null ? [] : JsonSerializer.Deserialize<ImmutableArray<CoreDataOperation>>(text, Json);
            initialized = true;
        }
        finally { writes.Release(); }
    }

    /// <summary>Each requested role whose running provider changes and publishes a data store for that role.</summary>
    internal static IEnumerable<CoreDataSwitch> Switches(PreparedCoreUpgrade prepared, PluginPublication current)
        => from binding in prepared.Requested.Effective
           where current.CoreServiceProviders.TryGetValue(binding.RoleId, out var running) && running.Candidate != binding.Candidate
           let outgoing = current.CoreServiceProviders[binding.RoleId].Candidate
           let store = current.Generations.GetValueOrDefault(outgoing.PluginId)?.CoreDataStore
           where store is not null && store.Roles.Contains(binding.RoleId)
           select new CoreDataSwitch(binding.RoleId, outgoing, binding.Candidate, store);

    /// <summary>Exports each outgoing store; an operation is Exporting until its archive is saved.</summary>
    internal async Task ExportAsync(ImmutableArray<CoreDataSwitch> switches, CancellationToken cancellationToken, Guid operationId)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        foreach (var change in switches)
        {
            // The format pair comes from the outgoing store's declaration; ImportAsync later
            // requires the incoming store to declare exactly this pair.
            var (format, version) = change.Store.Declared;
            // Source stays null until the export returns, and Sha256 and Length stay null until
            // SaveArchiveAsync fills them.
            var operation = new CoreDataOperation(operationId, change.RoleId, change.From, change.To, CoreDataOperationState.Exporting,
                format, version, null!, null, null, DateTimeOffset.UtcNow, null);
            // Recorded before exporting so an interrupted export leaves an Exporting entry, which
            // CommitAsync rolls back. Entries are keyed by id and role, so one operation's
            // switches get separate entries.
            await RecordAsync(operation, cancellationToken).ConfigureAwait(false);
            // The whole archive is buffered in memory so it can be hashed before it is saved.
            using var archive = new MemoryStream();
            CoreDataStoreState source;
            try
            {
                source = await change.Store.InvokeAsync(PluginInvocationKind.Handoff,
                    (store, token) => store.ExportAsync(archive, token), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Any failure other than cancellation is reported against the outgoing candidate,
                // and the Exporting entry stays recorded; cancellation passes through unchanged.
                throw new CoreDataExportException(change.From, "The core data could not be exported: " + error.Message);
            }
            // The returned store state becomes the operation's Source, and the Exported entry
            // replaces the Exporting one because id and role match.
            await RecordAsync(await SaveArchiveAsync(operation with { Source = source }, archive, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Imports every exported handoff meant for the generation: one it is the target of, or (returning)
    /// one it gave out itself when it comes back in recovery.
    /// </summary>
    internal async Task ImportAsync(PluginHostedGeneration generation, PublishedCoreDataStore? store,
        CancellationToken cancellationToken, Guid operationId)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        var candidate = generation.Candidate;
        // Matches a forward handoff (To is the candidate), a returning one (From is the
        // candidate), or a self-handoff whose plugin id matches. The Where captures the array
        // value, so FinishAsync replacing the field mid-loop does not change what is iterated.
        foreach (var operation in operations.Where(item => item.State == CoreDataOperationState.Exported && (item.To == candidate
            || item.From == candidate || item.To == item.From && item.From.PluginId == candidate.PluginId)))
        {
            // For example, a store declaring version 3 meets an operation exported at version 2
            // and throws before anything is imported.
            if (store is null || store.Declared != (operation.Format, operation.FormatVersion))
                throw new CoreDataFormatException($"{candidate.PluginId} {candidate.Version} cannot read {operation.Format} {operation.FormatVersion} data.");
            // The candidate is getting back data it gave out itself.
            bool returning = operation.From == candidate;
            // The archive is opened only if the store asks for it; a deleted archive surfaces as a
            // backup error at that point.
            var handoff = new CoreDataHandoff(operation.Id, operation.Format, operation.FormatVersion, operation.Source, returning,
                async token => await persist.OpenReadAsync(PluginJournal.StoreName, Archive(operation), token).ConfigureAwait(false)
                    ?? throw new CoreDataBackupException("The core data archive is missing."));
            await store.InvokeAsync(PluginInvocationKind.Handoff, (participant, token) => participant.ImportAsync(handoff, token),
                cancellationToken).ConfigureAwait(false);
            // A returning import finishes as RolledBack at once and deletes the archive; a forward
            // import stays Exported until CommitAsync decides.
            if (returning) await FinishAsync(operation, CoreDataOperationState.RolledBack, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The healthy mapping commits the handoffs that reached it; the others of its roles rolled back.</summary>
    internal async Task CommitAsync(ImmutableArray<CoreRoleCandidate> effective, CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Exporting entries are included so interrupted exports are closed too; roles missing from
        // the mapping are left untouched.
        foreach (var operation in operations.Where(item => item.State is CoreDataOperationState.Exporting or CoreDataOperationState.Exported
            && effective.Any(binding => binding.RoleId == item.RoleId)))
        {
            // For example, To is P 2 and the role maps to P 2: reached. If it maps to P 1 instead,
            // it is not reached and rolls back. For a self-handoff from P 1, a binding to P 2 is
            // reached because only the plugin id must match.
            bool reached = effective.Any(binding => binding.RoleId == operation.RoleId && binding.Candidate.PluginId == operation.To.PluginId
                && (binding.Candidate == operation.To || operation.To == operation.From));
            // An Exporting entry never commits, even when reached, because its archive was never
            // completed.
            await FinishAsync(operation, reached && operation.State == CoreDataOperationState.Exported
                ? CoreDataOperationState.Committed : CoreDataOperationState.RolledBack, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The latest unfinished handoff of a role, and whether its export is complete (its source retiring).</summary>
    internal async Task<(CoreDataOperation? Pending, bool Retiring)> PendingExportAsync(string roleId, CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Takes the last matching entry in journal order; with none the result is (null, false).
        var pending = operations.LastOrDefault(item => item.RoleId == roleId && item.Finished is null);
        return (pending, pending?.State == CoreDataOperationState.Exported);
    }

    internal async Task<CoreHostStoreExport?> ReadHostInstallExportAsync(CancellationToken cancellationToken)
    {
        // Read without the gate or initialization; null means no host install export exists.
        string? text = await persist.ReadStringAsync(PluginJournal.StoreName, HostExportName, cancellationToken).ConfigureAwait(false);
        return text is null ? null : JsonSerializer.Deserialize<CoreHostStoreExport>(text, Json);
    }

    /// <summary>Exports the outgoing session store for a host install, beside the journal.</summary>
    internal async Task ExportForHostInstallAsync(Guid hostUpgradeId, PublishedPluginGeneration outgoing, CancellationToken cancellationToken)
    {
        var store = outgoing.CoreDataStore ?? throw new InvalidOperationException("The outgoing provider publishes no data store.");
        var (format, version) = store.Declared;
        // The role is fixed. The archive name follows Archive's naming for this id, so the journal
        // can open it once the export is attached.
        var export = new CoreHostStoreExport(hostUpgradeId, "core.session-store", outgoing.Candidate, format, version, null!,
            "core-data-" + hostUpgradeId + ".bin", null, null, CoreHostStoreExportState.Exporting);
        // Saved as Exporting first, so a failed export leaves a record that
        // AttachHostInstallExportAsync ignores.
        await persist.SaveStringAsync(PluginJournal.StoreName, HostExportName, JsonSerializer.Serialize(export, Json), cancellationToken).ConfigureAwait(false);
        using var archive = new MemoryStream();
        var source = await store.InvokeAsync(PluginInvocationKind.Handoff, (participant, token) => participant.ExportAsync(archive, token),
            cancellationToken).ConfigureAwait(false);
        // This operation only feeds SaveArchiveAsync its archive name, hash and length; it is
        // never recorded in the journal.
        var saved = await SaveArchiveAsync(new CoreDataOperation(hostUpgradeId, export.RoleId, export.From, export.From,
            CoreDataOperationState.Exported, format, version, source, null, null, DateTimeOffset.UtcNow, null), archive, cancellationToken).ConfigureAwait(false);
        // Rewritten as Exported, carrying the store state, hash and length that the attached
        // operation will copy.
        await persist.SaveStringAsync(PluginJournal.StoreName, HostExportName, JsonSerializer.Serialize(export with
        {
            Source = source, Sha256 = saved.Sha256, Length = saved.Length, State = CoreHostStoreExportState.Exported,
        }, Json), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Turns a finished host install export into a pending handoff of this host (once).</summary>
    internal async Task AttachHostInstallExportAsync(Guid hostUpgradeId, CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Attaches only a completed export of this very host upgrade, and only once: an operation
        // already holding this id stops it.
        if (await ReadHostInstallExportAsync(cancellationToken).ConfigureAwait(false) is not { State: CoreHostStoreExportState.Exported } export
            || export.HostUpgradeId != hostUpgradeId || operations.Any(item => item.Id == hostUpgradeId)) return;
        // From and To are both the outgoing candidate, making a self-handoff that ImportAsync
        // matches by plugin id.
        await RecordAsync(new CoreDataOperation(hostUpgradeId, export.RoleId, export.From, export.From, CoreDataOperationState.Exported,
            export.Format, export.FormatVersion, export.Source, export.Sha256, export.Length, DateTimeOffset.UtcNow, null), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The name depends only on the operation id.
    /// </summary>
    private static string Archive(CoreDataOperation operation) => "core-data-" + operation.Id + ".bin";

    private async Task<CoreDataOperation> SaveArchiveAsync(CoreDataOperation operation, MemoryStream archive, CancellationToken cancellationToken)
    {
        // Hashing reads the stream to its end, so it is rewound before hashing and again before
        // saving.
        archive.Position = 0;
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(archive));
        archive.Position = 0;
        await persist.SaveAsync(PluginJournal.StoreName, Archive(operation), archive, cancellationToken).ConfigureAwait(false);
        // Length is the full buffered archive, in bytes.
        return operation with { State = CoreDataOperationState.Exported, Sha256 = sha256, Length = archive.Length };
    }

    private async Task FinishAsync(CoreDataOperation operation, CoreDataOperationState state, CancellationToken cancellationToken)
    {
        // The journal is updated before the archive is deleted, so a failed delete still leaves
        // the operation finished.
        await RecordAsync(operation with { State = state, Finished = DateTimeOffset.UtcNow }, cancellationToken).ConfigureAwait(false);
        await persist.DeleteAsync(PluginJournal.StoreName, Archive(operation), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Adds or replaces the operation (by id and role) and saves the journal.</summary>
    private async Task RecordAsync(CoreDataOperation operation, CancellationToken cancellationToken)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An upsert keyed by id and role: a new pair is appended, an existing one is replaced
            // in place.
            var existing = operations.FirstOrDefault(item => item.Id == operation.Id && item.RoleId == operation.RoleId);
            var next = existing is null ? operations.Add(operation) : operations.Replace(existing, operation);
            // Saves the new array first and assigns it only afterwards, so a failed save leaves
            // the in-memory journal unchanged.
            await persist.SaveStringAsync(PluginJournal.StoreName, AssetName, JsonSerializer.Serialize(next, Json), cancellationToken).ConfigureAwait(false);
            operations = next;
        }
        finally { writes.Release(); }
    }
}
