/*
 * Resolves a persisted connection, checks it with RuntimeInputAdmission and an optional caller
 * validator, and keeps OAuth credentials fresh through the authenticator registered for the
 * connection's transport. When a fresher credential comes back, it is written to the source using
 * the connection's version. Every public and internal operation runs under a lease from one shared
 * LlmOperationLifetime, and the code checks for cancellation or retirement after each await.
 * Renewals of server-rejected credentials run one at a time for each connection id. Disposal
 * retires the lifetime, nulls the source and clears all lookup state.
 */
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using System.Collections.Concurrent;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Composes instance connection metadata with live OAuth authentication and post-admission credential storage.
/// </summary>
public sealed class LlmConnectionAccess : IDisposable, IAsyncDisposable
{
    private ILlmConnectionSource? _connections;
    /// <summary>
    /// Keyed by transport; ToDictionary throws when two authenticators report the same transport.
    /// </summary>
    private readonly Dictionary<LlmTransport, ILlmAuthenticator> _authenticators;
    private readonly LlmOperationLifetime _lifetime = new();
    /// <summary>
    /// Transports whose client implements IIgnoresStoredCredential; RefreshCoreAsync returns their
    /// connections without parsing or refreshing the credential.
    /// </summary>
    private readonly HashSet<LlmTransport> _ignoresStoredCredential;
    /// <summary>
    /// One single-slot semaphore per connection id, compared ordinally; entries are only removed
    /// and disposed on DisposeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _rejectedRenewals = new(StringComparer.Ordinal);
    /// <summary>
    /// Null only after DisposeAsync, so any later access throws ObjectDisposedException.
    /// </summary>
    private ILlmConnectionSource Connections => _connections ?? throw new ObjectDisposedException(nameof(LlmConnectionAccess));
    internal LlmConnectionAccess(ILlmConnectionSource connections, IEnumerable<ILlmAuthenticator> authenticators, IEnumerable<ILlmClient>? clients = null)
    : this(connections, authenticators, clients, null) { }
    internal LlmConnectionAccess(ILlmConnectionSource connections, IEnumerable<ILlmAuthenticator> authenticators, IEnumerable<ILlmClient>? clients, Action? admission)
    {
        _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        ArgumentNullException.ThrowIfNull(authenticators);
        // Each Transport is read through LlmConstructionAdmission.Read with the optional admission
        // callback.
        _authenticators = authenticators.ToDictionary(authenticator => LlmConstructionAdmission.Read(
            admission,
            () => authenticator.Transport));
        // Null clients count as none, so no transport skips credential handling.
        _ignoresStoredCredential = (clients ?? [])
            .Where(client => client is IIgnoresStoredCredential)
            .Select(client => LlmConstructionAdmission.Read(admission, () => client.Transport)).ToHashSet();
    }
    /// <summary>
    /// Returns live transport credentials without persisting an authentication artifact created while delayed.
    /// </summary>
    public Task<LlmConnection> AcquireAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
        => AcquireCoreAsync(connectionId, null, cancellationToken);

    internal Task<LlmConnection> AcquireAsync(
        string connectionId,
        Action<LlmConnection> validate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(validate);
        return AcquireCoreAsync(connectionId, validate, cancellationToken);
    }
    private async Task<LlmConnection> AcquireCoreAsync(
        string connectionId, Action<LlmConnection>? validate, CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        LlmConnection connection = await LlmConnectionResolver.ResolveAsync(
            Connections, connectionId, operation.Token);
        ThrowIfAcquisitionCanceled(operation.Token);
        RuntimeInputAdmission.Validate(connection);
        if (validate is not null)
        {
            // The validator, and everything after it, works on the snapshot rather than the
            // resolved instance.
            connection = EmbeddingRequestData.Snapshot(connection);
            validate(connection);
        }
        ThrowIfAcquisitionCanceled(operation.Token);
        // RefreshCoreAsync validates again and may call validate a second time, on a renewed copy.
        connection = await RefreshCoreAsync(connectionId, connection, validate, null, operation.Token);
        ThrowIfAcquisitionCanceled(operation.Token);
        return connection;
    }

    /// <summary>
    /// Reference identity, not equality; after disposal _connections is null, so this returns false
    /// for any non-null source.
    /// </summary>
    internal bool UsesSource(ILlmConnectionSource source) => ReferenceEquals(source, _connections);

    internal async Task<LlmConnection> RefreshAsync(string connectionId, LlmConnection connection, CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        connection = await RefreshCoreAsync(connectionId, connection, null, null, operation.Token);
        ThrowIfAcquisitionCanceled(operation.Token);
        return connection;
    }

    internal async Task<LlmConnection> RefreshAsync(
        string connectionId,
        LlmConnection connection,
        Action<LlmConnection> validate,
        Action admissionFence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(validate);
        ArgumentNullException.ThrowIfNull(admissionFence);
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        // Checks cancellation before validating, so a retired instance fails fast with
        // OperationCanceledException.
        ThrowIfAcquisitionCanceled(operation.Token);
        RuntimeInputAdmission.Validate(connection);
        connection = EmbeddingRequestData.Snapshot(connection);
        validate(connection);
        ThrowIfAcquisitionCanceled(operation.Token);
        connection = await RefreshCoreAsync(connectionId, connection, validate, admissionFence, operation.Token);
        ThrowIfAcquisitionCanceled(operation.Token);
        return connection;
    }
    internal async Task RenewRejectedAsync(
        string connectionId,
        LlmConnection rejected,
        CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        // The gate makes concurrent renewals for the same id run one after another, so only the
        // first one refreshes.
        SemaphoreSlim gate = _rejectedRenewals.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(operation.Token).ConfigureAwait(false);
        try
        {
            ThrowIfAcquisitionCanceled(operation.Token);
            LlmConnection stored = await LlmConnectionResolver.ResolveAsync(
                Connections, connectionId, operation.Token).ConfigureAwait(false);
            ThrowIfAcquisitionCanceled(operation.Token);
            // Another caller already replaced the rejected credential. Example: two requests
            // rejected with credential A; the first saves B, and the second then reads B, which
            // differs from A, and returns without refreshing.
            if (stored.Credential != rejected.Credential)
                return;
            LlmCredential? credential = LlmCredential.Parse(stored.Credential);
            // Only OAuth credentials whose transport has an OAuthAuthenticatorBase are renewed;
            // every other case returns quietly.
            if (credential?.OAuth is null || !_authenticators.TryGetValue(
                    stored.Transport, out ILlmAuthenticator? authenticator)
                || authenticator is not OAuthAuthenticatorBase oauth)
            {
                return;
            }
            LlmCredential renewed = await oauth.RefreshAsync(
                credential, operation.Token).ConfigureAwait(false);
            ThrowIfAcquisitionCanceled(operation.Token);
            RuntimeInputAdmission.ValidateCredential(stored.Transport, renewed);
            // Passes the version read together with the stored credential, not the version of the
            // rejected connection.
            await Connections.SaveCredentialAsync(
                connectionId, renewed.Serialize(), stored.Version, operation.Token).ConfigureAwait(false);
            ThrowIfAcquisitionCanceled(operation.Token);
        }
        finally
        {
            // Released in finally so a failed or canceled renewal does not block later renewals
            // for this id.
            gate.Release();
        }
    }
    private async Task<LlmConnection> RefreshCoreAsync(
        string connectionId,
        LlmConnection connection,
        Action<LlmConnection>? validate,
        Action? admissionFence,
        CancellationToken cancellationToken)
    {
        ThrowIfAcquisitionCanceled(cancellationToken);
        RuntimeInputAdmission.Validate(connection);
        if (_ignoresStoredCredential.Contains(connection.Transport))
        {
            validate?.Invoke(connection);
            return connection;
        }
        LlmCredential? credential = LlmCredential.Parse(connection.Credential);
        // A non-OAuth or unparsable credential, or a transport without an authenticator, is
        // validated and returned unchanged.
        if (credential?.OAuth is null || !_authenticators.TryGetValue(
                connection.Transport, out ILlmAuthenticator? authenticator))
        {
            validate?.Invoke(connection);
            return connection;
        }

        LlmCredential current = await authenticator.EnsureFreshAsync(
            credential, cancellationToken);
        ThrowIfAcquisitionCanceled(cancellationToken);
        // Mutation may have rejected admission while authentication was delayed.
        // The retained accepted credential remains valid; admitting the extra
        // authentication artifact would teardown only permitted destinations.
        admissionFence?.Invoke();
        RuntimeInputAdmission.ValidateCredential(connection.Transport, current);
        // When EnsureFreshAsync yields a credential equal to the parsed one, nothing is saved and
        // the original connection is returned.
        if (current == credential)
        {
            validate?.Invoke(connection);
            return connection;
        }
        string serialized = current.Serialize();
        // The with-expression copies the connection and replaces only the credential string.
        LlmConnection renewed = connection with { Credential = serialized };
        // Validation runs before the save, so a candidate the validator rejects is never
        // persisted.
        validate?.Invoke(renewed);
        ThrowIfAcquisitionCanceled(cancellationToken);
        // Saves with the version of the connection passed in; a refreshed credential is only
        // returned after this save completes.
        await Connections.SaveCredentialAsync(
            connectionId, serialized, connection.Version, cancellationToken);
        ThrowIfAcquisitionCanceled(cancellationToken);
        return renewed;
    }
    /// <summary>
    /// Checks the caller's token first, then retirement, turning the lifetime's
    /// ObjectDisposedException into OperationCanceledException so callers handle both the same way.
    /// </summary>
    private void ThrowIfAcquisitionCanceled(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            _lifetime.ThrowIfStopping();
        }
        catch (ObjectDisposedException exception)
        {
            throw new OperationCanceledException(
                "Credential acquisition was canceled by retirement.", exception, token);
        }
    }
    /// <summary>
    /// The cleanup callback runs through RetireAsync; it disposes every renewal semaphore before
    /// clearing the map.
    /// </summary>
    public ValueTask DisposeAsync() => new(_lifetime.RetireAsync(() =>
    {
        _connections = null;
        _authenticators.Clear();
        _ignoresStoredCredential.Clear();
        foreach (SemaphoreSlim gate in _rejectedRenewals.Values)
            gate.Dispose();
        _rejectedRenewals.Clear();
        return Task.CompletedTask;
    }));
    /// <summary>
    /// Blocks the calling thread until asynchronous retirement completes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
