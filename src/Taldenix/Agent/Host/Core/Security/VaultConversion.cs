using System.Security.Cryptography;
using System.Text.Json;

using Taldenix.Encryption;

using Serilog;

namespace Taldenix.Agent.Host.Core.Security;

// One stage of a vault key change.
// @param Encrypting Which direction is running.
// @param Done Stores converted so far.
// @param Count Stores in the whole pass.
// @param Current The store converting now, or null between stores.
public sealed record VaultConversionProgress(bool Encrypting, int Done, int Count, string Current);

// Moves the whole profile between plaintext and encrypted storage with a journal that makes
// a failed pass resumable on the same key. Records verify before they rewrite, each store
// rewrites inside its own transaction and the journal records it done, so a crash loses the
// store it was on and nothing already finished.
// @param vault The vault file and its install rule.
// @param stores Every store, in any order.
// @param logger Diagnostics sink.
public sealed class VaultConversion
{
    // Dropped in the profile root while a change is unfinished, next to the vault file.
    public const string JournalFileName = "security-journal.json";

    /// <summary>
    /// Indented so the journal stays readable when someone inspects a stalled conversion by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly VaultSecurityManager vault;
    private readonly IReadOnlyList<IVaultStore> stores;
    private readonly IReadOnlyList<IVaultLeftoverCopies> leftovers;
    private readonly PluginEncryptionCoordinator plugins;
    private readonly ILogger logger;

    private string JournalPath => Path.Combine(this.vault.Home, JournalFileName);

    // Counts the copies conversion could not remove.
    // @param cancellationToken Cancels the walk.
    // @returns The copies and their bytes.
    public async Task<(int Count, long Bytes)> MeasureLeftoversAsync(CancellationToken cancellationToken = default)
    {
        int count = 0;
        long bytes = 0;
        foreach (IVaultLeftoverCopies leftover in this.leftovers)
        {
            (int c, long b) = await leftover.MeasureAsync(cancellationToken).ConfigureAwait(false);
            count += c;
            bytes += b;
        }

        return (count, bytes);
    }

    public VaultConversion(
        VaultSecurityManager vault,
        IEnumerable<IVaultStore> stores,
        IEnumerable<IVaultLeftoverCopies> leftovers,
        PluginEncryptionCoordinator plugins,
        ILogger logger)
    {
        this.vault = vault;
        this.plugins = plugins;
        // Copied once so the store order and count stay fixed for every pass and every progress
        // report.
        this.stores = [.. stores];
        this.leftovers = [.. leftovers];
        this.logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Taldenix.Agent.Host.Vault");
    }

    // Moves the profile from plaintext to encrypted storage.
    // @param root The key the vault record was just written under.
    // @param progress Receives a report as each store converts.
    // @param cancellationToken Cancels between stores.
    public async Task EncryptAsync(
        VaultKey root,
        IProgress<VaultConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(root);

        if (this.vault.Record.State != VaultStorageState.Off)
        {
            throw new InvalidOperationException("Storage is already encrypted or converting.");
        }

        // The journal is written before the vault record changes state, so a crash between the two
        // leaves a journal and no converting state, and ResumeAsync ignores it.
        await this.WriteJournalAsync(new Journal(true, root.Fingerprint, []), cancellationToken).ConfigureAwait(false);
        await this.vault.BeginConversionAsync(root, VaultStorageState.Encrypting, JournalFileName, cancellationToken)
            .ConfigureAwait(false);
        this.logger.Warning(
            "Vault encryption started for {StoreCount} stores",
            this.stores.Count);
        await this.RunAsync(progress, cancellationToken).ConfigureAwait(false);
    }

    // Moves the profile back to plaintext, once the key opens every store.
    // @param root The enrolled key.
    // @param progress Receives a report as each store converts.
    // @param cancellationToken Cancels between stores.
    public async Task DecryptAsync(
        VaultKey root,
        IProgress<VaultConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(root);

        if (this.vault.Record.State is not VaultStorageState.Enrolled)
        {
            throw new InvalidOperationException("Storage is not encrypted.");
        }

        // Every store must open under the key before anything is written; one failure aborts with
        // all stores untouched.
        this.vault.CheckKey(root);
        foreach (IVaultStore store in this.stores)
        {
            using StoreKey key = root.DeriveStoreKey("agent-ds", store.Kind, store.StoreId);
            try
            {
                await store.VerifyKeyAsync(key, cancellationToken).ConfigureAwait(false);
            }
            catch (EncryptionException failure)
            {
                throw new VaultKeyMismatchException(
                    $"The key does not open the {store.StoreId} store ({failure.Failure}). Nothing was changed.");
            }
        }

        await this.WriteJournalAsync(new Journal(false, root.Fingerprint, []), cancellationToken).ConfigureAwait(false);
        await this.vault.BeginConversionAsync(root, VaultStorageState.Decrypting, JournalFileName, cancellationToken)
            .ConfigureAwait(false);
        this.logger.Warning(
            "Vault decryption started for {StoreCount} stores",
            this.stores.Count);
        await this.RunAsync(progress, cancellationToken).ConfigureAwait(false);
    }

    // Finishes a pass an interrupted run left half done, on the same key.
    // @param progress Receives a report as each store converts.
    // @param cancellationToken Cancels between stores.
    public async Task ResumeAsync(IProgress<VaultConversionProgress>? progress, CancellationToken cancellationToken)
    {
        VaultStorageState state = this.vault.Record.State;
        // Plain and Enrolled have nothing to finish, so a start with no interrupted pass returns
        // without reading the journal.
        if (state is not (VaultStorageState.Encrypting or VaultStorageState.Decrypting))
        {
            return;
        }

        // The state is logged as is, so the direction shows as Encrypting or Decrypting.
        this.logger.Warning("Resuming the interrupted vault {Direction}", this.vault.Record.State);
        await this.RunAsync(progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(IProgress<VaultConversionProgress>? progress, CancellationToken cancellationToken)
    {
        Journal journal = this.ReadJournal();
        bool encrypting = this.vault.Record.State is VaultStorageState.Encrypting;
        // A journal from the other direction or another key would mark the wrong stores done, so
        // conversion refuses to run on it.
        if (journal.Encrypting != encrypting
            || !string.Equals(journal.Fingerprint, this.vault.Record.Fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The conversion journal does not match security.json. Storage stays closed.");
        }

        // Ordinal matching, like the fingerprint check, so store ids must match exactly.
        HashSet<string> done = new(journal.Done, StringComparer.Ordinal);
        foreach (IVaultStore store in this.stores)
        {
            // Stores the journal lists were committed before the crash and must not be converted
            // twice.
            if (done.Contains(store.StoreId))
            {
                continue;
            }

            // Done counts finished stores, so with 5 stores and 2 done the report reads 2 of 5
            // while the third runs.
            progress?.Report(new VaultConversionProgress(encrypting, done.Count, this.stores.Count, store.StoreId));
            using (StoreKey key = this.vault.DeriveStoreKey(store.Kind, store.StoreId))
            {
                if (encrypting)
                {
                    await store.EncryptAsync(key, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await store.DecryptAsync(key, cancellationToken).ConfigureAwait(false);
                }
            }

            // The journal is written only after the store's own transaction returned, so a crash
            // in between reconverts just that one store.
            done.Add(store.StoreId);
            await this.WriteJournalAsync(journal with { Done = [.. done] }, cancellationToken).ConfigureAwait(false);
            this.logger.Information(
                "Vault {Direction} finished store {StoreId}",
                encrypting ? "encryption" : "decryption",
                store.StoreId);
        }

        // A null Current marks that every store is done.
        progress?.Report(new VaultConversionProgress(encrypting, done.Count, this.stores.Count, null));

        if (encrypting)
        {
            // Leftover copies go only after every store is encrypted, so nothing is deleted while
            // a plaintext original may still be needed.
            foreach (IVaultLeftoverCopies leftover in this.leftovers)
            {
                await leftover.DeleteAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The journal goes only after the vault record completes; a crash in between leaves a
        // converting state with a full journal, and resume just completes again.
        await this.vault.CompleteConversionAsync(
                [.. this.stores.Select(store => store.StoreId)],
                !encrypting && this.plugins.HasPendingDecryption,
                cancellationToken)
            .ConfigureAwait(false);
        File.Delete(this.JournalPath);
    }

    private Journal ReadJournal()
    {
        try
        {
            return JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(this.JournalPath), Json)
                ?? throw new InvalidDataException("The conversion journal is empty.");
        }
        catch (Exception error) when (error is JsonException or FileNotFoundException)
        {
            throw new InvalidDataException("The conversion journal is missing or unreadable. Storage stays closed.", error);
        }
    }

    private async Task WriteJournalAsync(Journal journal, CancellationToken cancellationToken)
    {
        // Creates the profile root if it is absent, so the first journal write cannot fail on a
        // missing folder.
        Directory.CreateDirectory(this.vault.Home);
        // Written atomically and durably, so a crash never leaves a torn journal that ReadJournal
        // would reject.
        await AtomicFile.WriteAsync(
                this.JournalPath,
                JsonSerializer.SerializeToUtf8Bytes(journal, Json),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    // @param Encrypting Which direction the pass is moving.
    // @param Fingerprint The key the stores are being moved to, the same one security.json holds.
    // @param Done Stores already moved.
    private sealed record Journal(bool Encrypting, string Fingerprint, IReadOnlyList<string> Done);
}
