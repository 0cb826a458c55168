/*
 * Keeps the persisted security record and a private in-memory copy of the root key under one lock,
 * and announces every change through a change signal. Initialize loads the record once and starts
 * Locked or Off. Unlock checks a candidate key with CheckKey, which compares fingerprints and,
 * when enrolled, opens the sealed manifest, then stores its own copy. The open task completes once
 * the runtime state is Off or Unlocked and the record is Off, Enrolled or DecryptingPlugins with
 * no pending request. Conversions run BeginConversionAsync then CompleteConversionAsync, and a
 * disable that leaves plugin work ends with CompletePluginDecryptionAsync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Taldenix.Encryption;

namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// Owns the in-memory encryption root and the cancellable storage transition.
/// </summary>
public sealed class VaultSecurityManager : IChangeNotifier, IAsyncDisposable
{
    /// <summary>
    /// Passed to every store key derivation in this class, together with the store kind and store
    /// id.
    /// </summary>
    public const string Application = "agent-ds";
    public const string ManifestFileName = "vault-manifest";
    /// <summary>
    /// Sealing and opening the manifest use this store id and the asset name below as the same
    /// pair, so they must match on both paths.
    /// </summary>
    private const string ManifestStoreId = "vault-manifest";
    private const string ManifestAsset = "manifest";

    private readonly SecurityRecordFile file;
    private readonly Serilog.ILogger logger;
    /// <summary>
    /// Guards record, root, state and initialized; file I/O and change notifications run outside
    /// it.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// UpdateOpen completes this while gate is held, so continuations run asynchronously rather
    /// than resuming awaiters inside the lock; it never resets once completed.
    /// </summary>
    private readonly TaskCompletionSource open = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ChangeSignal changes;
    private SecurityRecord record = SecurityRecord.Off;
    /// <summary>
    /// This manager's own copy, disposed whenever it is replaced or cleared.
    /// </summary>
    private VaultKey? root;
    private VaultSecurityState state = VaultSecurityState.Locked;
    /// <summary>
    /// Makes Initialize one-time: a later call still reads the file but returns before using the
    /// result.
    /// </summary>
    private bool initialized;

    public VaultSecurityManager(SecurityRecordFile file, Serilog.ILogger logger)
    {
        this.file = file;
        this.logger = logger.ForContext(
            "SourceContext", "Taldenix.Agent.Host.Vault");
        changes = new ChangeSignal(nameof(VaultSecurityManager), this.logger);
    }

    public VaultSecurityState State
    {
        get { lock (gate) return state; }
    }

    public SecurityRecord Record
    {
        get { lock (gate) return record; }
    }

    /// <summary>
    /// Transitions in either direction count as encrypted, while DecryptingPlugins is not included
    /// and reports false.
    /// </summary>
    public bool IsEncrypted => Record.State is VaultStorageState.Enrolled or
        VaultStorageState.Encrypting or VaultStorageState.Decrypting;

    /// <summary>Where every agent-owned store lives (manifest included).</summary>
    public string Home => file.Home;

    private string ManifestPath => Path.Combine(file.Home, ManifestFileName);

    public void Initialize()
    {
        var loaded = file.Read();
        lock (gate)
        {
            if (initialized) return;
            initialized = true;
            record = loaded;
            // A record that requires a key starts Locked and open stays pending until Unlock; an
            // Off record with no pending request lets UpdateOpen complete open at once.
            state = loaded.RequiresKey ? VaultSecurityState.Locked
                : VaultSecurityState.Off;
            UpdateOpen();
        }
        logger.Information("Vault storage is {VaultState}; generation {Generation}",
            loaded.State, loaded.Generation);
        changes.Send();
    }

    public Task WaitUntilOpenAsync(CancellationToken cancellationToken = default)
        => open.Task.WaitAsync(cancellationToken);

    /// <summary>
    /// Because open never resets, the state check is what makes this false again during a later
    /// conversion (Enrolling, Disabling) or after disposal (Closing).
    /// </summary>
    public bool IsOpen =>
        open.Task.IsCompletedSuccessfully && State is
            VaultSecurityState.Off or VaultSecurityState.Unlocked;

    public void RequireOpen()
    {
        if (!IsOpen)
        {
            throw new VaultLockedException(
                "Encrypted storage is locked. Sign in to unlock it.");
        }
    }

    public void SetAuthenticating(bool running)
    {
        bool changed;
        lock (gate)
        {
            changed = true;
            // Only Locked to Authenticating and back are transitions; any other combination, such
            // as running while Unlocked, changes nothing and sends no notification.
            if (running && state == VaultSecurityState.Locked)
                state = VaultSecurityState.Authenticating;
            else if (!running && state == VaultSecurityState.Authenticating)
                state = VaultSecurityState.Locked;
            else changed = false;
        }
        if (changed) changes.Send();
    }

    /// <summary>Keeps one opened root; the caller keeps its own copy.</summary>
    public void Unlock(VaultKey key)
    {
        // Runs before the lock because it may read the manifest file; a mismatch throws and leaves
        // the previous root in place.
        CheckKey(key);
        var current = Record;
        var copy = Copy(key);
        lock (gate)
        {
            root?.Dispose();
            root = copy;
            // Unlocking an interrupted conversion resumes it: an Encrypting record gives Enrolling
            // and a Decrypting record gives Disabling, neither of which completes open; any other
            // record state gives Unlocked.
            state = current.State switch
            {
                VaultStorageState.Encrypting => VaultSecurityState.Enrolling,
                VaultStorageState.Decrypting => VaultSecurityState.Disabling,
                _ => VaultSecurityState.Unlocked,
            };
            UpdateOpen();
        }
        logger.Information("Vault unlocked for generation {Generation}",
            current.Generation);
        changes.Send();
    }

    /// <summary>
    /// Verifies the fingerprint, and, for an enrolled installation, that the
    /// manifest beside the stores still opens under it.
    /// </summary>
    public void CheckKey(VaultKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var current = Record;
        // A record that reports no key required, such as Off, has nothing to check against.
        if (!current.RequiresKey)
            throw new InvalidOperationException("Storage is not encrypted.");
        // A null stored fingerprint makes the comparison return false rather than throw.
        if (!Pkce(key.Fingerprint, current.Fingerprint!))
        {
            throw new VaultKeyMismatchException(
                "This key does not open this installation's encrypted data.");
        }
        // Only Enrolled is checked against the manifest, because the manifest is written when
        // enrollment completes.
        if (current.State == VaultStorageState.Enrolled) CheckManifest(key);
    }

    /// <summary>
    /// Derives a store key. The caller disposes it.
    /// </summary>
    public StoreKey DeriveStoreKey(StoreKind kind, string storeId)
    {
        lock (gate)
        {
            // Deriving under the lock keeps Unlock, conversion completion and DisposeAsync from
            // disposing root mid-derivation.
            return root is null
                ? throw new VaultLockedException(
                    "Encrypted storage is locked. Sign in to unlock it.")
                : root.DeriveStoreKey(Application, kind, storeId);
        }
    }

    /// <summary>Serialized recovery material; the caller zeroes it after writing.</summary>
    public byte[] ExportKeyFile(DateTimeOffset created)
    {
        lock (gate)
        {
            // Serializing under the lock likewise keeps root alive while it is read.
            return root is null
                ? throw new VaultLockedException(
                    "Encrypted storage is locked. Sign in to unlock it.")
                : RecoveryKeyFile.Serialize(root, created);
        }
    }

    public VaultKey CopyRoot()
    {
        lock (gate)
        {
            // Returns an independent key the caller must dispose; disposing it leaves root intact.
            return root is null
                ? throw new VaultLockedException(
                    "Encrypted storage is locked. Sign in to unlock it.")
                : Copy(root);
        }
    }

    /// <summary>
    /// Remembers the broker that last authenticated the root. Idempotent, so it
    /// is safe to call again.
    /// </summary>
    public async Task SetLastBrokerAsync(
        Uri broker,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(broker);
        var current = Record;
        // The ordinal comparison means a URL differing only in letter case counts as a change and
        // is written.
        if (string.Equals(current.LastBrokerUrl, broker.AbsoluteUri, StringComparison.Ordinal))
            return;
        await WriteRecordAsync(current with { LastBrokerUrl = broker.AbsoluteUri },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SetRequestAsync(VaultRequest? request,
        CancellationToken cancellationToken = default)
    {
        var current = Record;
        // Encrypt is accepted only from Off and Disable only from Enrolled; null clears a request
        // and passes both checks.
        if (request == VaultRequest.Encrypt && current.State != VaultStorageState.Off)
            throw new InvalidOperationException("Storage is already encrypted.");
        if (request == VaultRequest.Disable
            && current.State != VaultStorageState.Enrolled)
        {
            throw new InvalidOperationException("Storage is not encrypted.");
        }
        // An unchanged request writes nothing and sends no notification.
        if (current.Request == request) return;
        await WriteRecordAsync(current with { Request = request },
            cancellationToken).ConfigureAwait(false);
        // The write may have cleared the last pending request, so open is re-evaluated; clearing
        // Encrypt on an Off record while state is Off completes open.
        lock (gate) UpdateOpen();
        logger.Information("Vault storage request is now {VaultRequest}",
            request?.ToString() ?? "none");
        changes.Send();
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // Closing makes IsOpen false and RequireOpen throw even if open already completed.
            state = VaultSecurityState.Closing;
            root?.Dispose();
            root = null;
        }
        // Affects waiters only if open had not completed; then WaitUntilOpenAsync ends as
        // canceled.
        open.TrySetCanceled();
        await changes.CloseAsync().ConfigureAwait(false);
    }

    internal async Task BeginConversionAsync(VaultKey key, VaultStorageState direction, string
        journal, CancellationToken cancellationToken)
    {
        // The record is written before root and state change, so a failed write leaves the
        // in-memory root and state as they were.
        var current = Record with
        {
            Request = null,
            State = direction,
            Fingerprint = key.Fingerprint,
            KeyVersion = key.KeyVersion,
            DerivationVersion = 1,
            Journal = journal,
        };
        await WriteRecordAsync(current, cancellationToken).ConfigureAwait(false);
        var copy = Copy(key);
        lock (gate)
        {
            root?.Dispose();
            root = copy;
            // UpdateOpen is not called, and Enrolling or Disabling keeps IsOpen false until
            // CompleteConversionAsync.
            state = direction == VaultStorageState.Encrypting
                ? VaultSecurityState.Enrolling : VaultSecurityState.Disabling;
        }
        changes.Send();
    }

    /// <summary>
    /// Finishes a conversion. A disable that still owes plugin work moves to
    /// <see cref="VaultStorageState.DecryptingPlugins"/>: the fingerprint is
    /// kept and the in-memory root is not cleared, so the remaining decryption
    /// work can still derive its keys.
    /// <para>
    /// Enrollment seals the manifest listing the plugin stores BEFORE the store
    /// record becomes Enrolled.
    /// </para>
    /// </summary>
    internal async Task CompleteConversionAsync(
        IReadOnlyList<string> storeIds,
        bool pluginsPending,
        CancellationToken cancellationToken)
    {
        var current = Record;
        var enroll = current.State == VaultStorageState.Encrypting;
        if (enroll)
        {
            // Needs root to be set, by BeginConversionAsync or Unlock; otherwise this throws
            // VaultLockedException before anything is written.
            var key = DeriveStoreKey(StoreKind.Settings, ManifestStoreId);
            try
            {
                // The manifest carries the generation the record will have after the write below:
                // generation 4 seals a manifest marked 5 and writes a record at 5.
                var payload = JsonSerializer.SerializeToUtf8Bytes(
                    new Manifest(current.Generation + 1, storeIds));
                await AtomicFile.WriteAsync(ManifestPath,
                    Envelope.Seal(key, ManifestAsset, payload),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally { key.Dispose(); }
        }
        // Enroll gives Enrolled and a disable with plugins pending gives DecryptingPlugins, both
        // keeping fingerprint and versions; a plain disable gives Off with fingerprint null and
        // versions 0.
        var keep = enroll || pluginsPending;
        var next = current with
        {
            State = enroll ? VaultStorageState.Enrolled
                : pluginsPending ? VaultStorageState.DecryptingPlugins
                    : VaultStorageState.Off,
            Fingerprint = keep ? current.Fingerprint : null,
            KeyVersion = keep ? current.KeyVersion : 0,
            DerivationVersion = keep ? current.DerivationVersion : 0,
            Generation = current.Generation + 1,
            Journal = null,
            Request = null,
        };
        await WriteRecordAsync(next, cancellationToken).ConfigureAwait(false);
        // The manifest is removed only after the Off or DecryptingPlugins record is stored;
        // File.Delete does not throw when the file is absent.
        if (!enroll) File.Delete(ManifestPath);
        lock (gate)
        {
            // Enrolled storage and a pending plugin decryption still need the
            // root, so it is cleared only once nothing is owed.
            if (!keep)
            {
                root?.Dispose();
                root = null;
            }
            // Unlocked with a retained root lets UpdateOpen complete open if it is still pending.
            state = keep ? VaultSecurityState.Unlocked
                : VaultSecurityState.Off;
            UpdateOpen();
        }
        logger.Information(
            "Vault conversion finished; storage is {VaultState}, generation {Generation}",
            next.State, next.Generation);
        changes.Send();
    }

    /// <summary>
    /// Called once every plugin store the agent asked for has decrypted in
    /// place, so the retained decryption keys are no longer owed and the store
    /// record moves from <see cref="VaultStorageState.DecryptingPlugins"/> to
    /// <see cref="VaultStorageState.Off"/>. The remaining in-memory root is
    /// cleared only here, which is what makes <c>ExportKeyFile</c>
    /// refuse recovery material afterwards.
    /// </summary>
    internal async Task CompletePluginDecryptionAsync(
        CancellationToken cancellationToken)
    {
        var current = Record;
        // Any other record state returns without writing, so a repeated call after completion does
        // nothing.
        if (current.State != VaultStorageState.DecryptingPlugins) return;
        var next = current with
        {
            State = VaultStorageState.Off,
            Fingerprint = null,
            KeyVersion = 0,
            DerivationVersion = 0,
            Request = null,
        };
        // Unlike CompleteConversionAsync, the generation is not incremented here.
        await WriteRecordAsync(next, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            root?.Dispose();
            root = null;
            // Storage is now unencrypted, so the state matches the Off record and IsOpen stays
            // true.
            state = VaultSecurityState.Off;
            UpdateOpen();
        }
        logger.Information(
            "Every subscribing plugin decrypted its data; storage is Off, "
            + "generation {Generation}", next.Generation);
        changes.Send();
    }

    /// <summary>The stores a sealed manifest lists; empty without one.</summary>
    internal IReadOnlyList<string> ReadManifestStores()
    {
        // After a completed disable deleted the manifest, this returns an empty list without
        // needing the root.
        if (!File.Exists(ManifestPath))
            return Array.Empty<string>();
        // With the file present this needs the root and throws VaultLockedException while locked.
        var key = DeriveStoreKey(StoreKind.Settings, ManifestStoreId);
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(
                Envelope.Open(key, ManifestAsset, File.ReadAllBytes(ManifestPath)));
            return manifest!.Stores;
        }
        finally { key.Dispose(); }
    }

    private void CheckManifest(VaultKey key)
    {
        // A missing manifest for an Enrolled record is treated as a key mismatch, so Unlock
        // refuses.
        if (!File.Exists(ManifestPath))
        {
            throw new VaultKeyMismatchException(
                "The encrypted data's manifest is missing. Storage stays locked.");
        }
        // Derived from the candidate key rather than root, so verification works before Unlock
        // stores anything.
        var store = key.DeriveStoreKey(
            Application, StoreKind.Settings, ManifestStoreId);
        try
        {
            // Only whether the envelope opens matters; the decrypted payload is discarded.
            Envelope.Open(store, ManifestAsset,
                File.ReadAllBytes(ManifestPath));
        }
        catch (EncryptionException exception)
        {
            // The encryption failure detail is appended to the mismatch message.
            throw new VaultKeyMismatchException(
                "This key does not open this installation's encrypted data. "
                + exception.Failure);
        }
        finally { store.Dispose(); }
    }

    private void UpdateOpen()
    {
        // Example: state Unlocked with an Enrolled record and no request completes open, while the
        // same record with a Disable request pending does not.
        var operational = state is VaultSecurityState.Off
            or VaultSecurityState.Unlocked;
        var terminal = !record.Request.HasValue && record.State is
            VaultStorageState.Off or VaultStorageState.Enrolled
            or VaultStorageState.DecryptingPlugins;
        // TrySetResult ignores repeated completion, so this can run on every state change.
        if (operational && terminal) open.TrySetResult();
    }

    private async Task WriteRecordAsync(SecurityRecord next,
        CancellationToken cancellationToken)
    {
        // The in-memory record changes only after the file write succeeds, so a failed or canceled
        // write leaves Record unchanged.
        await file.WriteAsync(next, cancellationToken).ConfigureAwait(false);
        lock (gate) record = next;
    }

    private static VaultKey Copy(VaultKey key)
    {
        // The intermediate buffer is zeroed whether copying succeeds or throws.
        var bytes = new byte[VaultKey.Length];
        try
        {
            key.CopyTo(bytes);
            return VaultKey.FromBytes(bytes, key.KeyVersion);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Fingerprints of different lengths compare false, and a null right fingerprint returns false
    /// before any encoding.
    /// </summary>
    private static bool Pkce(string left, string right)
    {
        // Compares the fingerprints in constant time.
        return right is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
    }

    /// <summary>
    /// Serialized as JSON; ReadManifestStores returns only Stores, and Generation is not read back
    /// in this class.
    /// </summary>
    private sealed record Manifest(long Generation, IReadOnlyList<string> Stores);
}
