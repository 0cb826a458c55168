using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using SecureStore;
using System.Text.Json;
using LlmAccountUsageSnapshot = Taldenix.Agent.Sdk.Inference.LlmAccountUsageSnapshot;
using LlmCapabilityOverrides = Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>The host's file-backed LLM connection source.</summary>
/// <remarks>
/// Credentials travel through the host's <see cref="ICredentialStore"/>, under
/// <c>connection/{id}</c>. An absent name means no credential.
/// </remarks>
public sealed class FileLlmConnectionSource : ILlmConnectionSource, ILlmLearnedLimitStore, IDisposable
{
    private readonly ConnectionStore store;
    private readonly ICredentialStore credentials;
    private readonly TimeProvider time;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ChangeFeed<string> configurationChanges;

    public FileLlmConnectionSource(ConnectionStore store, ICredentialStore credentials, TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.credentials = credentials;
        time = timeProvider ?? TimeProvider.System;
        configurationChanges = new("ConfigurationChanged", nameof(FileLlmConnectionSource), Serilog.Log.Logger);
    }

    private static Serilog.ILogger Logger => Serilog.Log.ForContext<FileLlmConnectionSource>();

    /// <summary>Raises only for changes Taldenix makes through its own connection API.</summary>
    /// <remarks>The changed id is the payload, like the other host-owned providers.</remarks>
    internal async ValueTask<IPluginRegistration> SubscribeConfigurationAsync(
        Func<string, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await configurationChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    public Task<IReadOnlyList<StoredConnection>> ListAsync(CancellationToken cancellationToken = default) =>
        store.ReadAsync(cancellationToken);

    public Task<IReadOnlyList<UnknownConnection>> ListUnknownAsync(CancellationToken cancellationToken = default) =>
        store.ReadUnknownAsync(cancellationToken);

    public async Task<LlmConnection?> GetConnectionAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        var connections = await store.ReadAsync(cancellationToken).ConfigureAwait(false);
        var stored = connections.FirstOrDefault(connection => connection.Id == connectionId);
        // An engine-backed entry is not an LLM connection. It is treated as absent here, the same
        // as an unknown id.
        if (stored is null || stored.TensorEngine is not null) return null;
        var credential = await ReadCredentialAsync(CredentialName(connectionId), cancellationToken).ConfigureAwait(false);
        // Missing per-model overrides and learned limits come back as empty ordinal dictionaries,
        // never null.
        return new()
        {
            Version = stored.Version,
            Transport = stored.Transport,
            Endpoint = stored.Endpoint,
            Credential = credential,
            Vertex = stored.Vertex,
            Xai = stored.Xai,
            Azure = stored.Azure,
            Acp = stored.Acp,
            Copilot = stored.Copilot,
            ChatCompletions = stored.ChatCompletions,
            CapabilityOverrides = stored.CapabilityOverrides,
            ModelCapabilityOverrides = stored.ModelCapabilityOverrides
                ?? new Dictionary<string, LlmCapabilityOverrides>(StringComparer.Ordinal),
            LearnedContextLimits = stored.LearnedContextLimits
                ?? new Dictionary<string, long>(StringComparer.Ordinal),
        };
    }

    /// <summary>Replaces a connection's raw credential entirely.</summary>
    /// <remarks>Checks the expected version, writes the metadata with a new version,
    /// then writes the raw credential.</remarks>
    public async Task SaveCredentialAsync(
        string connectionId,
        string credentialJson,
        string expectedVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedVersion);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await FindAsync(connectionId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"Connection '{connectionId}' no longer exists.");

            if (existing.Connection.Version != expectedVersion)
            {
                throw new InvalidOperationException(
                    $"Connection '{connectionId}' changed while its credential was being saved.");
            }

            // A manually saved credential is an edit like any other: an adapter that
            // remembered a refusal for the old account must not keep presenting it.
            await store.SetAsync(
                existing.Connection with
                {
                    Version = NewVersion(),
                    RememberedAccountUsage = null,
                },
                cancellationToken).ConfigureAwait(false);
            await WriteCredentialAsync(CredentialName(connectionId), credentialJson, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
            // The change is announced from finally, so listeners hear of it even when the version
            // check or the credential write threw. The gate is released first, which lets a
            // listener that reads back through this source avoid waiting on it.
            await configurationChanges.SendAsync(connectionId).ConfigureAwait(false);
        }
    }

    /// <summary>Applies one validated setup attempt: settings, credential, name uniqueness, and worker capacity.</summary>
    /// <remarks>
    /// <para>
    /// Settings and credential travel through the host's existing file descriptor and
    /// <see cref="ICredentialStore"/>.
    /// </para>
    /// <para>
    /// Settings are restored when the new credential cannot be written, so persistence
    /// failures return <see cref="SetupCommitState.Failed"/> rather than leaving
    /// a half-applied configuration.
    /// </para>
    /// </remarks>
    public async Task<SetupCommitResult> CommitSetupAsync(
        LlmSetupChanges changes,
        string displayName,
        string providerId,
        int maximumConcurrentWorkers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        changes.Identity.Validate();
        if (maximumConcurrentWorkers < 1)
        {
            return new(SetupCommitState.Invalid, Issues:
            [
                new("invalid-worker-limit", "Max background workers must be a positive whole number.")
            ]);
        }
        var connection = changes.Configuration.Connection;
        // Any additional header or provider option rejects the whole setup, because
        // StoredConnection has nowhere to keep them. Accepting them would silently drop them.
        if (connection.AdditionalHeaders.Count > 0 || connection.ProviderOptions.Count > 0)
        {
            return new(SetupCommitState.Invalid, Issues:
            [
                new("unsupported-configuration", "Taldenix does not store additional headers or provider options.")
            ]);
        }

        return await CommitAsync(
            changes.Identity,
            displayName,
            VaultEdit(changes.Credential),
            (id, version, current) => new()
            {
                Id = id,
                DisplayName = displayName.Trim(),
                ProviderId = providerId,
                Transport = connection.Transport,
                Endpoint = connection.Endpoint,
                CapabilityOverrides = connection.CapabilityOverrides,
                ModelCapabilityOverrides = connection.ModelCapabilityOverrides.Count > 0
                    ? connection.ModelCapabilityOverrides
                    : null,
                LearnedContextLimits = current?.LearnedContextLimits,
                LearnedContextLimitTimes = current?.LearnedContextLimitTimes,
                Vertex = connection.Vertex,
                Xai = connection.Xai,
                Azure = connection.Azure,
                Acp = connection.Acp,
                Copilot = connection.Copilot,
                ChatCompletions = connection.ChatCompletions,
                ModelId = changes.Configuration.ModelId,
                MaximumConcurrentWorkers = maximumConcurrentWorkers,
                Version = version,
            },
            cancellationToken).ConfigureAwait(false);
    }

    // Only Replace's body reaches the vault. An empty body — no key, no OAuth material —
    // reads back as no credential at all and is folded to Clear rather than stored.
    private static SetupSecretEdit VaultEdit(SetupSecretEdit edit) => edit.Kind switch
    {
        SetupSecretEditKind.Replace when
            LlmCredential.Parse(edit.Value) is { } credential
            && string.IsNullOrEmpty(credential.ApiKey)
            && credential.OAuth is null
            && credential.Aws is null
            && credential.Google is null
            && credential.SecretHeaders.Count == 0
                => SetupSecretEdit.Clear,
        _ => edit,
    };

    /// <summary>Stores a tensor-library engine and the connection that routes to it, leaving the credential untouched.</summary>
    public Task<SetupCommitResult> CommitEngineAsync(
        SetupConfigurationIdentity identity,
        string displayName,
        string implementationId,
        TensorEngineRecord engine,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(implementationId);
        ArgumentNullException.ThrowIfNull(engine);
        identity.Validate();

        return CommitAsync(
            identity,
            displayName,
            SetupSecretEdit.Keep,
            (id, version, _) => new()
            {
                Id = id,
                DisplayName = displayName.Trim(),
                ProviderId = "tensor-engine",
                Transport = LlmTransport.SelfHost,
                Endpoint = implementationId,
                TensorEngine = engine,
                Version = version,
            },
            cancellationToken);
    }

    private async Task<SetupCommitResult> CommitAsync(
        SetupConfigurationIdentity identity,
        string displayName,
        SetupSecretEdit credential,
        Func<string, string, StoredConnection?, StoredConnection> build,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only a cancellation while waiting for the gate becomes Cancelled. Once the gate is
            // held, the storage calls that take no token run to completion.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new(SetupCommitState.Cancelled);
        }
        try
        {
            var id = identity.Id;
            // Raw entries are read, not just recognised connections, so an id held by an entry
            // this code cannot parse still counts as taken. It also means a duplicate-name check
            // never sees such an entry.
            var entries = await store.ReadEntriesAsync().ConfigureAwait(false);
            var connections = entries.Where(entry => entry.Connection is not null)
                .Select(entry => entry.Connection!).ToList();
            var existing = entries.FirstOrDefault(entry => entry.Key == id);
            var exists = identity.Intent is SetupChangeIntent.Edit;
            // Edit passes only when the entry exists and still carries the version the edit
            // started from. Create passes only when no entry, recognised or not, already holds the
            // id. Any other case is a conflict, and nothing has been written yet.
            if (exists
                ? existing?.Connection?.Version != identity.ExpectedVersion
                : existing is not null)
            {
                // Create expects the id to be unclaimed; Edit expects the version it
                // started from — recognised or not — and refuses to claim an id that a
                // newer binary or another profile created underneath it.
                return new(SetupCommitState.Conflict, Issues:
                [
                    new(
                        "version-conflict",
                        exists
                            ? $"Connection '{id}' changed or was removed after this edit started."
                            : $"Connection '{id}' already exists.")
                ]);
            }

            // Only other ids are checked, so renaming a connection to a case or whitespace variant
            // of its own name passes. For example, " Work " and "work" clash for different ids.
            if (connections.FirstOrDefault(connection =>
                    connection.Id != id && SameName(connection.DisplayName, displayName)) is { } duplicate)
            {
                return new(SetupCommitState.Invalid, Issues:
                [
                    new("duplicate-name", $"The name '{displayName.Trim()}' is already used by connection '{duplicate.Id}'. Choose another name.")
                ]);
            }

            // A fresh version is issued on every commit, even when nothing else changed.
            var stored = build(id, NewVersion(), existing?.Connection);
            // Account usage a stored snapshot refused the selection with outlives
            // restarts — but only while the account it was refused for still
            // authenticates. A new account wearing an old entry must be asked, so the
            // snapshot travels only where every shape the host reads from the account
            // is unchanged and the credential is kept; a replaced or cleared credential drops it.
            var remembered = credential.Kind == SetupSecretEditKind.Keep
                && existing?.Connection is { } previous
                && SameQuotaAccount(previous, stored)
                    ? previous.RememberedAccountUsage
                    : null;
            stored = stored with { RememberedAccountUsage = remembered };
            await store.SetAsync(stored).ConfigureAwait(false);
            try
            {
                switch (credential.Kind)
                {
                    case SetupSecretEditKind.Replace:
                        // CancellationToken.None is passed once the settings are saved. A
                        // cancellation arriving between the two writes would otherwise leave new
                        // settings beside the old credential.
                        await WriteCredentialAsync(CredentialName(id), credential.Value, CancellationToken.None).ConfigureAwait(false);
                        break;
                    case SetupSecretEditKind.Clear:
                        await DeleteCredentialAsync(CredentialName(id), CancellationToken.None).ConfigureAwait(false);
                        break;
                }
                return new(SetupCommitState.Committed, stored.Version);
            }
            catch (Exception ex)
            {
                // The credential write failed after the settings were already saved. Undo
                // the settings write so the user is not left with a partially committed
                // configuration that a later successful save could silently ratify.
                Logger.Error(
                    "Connection credential write failed during commit {Cause}; the definition is restored",
                    ExceptionLogText.Cause(ex));
                // The rollback mirrors the two cases. A created entry is removed outright, and an
                // edited one is put back exactly as it was read, with its old version. An edit
                // that started from that version can therefore still commit afterwards.
                if (existing is null)
                {
                    await store.RemoveAsync(id).ConfigureAwait(false);
                }
                else
                {
                    await store.SetAsync(existing.Connection!).ConfigureAwait(false);
                }
                return new(SetupCommitState.Failed, Issues:
                [
                    new("credential-failed", ConnectionStorageException.Save(ex).Message)
                ]);
            }
        }
        catch (ConnectionStorageException ex)
        {
            return new(SetupCommitState.Failed, Issues:
            [
                new("write-failed", ex.Message)
            ]);
        }
        finally
        {
            gate.Release();
            // As in the other mutators, the change is sent after release, on every exit. That
            // includes Conflict, Rejected and Cancelled-free failures, and a listener must
            // tolerate notifications where nothing changed.
            await configurationChanges.SendAsync(identity.Id).ConfigureAwait(false);
        }
    }

    internal static bool SameName(string first, string second) =>
        string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns <paramref name="name"/>, or the first <c>"name N"</c> not already used by a definition.</summary>
    /// <remarks>Comparison ignores case and surrounding whitespace, the way the change is refused.</remarks>
    public async Task<string> FreeNameAsync(string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var connections = await store.ReadAsync(cancellationToken).ConfigureAwait(false);
        var candidate = name;
        // Suffixes start at 2. If "Main" and "main 2" are taken, the result is "Main 3". The
        // suffix is appended to the name as given, untrimmed.
        for (var suffix = 2; connections.Any(connection => SameName(connection.DisplayName, candidate)); suffix++)
        {
            candidate = $"{name} {suffix}";
        }
        return candidate;
    }

    /// <summary>Removes the connection's raw credential only.</summary>
    public async Task SignOutAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An entry that is unknown or missing gets no metadata update, but its credential name
            // is still deleted below.
            if (await FindAsync(connectionId, cancellationToken).ConfigureAwait(false) is { Connection: { } connection } entry)
            {
                // Forgetting a credential makes account usage a statement about an
                // account nothing authenticates as any more: drop it rather than let a
                // future sign-in inherit someone else's standing.
                await store.SetAsync(
                    connection with
                    {
                        Version = NewVersion(),
                        RememberedAccountUsage = null,
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            await DeleteCredentialAsync(CredentialName(connectionId), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
            await configurationChanges.SendAsync(connectionId).ConfigureAwait(false);
        }
    }

    /// <summary>Deletes one connection together with its raw credential.</summary>
    public async Task RemoveAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The raw credential is deleted alongside the record — an orphaned
            // raw credential would resurface the connection the user just
            // removed if it were ever recreated with the same id.
            await DeleteCredentialAsync(CredentialName(connectionId), cancellationToken).ConfigureAwait(false);
            // A missing record is not an error. Calling RemoveAsync twice deletes the credential
            // twice and still notifies.
            if (await FindAsync(connectionId, cancellationToken).ConfigureAwait(false) is not null)
            {
                await store.RemoveAsync(connectionId, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
            await configurationChanges.SendAsync(connectionId).ConfigureAwait(false);
        }
    }

    /// <summary>Persists one learned input-token ceiling against the connection's model.</summary>
    public async Task SaveContextLimitAsync(
        string connectionId,
        string modelId,
        long tokens,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A connection removed while its limit was being learned is skipped silently, so the
            // figure is dropped rather than recreating an entry.
            if (await FindAsync(connectionId, cancellationToken).ConfigureAwait(false) is not { Connection: { } connection })
            {
                return;
            }
            // The dictionary is copied and rebuilt with ordinal keys, so a stored map with any
            // comparer ends up case-sensitive. The same key is overwritten, never duplicated.
            var limits = new Dictionary<string, long>(
                connection.LearnedContextLimits ?? new Dictionary<string, long>(),
                StringComparer.Ordinal)
            {
                [modelId] = tokens,
            };
            // Stamped with when the ceiling was learned, not when it is read: re-learning
            // a goodwill figure must be able to move a limit down as well as up, and a
            // timestamp only earns that if it records when the evidence arrived.
            var times = new Dictionary<string, DateTimeOffset>(
                connection.LearnedContextLimitTimes ?? new Dictionary<string, DateTimeOffset>(),
                StringComparer.Ordinal)
            {
                [modelId] = time.GetUtcNow(),
            };
            // The version is left unchanged on purpose. Learning a limit is not a user edit, so it
            // must not make a pending Edit or account-usage save conflict.
            await store.SetAsync(connection with
            {
                LearnedContextLimits = limits,
                LearnedContextLimitTimes = times,
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Persists one observed account-room snapshot against the connection it was read for.</summary>
    /// <remarks>
    /// <para>
    /// The write is version-conditional and aimed at the entry as it stands *now*,
    /// under the gate, never at a copy taken when the request was issued: the caller
    /// may have spent minutes reading the account, during which the connection's
    /// credential — and with it this very snapshot — may have been replaced (a fresh
    /// sign-in, a delete-and-recreate). Memory captured against the old account must
    /// not land on the new one, and that is a comparison of two versions, not of two
    /// ids.
    /// </para>
    /// <para>
    /// Returns <c>false</c> when no record was stored: there is nothing to remember a
    /// snapshot against once the connection is gone, or once it has moved to another
    /// version. Callers decide what a stale observation means — the log is the usual
    /// answer — and must not treat "not stored" as an error.
    /// </para>
    /// </remarks>
    internal async Task<bool> SaveAccountUsageAsync(
        string connectionId,
        string expectedVersion,
        LlmAccountUsageSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedVersion);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The version is compared under the gate. A sign-in, credential save or recreate in
            // the meantime produces a new version, so a snapshot read for the old account is
            // refused.
            if (await FindAsync(connectionId, cancellationToken).ConfigureAwait(false) is not { Connection: { } connection }
                || connection.Version != expectedVersion)
            {
                return false;
            }
            // The version is not bumped either, so a second snapshot for the same version can
            // still be stored later.
            await store.SetAsync(connection with { RememberedAccountUsage = snapshot }, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>True when both entries address the same account.</summary>
    /// <remarks>
    /// Only the fields that change the account an endpoint addresses are compared.
    /// Excluded on purpose: the id, the display name, the version, the model, capability
    /// overrides, learned limits, worker capacity and the remembered usage itself.
    /// The credential is not compared; callers check that it was kept.
    /// </remarks>
    private static bool SameQuotaAccount(StoredConnection current, StoredConnection next) =>
        JsonElement.DeepEquals(Account(current), Account(next));

    /// <summary>
    /// Identity fields are blanked to empty strings, and all unlisted fields take their defaults.
    /// Two entries then differ only where an account-addressing field differs. A field added to
    /// StoredConnection that changes the account must be copied here, or it will be ignored.
    /// </summary>
    private static JsonElement Account(StoredConnection connection) =>
        JsonSerializer.SerializeToElement(
            new StoredConnection
            {
                Id = string.Empty,
                DisplayName = string.Empty,
                Version = string.Empty,
                ProviderId = connection.ProviderId,
                Transport = connection.Transport,
                Endpoint = connection.Endpoint,
                Vertex = connection.Vertex,
                Xai = connection.Xai,
                Azure = connection.Azure,
                Acp = connection.Acp,
                Copilot = connection.Copilot,
                ChatCompletions = connection.ChatCompletions,
                TensorEngine = connection.TensorEngine,
            },
            ConnectionJson.Default.StoredConnection);

    private async Task<ConnectionEntry?> FindAsync(string connectionId, CancellationToken cancellationToken)
    {
        IReadOnlyList<ConnectionEntry> entries = await store.ReadEntriesAsync(cancellationToken).ConfigureAwait(false);
        return entries.FirstOrDefault(entry => entry.Connection?.Id == connectionId);
    }

    /// <summary>
    /// This gives 32 hex digits without dashes. It is compared only for equality, never ordered.
    /// </summary>
    public static string NewVersion() => Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        gate.Dispose();
    }

    /// <summary>Reads one credential, wrapping a store failure so callers see a single exception shape.</summary>
    private async ValueTask<string?> ReadCredentialAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            return await credentials.GetAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw ConnectionStorageException.Load(ex);
        }
    }

    /// <summary>Writes one credential, wrapping a store failure so callers see a single exception shape.</summary>
    private async ValueTask WriteCredentialAsync(string name, string value, CancellationToken cancellationToken)
    {
        try
        {
            await credentials.SetAsync(name, value, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw ConnectionStorageException.Save(ex);
        }
    }

    /// <summary>Removes one credential, wrapping a store failure so callers see a single exception shape.</summary>
    private async ValueTask DeleteCredentialAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            await credentials.DeleteAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw ConnectionStorageException.Delete(ex);
        }
    }

    /// <summary>
    /// The credential store name for a connection — <c>connection/{id}</c>.
    /// </summary>
    private static string CredentialName(string connectionId) => $"connection/{connectionId}";
}
