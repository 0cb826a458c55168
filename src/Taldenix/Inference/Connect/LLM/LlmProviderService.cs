/*
 * Routes LLM work to one registered client per transport, chosen by the transport of a stored
 * connection. Most operations take a lease from _lifetime, resolve and validate the connection,
 * often refresh its credential through ConnectionAccess, and then call the matching client.
 * Between steps, ThrowIfOperationCanceled checks both the caller's token and the lifetime.
 * Streaming reserves an account-usage observation and may admit an explicit context-cache
 * reference through _cacheBindings before it reads the provider stream. Cache create, get, list,
 * update and delete reach this class through BoundContextCache and share one pattern on
 * _cacheBindings: begin a sequence, select, capture, fence, then admit. Disposal runs once: it
 * retires the lifetime and any owned helpers concurrently, then clears the lookups.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Implements ILlmTextTokenizer through TokenizeAsync. Both Dispose and DisposeAsync funnel into
/// one shared retirement task, so disposing twice, or once synchronously and once asynchronously,
/// does not retire twice.
/// </summary>
public sealed class LlmProviderService : ILlmTextTokenizer, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Every operation enters this lifetime, which hands out a lease and its token.
    /// ThrowIfOperationCanceled also asks it whether retirement has begun, and RetireAsync retires
    /// it.
    /// </summary>
    private readonly LlmOperationLifetime _lifetime = new();
    /// <summary>
    /// Guards the creation of _disposal so that concurrent DisposeAsync calls all receive the same
    /// retirement task.
    /// </summary>
    private readonly Lock _disposeGate = new();
    /// <summary>
    /// Shared by all context-cache operations and by streaming admission. WithContextCache also
    /// places it on connections. It is cleared in the finally block of RetireAsync.
    /// </summary>
    private readonly GeminiCacheBindings _cacheBindings = new();
    /// <summary>
    /// CaptureCacheCleanupAsync records every exception that escapes a context-cache operation
    /// here. Its ReleaseAsync is handed to the lifetime when the service retires.
    /// </summary>
    private readonly LlmCleanupOutcomes _cleanupOutcomes = new();
    /// <summary>
    /// Nullable only so that retirement can drop it. Read it through the Connections property,
    /// which throws ObjectDisposedException after RetireAsync has set it to null.
    /// </summary>
    private ILlmConnectionSource? _connections;
    /// <summary>
    /// Keyed by transport. The constructor rejects duplicate transports and duplicate provider ids
    /// before building this map, so each transport maps to exactly one client.
    /// </summary>
    private readonly Dictionary<LlmTransport, ILlmClient> _clients;
    /// <summary>
    /// Holds the subset of registered clients that also implement ILlmAccountUsageClient.
    /// GetAccountUsageAsync falls back to observed usage for transports missing from this map.
    /// </summary>
    private readonly Dictionary<LlmTransport, ILlmAccountUsageClient> _accountUsageClients;
    private readonly Dictionary<LlmTransport, ILlmAuthenticator> _authenticators;
    private readonly Dictionary<LlmTransport, ILlmSetupEnvironment> _setupEnvironments;
    private readonly LlmModelListCache _modelLists;
    /// <summary>
    /// True only when the constructor created the model-list cache itself. Only then does
    /// RetireAsync dispose it, so a cache passed in by the caller is left alone.
    /// </summary>
    private readonly bool _ownsModelLists;
    private readonly LlmAccountUsageObservations _observations;
    /// <summary>
    /// True only when the observations object was created here. RetireAsync disposes it only in
    /// that case.
    /// </summary>
    private readonly bool _ownsObservations;
    private LlmConnectionAccess? _connectionAccess;
    /// <summary>
    /// True only when the constructor built the connection access. RetireAsync disposes it only in
    /// that case.
    /// </summary>
    private readonly bool _ownsConnectionAccess;
    /// <summary>
    /// The single retirement task. DisposeAsync assigns it at most once while holding _disposeGate,
    /// and every later caller awaits the same task.
    /// </summary>
    private Task? _disposal;

    // Adapt and verify a copied connection snapshot against one atomic admission envelope.
    private async Task<(ILlmContextCacheOperation Operation, LlmConnection Connection, GeminiCacheBindings.Admission Admission)> ResolveContextCacheAsync(
        string connectionId,
        CancellationToken token,
        LlmExplicitCacheReference? reference = null,
        LlmContextCacheCreate? create = null)
    {
        // The sequence is started before the connection is read. The binding selected and captured
        // further down is therefore tied to an operation that began before resolution.
        long sequence = _cacheBindings.BeginOperation();
        // Every later step, including adapter validation and preparation, works on the result of
        // EmbeddingRequestData.Snapshot rather than on the object returned by the resolver.
        LlmConnection connection = EmbeddingRequestData.Snapshot(await ResolveConnectionAsync(connectionId, token).ConfigureAwait(false));
        ThrowIfOperationCanceled(token);
        // Only clients that implement ILlmContextCacheAdapter support explicit caches. For any
        // other client this throws NotSupportedException before any validation runs.
        if (ClientFor(connection.Transport) is not ILlmContextCacheAdapter cacheAdapter)
        {
            throw new NotSupportedException("No explicit context cache adapter is implemented.");
        }

        // Validation runs in a fixed order: first the connection, then the reference, then the
        // create request. Null arguments are skipped, so a list call validates the connection
        // only.
        cacheAdapter.ValidateCacheConnection(connection);
        if (reference is not null)
        {
            cacheAdapter.ValidateCacheReference(connection, reference);
        }
        if (create is not null)
        {
            cacheAdapter.ValidateCacheCreate(connection, create);
        }
        // Preparation receives ThrowIfOperationCanceled as a callback, so the adapter can check
        // for caller cancellation and retirement at its own checkpoints.
        ILlmContextCacheOperation operation = await cacheAdapter.PrepareCacheOperationAsync(
            connection, ThrowIfOperationCanceled, token).ConfigureAwait(false);
        ThrowIfOperationCanceled(token);
        // The operation's connection is carried forward rather than the snapshot, tagged with the
        // operation itself so that later stages can reach it.
        connection = operation.Connection with { CacheOperation = operation };
        // Select and Capture use the same sequence from the start of this method. The admission
        // they return is the envelope that every later fence checks.
        GeminiCacheBindings.Binding binding = _cacheBindings.Select(connectionId, connection, sequence);
        GeminiCacheBindings.Admission admission = _cacheBindings.Capture(binding, connection, sequence);
        return (operation, connection, admission);
    }

    /// <summary>
    /// Checks the token and the lifetime on both sides of the binding check. A cancellation or
    /// retirement that arrives while the check runs is still raised before the caller continues.
    /// </summary>
    private void CheckContextCache(GeminiCacheBindings.Admission admission, CancellationToken token)
    {
        ThrowIfOperationCanceled(token);
        _cacheBindings.Check(admission);
        ThrowIfOperationCanceled(token);
    }

    /// <summary>
    /// Records each exception thrown by the action, including cancellations and the wrapped cache
    /// exceptions, then rethrows it with throw so the original stack trace is kept.
    /// </summary>
    private async Task<T> CaptureCacheCleanupAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _cleanupOutcomes.Record(ex);
            throw;
        }
    }

    private async Task<LlmContextCache> CreateContextCacheAsync(
        string connectionId, LlmContextCacheCreate request, CancellationToken token)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(token);
        // From here on only the lease's token is used, so every check and remote call below
        // follows the lease rather than the raw caller token.
        token = operation.Token;
        return await CaptureCacheCleanupAsync(async () =>
        {
            // The request is snapshotted against the current UTC time before the connection is
            // resolved. Validation and the remote create both see this snapshot.
            request = GoogleCacheData.Snapshot(request, DateTimeOffset.UtcNow);
            var selected = await ResolveContextCacheAsync(
                connectionId, token, create: request).ConfigureAwait(false);
            // The operation can call this fence with its own token at any point. It checks the
            // captured admission through CheckContextCache.
            void Fence(CancellationToken current) => CheckContextCache(selected.Admission, current);
            // The remote create completes before admission. Exceptions from this call are outside
            // the try block below and propagate unwrapped, whereas failures after it carry the
            // created cache.
            LlmContextCache created = await selected.Operation.CreateAsync(
                request, selected.Admission, Fence, token).ConfigureAwait(false);
            try
            {
                // Admission is fenced before and after. A binding change or cancellation that
                // occurs after the remote cache exists therefore ends in one of the wrapping
                // exceptions below.
                CheckContextCache(selected.Admission, token);
                _cacheBindings.Admit(selected.Admission, created, () => ThrowIfOperationCanceled(token), false);
                CheckContextCache(selected.Admission, token);
                return created;
            }
            catch (OperationCanceledException ex)
            {
                throw new LlmContextCacheCreateCancelledException(
                    request.Correlation, token, ex, null, created);
            }
            catch (InvalidOperationException ex)
            {
                throw new LlmContextCacheCreateUncertainException(request.Correlation, ex, null, created);
            }
        }).ConfigureAwait(false);
    }

    private async Task<LlmContextCache> GetContextCacheAsync(
        string connectionId, LlmExplicitCacheReference reference, CancellationToken token)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(token);
        token = operation.Token;
        return await CaptureCacheCleanupAsync(async () =>
        {
            // The null check runs inside the capture wrapper, so an ArgumentNullException here is
            // also recorded in _cleanupOutcomes.
            ArgumentNullException.ThrowIfNull(reference);
            var selected = await ResolveContextCacheAsync(
                connectionId, token, reference).ConfigureAwait(false);
            void Fence(CancellationToken current) => CheckContextCache(selected.Admission, current);
            // The fetched cache is admitted into the bindings only after the post-call fence
            // passes, and it is fenced once more before it is returned.
            LlmContextCache result = await selected.Operation.GetAsync(reference, selected.Admission, Fence, token).ConfigureAwait(false);
            CheckContextCache(selected.Admission, token);
            _cacheBindings.Admit(selected.Admission, result, () => ThrowIfOperationCanceled(token), false);
            CheckContextCache(selected.Admission, token);
            return result;
        }).ConfigureAwait(false);
    }

    private async Task<LlmContextCachePage> ListContextCachesAsync(
        string connectionId, LlmContextCacheList request, CancellationToken token)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(token);
        token = operation.Token;
        return await CaptureCacheCleanupAsync(async () =>
        {
            // The page request is validated before any connection is resolved. No reference or
            // create request is passed, so only the connection itself is validated.
            GoogleCacheData.ValidatePage(request);
            var selected = await ResolveContextCacheAsync(connectionId, token).ConfigureAwait(false);
            void Fence(CancellationToken current) => CheckContextCache(selected.Admission, current);
            // Listing admits nothing into the bindings; the page is only fenced before it is
            // returned.
            LlmContextCachePage page = await selected.Operation.ListAsync(request, selected.Admission, Fence, token).ConfigureAwait(false);
            CheckContextCache(selected.Admission, token);
            return page;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The cast assumes the client is a cache adapter. Both callers reach this point only after
    /// confirming that, and any other client would raise InvalidCastException. A fresh admission is
    /// captured on the caller's sequence and then narrowed to the reference.
    /// </summary>
    private GeminiCacheBindings.Admission AdmitContextCacheReference(string connectionId, LlmConnection connection, LlmExplicitCacheReference reference, long sequence, bool allowDeleted, CancellationToken token)
    {
        ((ILlmContextCacheAdapter)ClientFor(connection.Transport)).ValidateCacheReference(connection, reference);
        GeminiCacheBindings.Binding binding = _cacheBindings.Select(connectionId, connection, sequence);
        GeminiCacheBindings.Admission admission = _cacheBindings.Capture(binding, connection, sequence);
        // SelectReference returns the envelope that later code must use. The callers switch to
        // admission.Reference and stop using their own reference argument.
        admission = _cacheBindings.SelectReference(admission, reference, allowDeleted);
        CheckContextCache(admission, token);
        return admission;
    }

    private async Task<LlmContextCache> UpdateContextCacheAsync(
        string connectionId, LlmExplicitCacheReference reference,
        DateTimeOffset expiry, CancellationToken token)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(token);
        token = operation.Token;
        return await CaptureCacheCleanupAsync(async () =>
        {
        ArgumentNullException.ThrowIfNull(reference);
        // The expiry must be strictly later than the clock reading. For example, an expiry one
        // second ahead passes, while one equal to or before UtcNow throws
        // ArgumentOutOfRangeException before any connection is resolved.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(expiry, DateTimeOffset.UtcNow, nameof(expiry));
        var selected = await ResolveContextCacheAsync(
            connectionId, token, reference).ConfigureAwait(false);
        // Reuses the first admission's Sequence, so the reference-specific admission belongs to
        // the same operation as the one captured during resolution.
        GeminiCacheBindings.Admission admission = AdmitContextCacheReference(
            connectionId, selected.Connection, reference, selected.Admission.Sequence,
            false, token);
        // Set only after the remote update returns. The second catch filter uses it to tell a
        // failure after a completed update from one that happened before it.
        LlmContextCache? observed = null;
        try
        {
            void Fence(CancellationToken current) => CheckContextCache(admission, current);
            LlmContextCache result = await selected.Operation.UpdateExpiryAsync(
                admission.Reference, expiry, admission, Fence, token).ConfigureAwait(false);
            observed = result;
            CheckContextCache(admission, token);
            // ChangedResource runs before Admit, and each returns a new envelope. Admit therefore
            // works on the changed envelope, and the final fence checks the admitted one.
            admission = _cacheBindings.ChangedResource(
                admission, false, true, () => ThrowIfOperationCanceled(token));
            admission = _cacheBindings.Admit(
                admission, result, () => ThrowIfOperationCanceled(token), true);
            CheckContextCache(admission, token);
            return result;
        }
        catch (Exception ex) when (ex is LlmContextCacheMutationCancelledException or LlmContextCacheMutationUncertainException)
        {
            _cacheBindings.ChangedResource(admission, false, true, () => ThrowIfOperationCanceled(token));
            throw;
        }
        catch (Exception ex) when (observed is not null)
        {
            _cacheBindings.ChangedResource(admission, false, true, () => ThrowIfOperationCanceled(token));
            if (ex is OperationCanceledException)
            {
                throw new LlmContextCacheMutationCancelledException(
                    LlmContextCacheMutation.UpdateExpiry, admission.Reference, token, ex,
                    observedUpdate: observed);
            }
            throw new LlmContextCacheMutationUncertainException(
                LlmContextCacheMutation.UpdateExpiry, admission.Reference, ex, observedUpdate: observed);
        }
        }).ConfigureAwait(false);
    }

    private async Task<LlmContextCacheDeleteResult> DeleteContextCacheAsync(
        string connectionId, LlmExplicitCacheReference reference, CancellationToken token)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(token);
        token = operation.Token;
        return await CaptureCacheCleanupAsync(async () =>
        {
        // Delete follows the same shape as update. The difference is that the reference is
        // admitted with allowDeleted set to true, so a reference already marked deleted can still
        // be selected.
        ArgumentNullException.ThrowIfNull(reference);
        var selected = await ResolveContextCacheAsync(
            connectionId, token, reference).ConfigureAwait(false);
        GeminiCacheBindings.Admission admission = AdmitContextCacheReference(
            connectionId, selected.Connection, reference, selected.Admission.Sequence, true, token);
        LlmContextCacheDeleteResult? observed = null;
        try
        {
            // Passed to the delete operation. It fences the admission and then reports whether a
            // candidate equals the admitted reference using ==. A mismatch returns false, and a
            // failed fence throws.
            bool FenceExpiration(LlmExplicitCacheReference candidate)
            {
                CheckContextCache(admission, token);
                return candidate == admission.Reference;
            }
            void Fence(CancellationToken current) => CheckContextCache(admission, current);
            LlmContextCacheDeleteResult result = await selected.Operation.DeleteAsync(
                admission.Reference, FenceExpiration, admission, Fence, token).ConfigureAwait(false);
            observed = result;
            CheckContextCache(admission, token);
            // The change is recorded before the final fence. If that fence throws, the catch below
            // records the change again before wrapping the error.
            admission = _cacheBindings.ChangedResource(
                admission, true, false, () => ThrowIfOperationCanceled(token));
            CheckContextCache(admission, token);
            return result;
        }
        catch (Exception ex) when (ex is LlmContextCacheMutationCancelledException or LlmContextCacheMutationUncertainException)
        {
            _cacheBindings.ChangedResource(admission, false, true, () => ThrowIfOperationCanceled(token));
            throw;
        }
        catch (Exception ex) when (observed is not null)
        {
            _cacheBindings.ChangedResource(admission, false, true, () => ThrowIfOperationCanceled(token));
            if (ex is OperationCanceledException)
            {
                throw new LlmContextCacheMutationCancelledException(
                    LlmContextCacheMutation.Delete, admission.Reference, token, ex,
                    observedDelete: observed);
            }
            throw new LlmContextCacheMutationUncertainException(
                LlmContextCacheMutation.Delete, admission.Reference, ex, observedDelete: observed);
        }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Attaches the shared bindings only when the client is a cache adapter. Other clients receive
    /// the connection unchanged.
    /// </summary>
    private LlmConnection WithContextCache(LlmConnection connection, ILlmClient client) =>
        client is ILlmContextCacheAdapter
            ? connection with { CacheBindings = _cacheBindings }
            : connection;

    private async Task<(LlmConnection Connection, LlmChatRequest Request)> AdmitContextCacheAsync(
        string connectionId, LlmConnection connection,
        ILlmClient client, LlmChatRequest request, long sequence, CancellationToken token)
    {
        connection = WithContextCache(connection, client);
        // Returns early when the client has no cache adapter or the request names no explicit
        // cache. In the adapter case the returned connection still carries the bindings.
        if (client is not ILlmContextCacheAdapter cacheAdapter ||
            request.ExplicitCache is not { } reference)
        {
            return (connection, request);
        }
        // Validation runs in order: the cached suffix of the request, then the reference, then the
        // connection. Each must pass before preparation, which may call the provider.
        cacheAdapter.ValidateCachedSuffix(request);
        cacheAdapter.ValidateCacheReference(connection, reference);
        cacheAdapter.ValidateCacheConnection(connection);
        ILlmContextCacheOperation operation = await cacheAdapter.PrepareCacheOperationAsync(
            connection, ThrowIfOperationCanceled, token).ConfigureAwait(false);
        ThrowIfOperationCanceled(token);
        // Both the bindings and the operation are placed on the prepared operation's connection,
        // since that connection is the one admission and streaming use from here on.
        connection = operation.Connection with { CacheBindings = _cacheBindings, CacheOperation = operation };
        GeminiCacheBindings.Admission admission = AdmitContextCacheReference(
            connectionId, connection, reference, sequence, false, token);
        // Rewrites the request to use the reference the bindings selected, and stamps the
        // admission on the connection so the streaming client can fence against it.
        return (connection with { CacheAdmission = admission },
            request with { ExplicitCache = admission.Reference });
    }

    /// <summary>
    /// Throws ObjectDisposedException once RetireAsync has set the field to null, so resolution
    /// after disposal fails instead of using a cleared source.
    /// </summary>
    private ILlmConnectionSource Connections => _connections ??
                                                throw new ObjectDisposedException(nameof(LlmProviderService));

    private LlmConnectionAccess ConnectionAccess => _connectionAccess ??
        throw new ObjectDisposedException(nameof(LlmProviderService));

    /// <summary>
    /// Convenience constructor for callers with no authenticators; it passes an empty collection.
    /// </summary>
    internal LlmProviderService(
        ILlmConnectionSource connections,
        IEnumerable<ILlmClient> clients)
        : this(connections, clients, [])
    {
    }

    /// <summary>
    /// Leaves the construction admission callback null, so every property read during construction
    /// goes through LlmConstructionAdmission.Read with no callback.
    /// </summary>
    internal LlmProviderService(
        ILlmConnectionSource connections,
        IEnumerable<ILlmClient> clients,
        IEnumerable<ILlmAuthenticator> authenticators,
        IEnumerable<ILlmSetupEnvironment>? setupEnvironments = null,
        LlmModelListCache? modelLists = null,
        LlmAccountUsageObservations? observations = null,
        LlmConnectionAccess? connectionAccess = null)
        : this(connections, clients, authenticators, setupEnvironments, modelLists, observations,
            connectionAccess, admission: null)
    {
    }

    /// <summary>
    /// Supplies only the construction admission callback. Setup environments, model lists,
    /// observations and connection access are all left to their defaults.
    /// </summary>
    internal LlmProviderService(
        ILlmConnectionSource connections,
        IEnumerable<ILlmClient> clients,
        IEnumerable<ILlmAuthenticator> authenticators,
        Action? admission) : this(
        connections, clients, authenticators, null, null, null, null, admission)
    {
    }

    private LlmProviderService(
        ILlmConnectionSource connections,
        IEnumerable<ILlmClient> clients,
        IEnumerable<ILlmAuthenticator> authenticators,
        IEnumerable<ILlmSetupEnvironment>? setupEnvironments,
        LlmModelListCache? modelLists,
        LlmAccountUsageObservations? observations,
        LlmConnectionAccess? connectionAccess,
        Action? admission)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(authenticators);
        // A supplied connection access must use this same connection source, otherwise
        // ArgumentException is thrown. When none is supplied, one is built from the source below.
        if (connectionAccess is not null && !connectionAccess.UsesSource(connections))
        {
            throw new ArgumentException(
                "Credential access must use the facade's connection source.", nameof(connectionAccess));
        }
        _connections = connections;
        // Each helper passed as null is created here and marked as owned. RetireAsync disposes it
        // only in that case.
        _modelLists = modelLists ?? new LlmModelListCache();
        _ownsModelLists = modelLists is null;
        _observations = observations ?? new LlmAccountUsageObservations();
        _ownsObservations = observations is null;
        // The clients are materialized once, so the checks and maps below all see the same
        // instances even if the enumerable is lazy.
        ILlmClient[] materializedClients = clients.ToArray();
        // Duplicate transports are detected before ToDictionary. The caller then gets an
        // InvalidOperationException that names the transport instead of ToDictionary's
        // ArgumentException. Each client property is read through LlmConstructionAdmission.Read.
        var duplicateTransport = materializedClients
            .GroupBy(client => LlmConstructionAdmission.Read(admission, () => client.Transport))
            .FirstOrDefault(group => group.Skip(1).Any());
        if (duplicateTransport is not null)
        {
            throw new InvalidOperationException(
                $"Multiple LLM clients are registered for transport {duplicateTransport.Key}.");
        }

        // The first client whose provider definition names a different transport from the client's
        // own Transport fails construction, and the message names both values.
        ILlmClient? inconsistent = materializedClients.FirstOrDefault(client =>
            LlmConstructionAdmission.Read(admission, () => client.ProviderDefinition).Transport !=
            LlmConstructionAdmission.Read(admission, () => client.Transport));
        if (inconsistent is not null)
        {
            throw new InvalidOperationException(
                $"Provider definition '{LlmConstructionAdmission.Read(admission, () => inconsistent.ProviderDefinition).Id}' " +
                $"does not match transport {LlmConstructionAdmission.Read(admission, () => inconsistent.Transport)}.");
        }

        // Provider ids are compared ordinally, so "abc" and "ABC" are distinct and can coexist.
        // Two clients both using "abc" throw InvalidOperationException.
        var duplicateProvider = materializedClients
            .GroupBy(client => LlmConstructionAdmission.Read(admission, () => client.ProviderDefinition).Id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Skip(1).Any());
        if (duplicateProvider is not null)
        {
            throw new InvalidOperationException(
                $"Multiple LLM clients are registered for provider '{duplicateProvider.Key}'.");
        }

        _clients = materializedClients.ToDictionary(client => LlmConstructionAdmission.Read(admission, () => client.Transport));
        _accountUsageClients = materializedClients
            .OfType<ILlmAccountUsageClient>()
            .ToDictionary(client => LlmConstructionAdmission.Read(admission, () => client.Transport));
        // Authenticators and setup environments have no duplicate pre-check. Two entries for one
        // transport make ToDictionary throw ArgumentException.
        ILlmAuthenticator[] materializedAuthenticators = authenticators.ToArray();
        _authenticators = materializedAuthenticators
            .ToDictionary(authenticator => LlmConstructionAdmission.Read(admission, () => authenticator.Transport));
        // A connection access created here receives the same materialized authenticator and client
        // arrays, plus the admission callback.
        _connectionAccess = connectionAccess ?? new LlmConnectionAccess(
            connections, materializedAuthenticators, materializedClients, admission);
        _ownsConnectionAccess = connectionAccess is null;
        _setupEnvironments = (setupEnvironments ?? [])
            .ToDictionary(environment => LlmConstructionAdmission.Read(admission, () => environment.Transport));
        // Transports are sorted by enum value. Providers are sorted by DisplayOrder and then by
        // ordinal DisplayName; with equal orders, "B" sorts before "b" because uppercase letters
        // have lower code points.
        SupportedTransports = [.. _clients.Keys.OrderBy(transport => transport)];
        SupportedProviders = [.. materializedClients
            .Select(client => LlmConstructionAdmission.Read(admission, () => client.ProviderDefinition))
            .OrderBy(provider => provider.DisplayOrder)
            .ThenBy(provider => provider.DisplayName, StringComparer.Ordinal)];
    }

    public IReadOnlyList<LlmTransport> SupportedTransports { get; }
    public IReadOnlyList<LlmProviderDefinition> SupportedProviders { get; }
    /// <summary>
    /// Rebuilt on every access in SupportedProviders order, one setup definition per registered
    /// client.
    /// </summary>
    public IReadOnlyList<InferenceSetupDefinition> SetupDefinitions =>
        [.. SupportedProviders.Select(provider => provider.SetupDefinition)];

    public LlmSettingsManager CreateSettingsManager(
        ISetupCommitTarget<LlmSetupChanges> target,
        LlmAgentProviderService? agents = null)
    {
        // The lease is held only while the manager is constructed. Agents, if given, must validate
        // against this service's connection source first.
        using var admission = _lifetime.Enter(CancellationToken.None);
        agents?.ValidateSource(Connections);
        return new LlmSettingsManager(
            _clients, _authenticators.Values, _setupEnvironments, target, agents);
    }

    public async Task<ILlmContextCacheClient> BindContextCacheAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        // Binding checks up front that the connection resolves, has a cache adapter and passes
        // connection validation. This gives early failure before any cache call.
        LlmConnection connection = await ResolveConnectionAsync(connectionId, operation.Token)
            .ConfigureAwait(false);
        ThrowIfOperationCanceled(operation.Token);
        connection = EmbeddingRequestData.Snapshot(connection);
        ILlmClient client = ClientFor(connection.Transport);
        ThrowIfOperationCanceled(operation.Token);
        if (client is not ILlmContextCacheAdapter adapter)
        {
            throw new NotSupportedException("No explicit context cache adapter is implemented.");
        }
        adapter.ValidateCacheConnection(connection);
        ThrowIfOperationCanceled(operation.Token);
        // The bound client holds only the connection id. Each later call re-resolves and
        // revalidates the connection through ResolveContextCacheAsync.
        return new BoundContextCache(this, connectionId);
    }

    private static LlmProviderCapabilities FileCapabilities(LlmProviderCapabilities capabilities) =>
        // Connect has no provider-file adapter, so file lifecycle operations are not advertised.
        capabilities with { Files = new LlmFileCapabilities() };

    public async Task<bool> IsAuthenticatedAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // Unlike ResolveConnectionAsync, a missing connection is not an error here. It only skips
        // validation and the external probe.
        LlmConnection? connection = await Connections.GetConnectionAsync(connectionId, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        if (connection is not null)
        {
            RuntimeInputAdmission.Validate(connection);
        }
        var credential = LlmCredential.Parse(connection?.Credential);
        // An external probe, when the client has one, decides the answer by itself: only
        // ExternalAuthenticationState.SignedIn counts, and the stored credential is not consulted.
        if (connection is not null && _clients.TryGetValue(connection.Transport, out var client) &&
            client is IExternalLlmAuthenticationProbe externalProbe)
        {
            return await externalProbe.CheckAuthenticationAsync(
                connection, cancellationToken) == ExternalAuthenticationState.SignedIn;
        }
        // Otherwise any one of four stored forms counts. For example, a credential whose only
        // field is a whitespace ApiKey, with no OAuth token, no AWS data and zero secret headers,
        // yields false.
        return credential is not null &&
               (!string.IsNullOrWhiteSpace(credential.ApiKey) ||
                !string.IsNullOrWhiteSpace(credential.OAuth?.AccessToken) ||
                credential.Aws is not null || credential.SecretHeaders.Count > 0);
    }

    internal async Task<ExternalAuthenticationState> CheckAuthenticationAsync(
        string connectionId, CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        LlmConnection connection = await ResolveConnectionAsync(connectionId, cancellationToken)
            .ConfigureAwait(false);
        var probe = ClientFor(connection.Transport) as IExternalLlmAuthenticationProbe;
        return probe is not null
            ? await probe.CheckAuthenticationAsync(connection, cancellationToken).ConfigureAwait(false)
            : throw new NotSupportedException(
                $"{connection.Transport} signs in through Connect, not an external tool.");
    }

    public async Task SetApiKeyAsync(
        string connectionId,
        string apiKey,
        string expectedVersion,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // Blank keys are rejected before the store is read, so an empty key never triggers a
        // version lookup.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("An API key is required.", nameof(apiKey));
        }
        // Fails with InvalidOperationException if the stored version no longer matches, which
        // guards against overwriting a connection that changed since the caller read it.
        var connection = await RequireExpectedVersionAsync(connectionId, expectedVersion, cancellationToken);
        // For the two Azure OpenAI transports, an API key is refused only when an Azure
        // configuration exists and selects a non-ApiKey mode. A missing Azure configuration
        // accepts the key.
        if (connection.Transport == LlmTransport.AzureOpenAiResponses ||
            connection.Transport == LlmTransport.AzureOpenAiChat)
        {
            LlmAzureConfiguration? azure = connection.Azure;
            if (azure is not null && azure.AuthenticationMode is not LlmAzureAuthenticationMode.ApiKey)
            {
                throw new NotSupportedException(
                    "The selected Azure authentication mode does not accept an API key.");
            }
        }
        // Replaces the stored credential with one holding only the API key. The matched version
        // goes to the store with it.
        await Connections.SaveCredentialAsync(connectionId,
            new LlmCredential { ApiKey = apiKey }.Serialize(),
            connection.Version,
            cancellationToken);
    }

    public async Task<LlmDeviceCode> StartDeviceLoginAsync(LlmTransport transport, CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // Device login starts from the transport alone; no connection is read until
        // CompleteDeviceLoginAsync.
        return await DeviceLogin(transport).StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task CompleteDeviceLoginAsync(LlmTransport transport, string connectionId, string deviceAuthId,
        string userCode, string expectedVersion, CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // The version check runs before the device code is redeemed, so a stale connection fails
        // without completing the login.
        LlmConnection connection = await RequireExpectedVersionAsync(
            connectionId, expectedVersion, cancellationToken);
        LlmCredential credential = await DeviceLogin(transport).CompleteAsync(deviceAuthId, userCode, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        // The returned credential is validated against the connection's transport before it is
        // saved.
        RuntimeInputAdmission.ValidateCredential(connection.Transport, credential);
        await Connections.SaveCredentialAsync(connectionId, credential.Serialize(), connection.Version,
            cancellationToken);
    }

    internal Task<LlmAuthorizationSession> StartBrowserLoginAsync(
        LlmTransport transport, CancellationToken cancellationToken)
    {
        using var admission = _lifetime.Enter(cancellationToken);
        // The method is not async. An unsupported transport therefore throws synchronously from
        // the call, not from the returned task, and the lease is released as soon as Start
        // returns.
        return Task.FromResult(BrowserLogin(transport).Start());
    }

    internal async Task CompleteBrowserLoginAsync(
        string connectionId, LlmAuthorizationSession session, string pastedCode,
        string expectedVersion, CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // The pasted code is parsed before any store read, so malformed input fails first.
        var redirect = LlmRedirectResult.ParsePastedCode(pastedCode);
        LlmConnection connection = await RequireExpectedVersionAsync(
            connectionId, expectedVersion, cancellationToken);
        // The browser login is chosen by the stored connection's transport. The session, parsed
        // code and state are then exchanged for a credential.
        LlmCredential credential = await BrowserLogin(connection.Transport)
            .CompleteAsync(session, redirect.Code, redirect.State, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        RuntimeInputAdmission.ValidateCredential(connection.Transport, credential);
        await Connections.SaveCredentialAsync(connectionId, credential.Serialize(), connection.Version,
            cancellationToken);
    }

    public async Task SetBedrockCredentialsAsync(
        string connectionId,
        LlmAwsCredentials aws,
        string expectedVersion,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(aws);
        var connection = await RequireExpectedVersionAsync(connectionId, expectedVersion, cancellationToken);
        // Replaces the stored credential with one holding only the AWS credentials, at the version
        // that was just checked. No credential validation runs on this path.
        await Connections.SaveCredentialAsync(connectionId,
            new LlmCredential { Aws = aws }.Serialize(),
            connection.Version,
            cancellationToken);
    }

    public async Task SignInAsync(
        string connectionId,
        ILlmAuthPrompt prompt,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(prompt);
        // Sign-in takes no expected version. A credential saved below uses whatever version was
        // resolved here.
        var connection = await ResolveConnectionAsync(connectionId, cancellationToken);
        var client = ClientFor(connection.Transport);
        LlmProviderDefinition definition = client.ProviderDefinition;
        // The device-code flow runs start, show the code through the prompt, poll until
        // completion, validate, then save.
        if (definition.SignIn?.Flow == LlmProviderSignInFlow.DeviceCode)
        {
            ILlmDeviceLogin login = DeviceLogin(connection.Transport);
            LlmDeviceCode code = await login.StartAsync(cancellationToken);
            await prompt.ShowDeviceCodeAsync(code, cancellationToken);
            LlmCredential credential = await PollDeviceLoginAsync(login, code, cancellationToken);
            ThrowIfOperationCanceled(cancellationToken);
            RuntimeInputAdmission.ValidateCredential(connection.Transport, credential);
            await Connections.SaveCredentialAsync(connectionId, credential.Serialize(),
                connection.Version, cancellationToken);
            return;
        }
        // For external-tool providers nothing is saved. The tool must already report SignedIn, and
        // otherwise the error quotes the troubleshooting text of the first setup step, which must
        // exist.
        if (definition.AuthenticationCheck == LlmProviderAuthenticationCheck.ExternalTool)
        {
            var externalAuthentication = client as IExternalLlmAuthenticationProbe;
            if (client is not IExternalLlmAuthenticationProbe)
            {
                throw new InvalidOperationException(
                    $"{definition.DisplayName} cannot report whether its command-line tool is signed in.");
            }
            if (await externalAuthentication.CheckAuthenticationAsync(connection, cancellationToken) !=
                ExternalAuthenticationState.SignedIn)
            {
                throw new InvalidOperationException(
                    $"{definition.DisplayName} is not signed in. {definition.SetupSteps[0].Troubleshooting}");
            }
            return;
        }
        // Any provider without one of these two flows is rejected, pointing the caller to
        // SetApiKeyAsync.
        throw new NotSupportedException(
            $"{connection.Transport} does not use interactive sign-in; use SetApiKeyAsync.");
    }

    internal IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        string connectionId,
        LlmChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null expected scope means a request that carries any AgentToolScope is rejected once
        // streaming starts.
        return StreamCoreAsync(connectionId, request, expectedScope: null, cancellationToken);
    }

    internal IAsyncEnumerable<LlmStreamEvent> StreamAgentAsync(
        string connectionId,
        LlmChatRequest request,
        string expectedScope,
        CancellationToken cancellationToken)
    {
        return StreamCoreAsync(connectionId, request, expectedScope, cancellationToken);
    }

    private IAsyncEnumerable<LlmStreamEvent> StreamCoreAsync(
        string connectionId,
        LlmChatRequest request,
        string? expectedScope,
        CancellationToken cancellationToken)
    {
        // The lifetime wraps the producer and supplies the token it runs with. Cancellation
        // therefore reaches the producer through that token, not the caller's token directly.
        return _lifetime.StreamAsync(
            token => ProduceStreamAsync(connectionId, request, expectedScope, token),
            cancellationToken);
    }

    private async IAsyncEnumerable<LlmStreamEvent> ProduceStreamAsync(
        string connectionId,
        LlmChatRequest request,
        string? expectedScope,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Reserved before anything else, so every exit path below must release it exactly once.
        LlmAccountUsageObservations.Reservation observation = _observations.Reserve(connectionId);
        // Set just before each explicit disposal, so the finally block does not dispose the
        // reservation a second time.
        bool observationDisposed = false;
        try
        {
        LlmConnection resolved = await ResolveConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        // Plain string inequality is ordinal, and two nulls match. A scope of "a" against an
        // expected "A" therefore throws.
        if (request.AgentToolScope != expectedScope)
        {
            throw new LlmProviderException(
                "The agent workflow scope does not match the request execution policy.",
                resolved.Transport);
        }
        LlmChatRequest operationalRequest = request;
        ThrowIfOperationCanceled(cancellationToken);
        // The client is looked up by the resolved transport before the refresh, which may produce
        // a new connection object.
        var client = ClientFor(resolved.Transport);
        LlmConnection connection = await RefreshConnectionAsync(
            connectionId, resolved, client, cancellationToken).ConfigureAwait(false);

        // Rate limits the stream reports are credited to the observation bound to this connection.
        connection = connection with { AccountUsageObservationBinding = observation.Bind(connection) };
        // Started after the refresh, so cache admission is tied to the refreshed connection.
        long admissionSequence = _cacheBindings.BeginOperation();
        try
        {
            (connection, operationalRequest) =
                await AdmitContextCacheAsync(connectionId, connection, client,
                    operationalRequest, admissionSequence, cancellationToken)
                    .ConfigureAwait(false);
            ThrowIfOperationCanceled(cancellationToken);
        }
        catch (Exception admissionException)
        {
            observationDisposed = true;
            try
            {
                await observation.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupException)
            {
                throw new AggregateException(
                    "Context-cache request admission failed and account-usage observation cleanup also failed.",
                    admissionException,
                    cleanupException);
            }

            throw;
        }

        ThrowIfOperationCanceled(cancellationToken);
        // The client is looked up again from the admitted connection's transport, and the stream
        // uses the rewritten request.
        await foreach (LlmStreamEvent item in ClientFor(connection.Transport)
                           .StreamAsync(connection, operationalRequest, cancellationToken)
                           .WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // A completion is rewritten with redacted diagnostics before it is yielded.
            if (item is LlmChatCompletionEvent completion)
            {
                yield return completion with
                {
                    Result = SanitizeDiagnostics(completion.Result, connection)
                };
                continue;
            }
            // Usage events are recorded against the bound observation and never reach the
            // consumer.
            if (item is AccountUsageObservedEvent usage)
            {
                connection.AccountUsageObservationBinding.Record(usage.Snapshot);
                continue;
            }
            // All other event types pass through unchanged.
            yield return item;
        }
        // On normal completion the reservation is released after the provider stream has been read
        // to its end. Any other exit releases it in the finally block below.
        observationDisposed = true;
        await observation.DisposeAsync();
        }
        finally
        {
            if (!observationDisposed)
            {
                await observation.DisposeAsync();
            }
        }
    }

    public async Task<LlmTokenization> TokenizeAsync(
        string connectionId,
        string modelId,
        string text,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // Arguments are checked inside the lease. A whitespace model id therefore fails after a
        // lifetime check but before any store read.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentNullException.ThrowIfNull(text);

        LlmConnection resolved = await ResolveConnectionAsync(connectionId, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        var client = ClientFor(resolved.Transport);
        // Unsupported clients are rejected before the refresh, so they never cause a credential
        // refresh.
        if (client is not ILlmTextTokenizerClient tokenizer)
        {
            throw new NotSupportedException("This route does not implement plain-text tokenization.");
        }

        LlmConnection connection = await RefreshConnectionAsync(
            connectionId, resolved, client, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        LlmTokenization result;
        try
        {
            result = await tokenizer
                .TokenizeAsync(connection, modelId, text, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(
                "The operation was canceled.", exception, cancellationToken);
        }
        ThrowIfOperationCanceled(cancellationToken);
        return result;
    }

    internal async Task<LlmChatResult> CompleteAsync(
        string connectionId,
        LlmChatRequest request,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        LlmChatResult? result = null;
        // Drains the whole stream. A second completion throws immediately, and a stream with none
        // throws after it ends; usage events are already filtered out upstream.
        await foreach (LlmStreamEvent item in StreamAsync(connectionId, request, cancellationToken))
        {
            if (item is LlmChatCompletionEvent completion)
            {
                if (result is not null)
                {
                    throw new InvalidOperationException(
                        "The LLM transport emitted more than one completion event.");
                }
                result = completion.Result;
            }
        }
        return result ?? throw new InvalidOperationException(
            "The LLM transport ended without emitting a completion event.");
    }

    public async Task<IReadOnlyList<LlmModel>> ListModelsAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        // Resolves and refreshes the credential first, then lets a preparation-capable client
        // derive state before the models are listed.
        LlmConnection connection = await ResolveFreshConnectionAsync(connectionId, cancellationToken);
        var client = ClientFor(connection.Transport);
        if (client is ILlmConnectionPreparation preparation)
        {
            connection = await preparation.PrepareAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        ThrowIfOperationCanceled(cancellationToken);
        // The cache scope combines the connection version and the resolved continuation scope. A
        // new version therefore misses entries cached under the old one.
        var models = await _modelLists.GetAsync(
            connectionId, new LlmModelListCache.Scope(
                connection.Version, connection.ResolvedContinuationScope),
            client, connection, ModelCatalogFamily.Chat, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        return models;
    }

    public async Task<IReadOnlyList<LlmModel>> RefreshModelsAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        LlmConnection connection = await ResolveFreshConnectionAsync(connectionId, cancellationToken);
        var client = ClientFor(connection.Transport);
        if (client is ILlmConnectionPreparation preparation)
        {
            connection = await preparation.PrepareAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        ThrowIfOperationCanceled(cancellationToken);
        // Same path as ListModelsAsync, but it forces a refresh of the cached list instead of
        // reading it.
        var models = await _modelLists.RefreshAsync(
            connectionId, new LlmModelListCache.Scope(
                connection.Version, connection.ResolvedContinuationScope),
            client, connection, ModelCatalogFamily.Chat, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        return models;
    }

    public async Task<LlmAccountUsageSnapshot?> GetObservedAccountUsageAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        // The reservation is held while the connection resolves and is released by await using. No
        // credential refresh happens, since only recorded observations are read.
        await using LlmAccountUsageObservations.Reservation reservation = _observations.Reserve(connectionId);
        LlmConnection connection = await ResolveConnectionAsync(connectionId, operation.Token);
        ThrowIfOperationCanceled(operation.Token);
        LlmAccountUsageSnapshot? observed = reservation.Get(connection);
        ThrowIfOperationCanceled(operation.Token);
        return observed;
    }

    public async Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        await using LlmAccountUsageObservations.Reservation reservation = _observations.Reserve(connectionId);
        LlmConnection resolved = await ResolveConnectionAsync(connectionId, cancellationToken);
        var clientForCapabilities = ClientFor(resolved.Transport);
        // Capabilities come from the unrefreshed connection. An unsupported transport is rejected
        // without spending a refresh.
        LlmProviderCapabilities staleCapabilities = clientForCapabilities.GetCapabilities(resolved);
        ThrowIfOperationCanceled(cancellationToken);
        if (staleCapabilities.SupportsAccountUsage == InferenceSupport.Unsupported)
        {
            throw new NotSupportedException($"The {resolved.Transport} connection does not expose account usage.");
        }
        // Without a usage client, the answer can only be what streaming has observed. If nothing
        // has been observed, the error uses the code "account_usage_not_observed".
        if (!_accountUsageClients.TryGetValue(resolved.Transport, out var usageClient))
        {
            LlmAccountUsageSnapshot? observed = reservation.Get(resolved);
            if (observed is null)
            {
                throw new LlmProviderException(
                    "The connection has not reported account usage yet.", resolved.Transport,
                    null, "account_usage_not_observed");
            }
            ThrowIfOperationCanceled(cancellationToken);
            return observed;
        }
        // Only the direct-query path refreshes the credential before asking the provider.
        LlmConnection connection = await RefreshConnectionAsync(
            connectionId, resolved, clientForCapabilities, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        LlmAccountUsageSnapshot result =
            await usageClient.GetAccountUsageAsync(connection, cancellationToken);
        ThrowIfOperationCanceled(cancellationToken);
        return result;
    }

    public async Task<LlmProviderCapabilities> GetCapabilitiesAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        LlmConnection connection = await ResolveFreshConnectionAsync(connectionId, cancellationToken);
        var client = ClientFor(connection.Transport);
        // The order matters: the catalog is attached, then the bindings, then the file
        // capabilities are overwritten last regardless of what the client reported.
        connection = await AttachCatalogAsync(connectionId, connection, client, cancellationToken);
        connection = WithContextCache(connection, client);
        var capabilities = FileCapabilities(client.GetCapabilities(connection));
        ThrowIfOperationCanceled(cancellationToken);
        return capabilities;
    }

    public async Task<LlmProviderCapabilities> GetModelCapabilitiesAsync(
        string connectionId,
        string modelId,
        CancellationToken cancellationToken = default)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        cancellationToken = operation.Token;
        LlmConnection connection = await ResolveFreshConnectionAsync(connectionId, cancellationToken);
        var client = ClientFor(connection.Transport);
        connection = await AttachCatalogAsync(connectionId, connection, client, cancellationToken);
        connection = WithContextCache(connection, client);
        // Same as GetCapabilitiesAsync, but the client evaluates capabilities for one model id.
        var capabilities = FileCapabilities(client.GetCapabilities(connection, modelId));
        ThrowIfOperationCanceled(cancellationToken);
        return capabilities;
    }

    internal async Task<LlmConnection> AttachCatalogAsync(
        string connectionId, LlmConnection connection, ILlmClient client, CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        return await AttachCatalogCoreAsync(connectionId, connection, client, operation.Token)
            .ConfigureAwait(false);
    }

    internal async Task<LlmConnection> AttachCatalogAsync(
        string connectionId,
        LlmConnection connection,
        CancellationToken cancellationToken)
    {
        using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
        // An unregistered transport returns the connection unchanged instead of throwing, unlike
        // the overload that is given a client.
        return _clients.TryGetValue(connection.Transport, out var client)
            ? await AttachCatalogCoreAsync(connectionId, connection, client, operation.Token).ConfigureAwait(false)
            : connection;
    }

    private async Task<LlmConnection> AttachCatalogCoreAsync(
        string connectionId,
        LlmConnection connection,
        ILlmClient client,
        CancellationToken cancellationToken)
    {
        ThrowIfOperationCanceled(cancellationToken);
        // Clients without catalog capabilities get the connection back untouched, with no
        // validation and no fetch.
        if (client is not ILlmCatalogCapabilities)
        {
            return connection;
        }
        // Clients with an admission policy validate the snapshotted credential before the catalog
        // fetch uses it.
        if (client is ILlmCredentialAdmissionPolicy policy)
        {
            ThrowIfOperationCanceled(cancellationToken);
            connection = EmbeddingRequestData.Snapshot(connection);
            policy.ValidateCredential(connection);
            ThrowIfOperationCanceled(cancellationToken);
        }
        try
        {
            // Reads through the shared model-list cache with the same version and
            // continuation-scope key as ListModelsAsync.
            var catalog = await _modelLists.GetAsync(
                connectionId,
                new LlmModelListCache.Scope(
                    connection.Version, connection.ResolvedContinuationScope),
                client, connection, ModelCatalogFamily.Chat,
                cancellationToken);
            ThrowIfOperationCanceled(cancellationToken);
            return connection with { Catalog = catalog };
        }
        catch (Exception ex) when (ex is HttpRequestException or LlmProviderException or JsonException)
        {
            return connection;
        }
    }

    /// <summary>
    /// Lets an internal caller hold a lifetime lease across its own multi-step opening sequence.
    /// </summary>
    internal LlmOperationLifetime.Lease EnterManagedOpening(CancellationToken cancellationToken) =>
        _lifetime.Enter(cancellationToken);

    /// <summary>
    /// Exposes the combined token and retirement check to that caller.
    /// </summary>
    internal void FenceManagedOpening(CancellationToken cancellationToken) =>
        ThrowIfOperationCanceled(cancellationToken);

    /// <summary>
    /// Runs in this order: snapshot, preflight, refresh, client preparation, catalog attach, and a
    /// second preflight. Each stage receives the previous stage's result, and every stage is
    /// separated by a cancellation and retirement check.
    /// </summary>
    internal async Task<LlmConnection> PrepareManagedConnectionAsync(
        string connectionId,
        LlmConnection connection,
        ILlmClient client,
        Action<LlmConnection> preflight,
        CancellationToken cancellationToken)
    {
        ThrowIfOperationCanceled(cancellationToken);
        // The caller's object may be reused after open; routes share its credential JSON.
        connection = EmbeddingRequestData.Snapshot(connection);
        // The first preflight runs on the snapshot before any refresh, so a failing preflight
        // costs no credential refresh.
        preflight(connection);
        ThrowIfOperationCanceled(cancellationToken);
        connection = await RefreshConnectionAsync(
            connectionId, connection, client, cancellationToken).ConfigureAwait(false);
        ThrowIfOperationCanceled(cancellationToken);
        if (client is ILlmConnectionPreparation preparation)
        {
            // Derived state follows refresh so a replacement credential cannot reuse it.
            connection = await preparation.PrepareAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        }
        ThrowIfOperationCanceled(cancellationToken);
        connection = await AttachCatalogCoreAsync(
                connectionId, connection, client, cancellationToken).ConfigureAwait(false);
        ThrowIfOperationCanceled(cancellationToken);
        // Catalog discovery may spend the state budget; validate its actual clock once.
        preflight(connection);
        ThrowIfOperationCanceled(cancellationToken);
        return connection;
    }

    private async Task<LlmConnection> ResolveConnectionAsync(
        string connectionId,
        CancellationToken cancellationToken)
    {
        // Every resolved connection passes RuntimeInputAdmission.Validate, with a cancellation and
        // retirement check in between, before any caller uses it.
        LlmConnection connection = await LlmConnectionResolver
            .ResolveAsync(Connections, connectionId, cancellationToken).ConfigureAwait(false);
        ThrowIfOperationCanceled(cancellationToken);
        RuntimeInputAdmission.Validate(connection);
        return connection;
    }

    private async Task<LlmConnection> ResolveFreshConnectionAsync(
        string connectionId,
        CancellationToken cancellationToken)
    {
        LlmConnection connection = await ResolveConnectionAsync(connectionId, cancellationToken);
        // The client is looked up from the resolved transport, so an unregistered transport throws
        // NotSupportedException before any refresh.
        var client = ClientFor(connection.Transport);
        return await RefreshConnectionAsync(connectionId, connection, client, cancellationToken);
    }

    private Task<LlmConnection> RefreshConnectionAsync(
        string connectionId,
        LlmConnection connection,
        ILlmClient client,
        CancellationToken cancellationToken)
    {
        // Without an admission policy, the plain refresh is returned directly. With one, the local
        // function adds validation of each snapshot.
        return client is not ILlmCredentialAdmissionPolicy policy
            ? ConnectionAccess.RefreshAsync(connectionId, connection, cancellationToken)
            : RefreshAsync();

        async Task<LlmConnection> RefreshAsync()
        {
            // Passes a validator that checks cancellation, validates the credential through the
            // policy, and checks cancellation again, plus a separate fence callback.
            var refreshed = await ConnectionAccess.RefreshAsync(
                connectionId,
                connection,
                snapshot =>
                {
                    ThrowIfOperationCanceled(cancellationToken);
                    policy.ValidateCredential(snapshot);
                    ThrowIfOperationCanceled(cancellationToken);
                },
                () => ThrowIfOperationCanceled(cancellationToken),
                cancellationToken).ConfigureAwait(false);
            ThrowIfOperationCanceled(cancellationToken);
            return refreshed;
        }
    }

    private async Task<LlmConnection> RequireExpectedVersionAsync(
        string connectionId,
        string expectedVersion,
        CancellationToken cancellationToken)
    {
        // A blank expected version is rejected before the store is read.
        if (string.IsNullOrWhiteSpace(expectedVersion))
        {
            throw new ArgumentException("An expected connection version is required.", nameof(expectedVersion));
        }
        LlmConnection connection = await ResolveConnectionAsync(connectionId, cancellationToken);
        // The comparison is ordinal, so "v1" does not match "V1", and either mismatch reports that
        // the connection changed.
        if (!string.Equals(connection.Version, expectedVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The LLM connection changed during authentication.");
        }
        return connection;
    }

    private static async Task<LlmCredential> PollDeviceLoginAsync(
        ILlmDeviceLogin login,
        LlmDeviceCode code,
        CancellationToken cancellationToken)
    {
        // Loops until CompleteAsync returns a credential or throws something other than a pending
        // exception. Cancellation ends it through the check or the delay.
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Waits before each attempt. With IntervalSeconds of 5, the first completion attempt
            // comes five seconds after the code is shown.
            await Task.Delay(TimeSpan.FromSeconds(code.IntervalSeconds), cancellationToken);
            try
            {
                return await login.CompleteAsync(code.DeviceAuthId, code.UserCode, cancellationToken);
            }
            catch (LlmAuthPendingException pending)
            {
                // A pending response replaces the code with the one AfterPending returns, and that
                // code drives the next delay and attempt.
                code = code.AfterPending(pending);
            }
        }
    }

    private void ThrowIfOperationCanceled(CancellationToken token)
    {
        // The caller's token is checked first. Retirement is reported as
        // OperationCanceledException, with the ObjectDisposedException as its inner exception, so
        // callers handle one exception type for both causes.
        token.ThrowIfCancellationRequested();
        try
        {
            _lifetime.ThrowIfStopping();
        }
        catch (ObjectDisposedException ex)
        {
            throw new OperationCanceledException(
                "The operation was canceled by facade retirement.", ex, token);
        }
    }

    private ILlmClient ClientFor(LlmTransport transport)
    {
        // An unregistered transport, including any lookup after retirement has cleared the map,
        // throws NotSupportedException that names the transport.
        return _clients.TryGetValue(transport, out var client)
            ? client
            : throw new NotSupportedException($"No LLM client is registered for transport {transport}.");
    }

    private static LlmChatResult SanitizeDiagnostics(LlmChatResult result, LlmConnection connection)
    {
        // The connection's credential is parsed so the redactor can strip its secrets. Only
        // RequestId and RawFinalResponseJson are sanitized, and null values stay null.
        var credential = LlmCredential.Parse(connection.Credential);
        var diagnostics = result.Diagnostics;
        return result with
        {
            Diagnostics = diagnostics with
            {
                RequestId = diagnostics.RequestId is null
                    ? null
                    : SecretRedactor.Sanitize(diagnostics.RequestId, credential),
                RawFinalResponseJson = diagnostics.RawFinalResponseJson is null
                    ? null
                    : SecretRedactor.Sanitize(diagnostics.RawFinalResponseJson, credential)
            }
        };
    }

    private ILlmDeviceLogin DeviceLogin(LlmTransport transport)
    {
        // The transport must have an authenticator, and that authenticator must also implement
        // ILlmDeviceLogin; otherwise NotSupportedException is thrown.
        return _authenticators.TryGetValue(transport, out var authenticator)
               && authenticator is ILlmDeviceLogin login
            ? login
            : throw new NotSupportedException($"No device login is registered for transport {transport}.");
    }

    private ILlmBrowserLogin BrowserLogin(LlmTransport transport)
    {
        // Same rule as DeviceLogin, but the authenticator must implement ILlmBrowserLogin.
        return _authenticators.TryGetValue(transport, out var authenticator)
               && authenticator is ILlmBrowserLogin login
            ? login
            : throw new NotSupportedException($"No browser login is registered for transport {transport}.");
    }

    public ValueTask DisposeAsync()
    {
        using Lock.Scope disposal = _disposeGate.EnterScope();
        // Under the gate, only the first call starts RetireAsync. Later calls wrap the same task,
        // so they observe the same result or exception.
        return new ValueTask(_disposal ??= RetireAsync());
    }
    private async Task RetireAsync()
    {
        // The lifetime retires with _cleanupOutcomes.ReleaseAsync as its cleanup, while owned
        // connection access and model lists are disposed concurrently.
        Task holderCleanup = _lifetime.RetireAsync(_cleanupOutcomes.ReleaseAsync);
        Task connectionCleanup = _ownsConnectionAccess
            ? ConnectionAccess.DisposeAsync().AsTask()
            : Task.CompletedTask;
        Task caches = _ownsModelLists
            ? _modelLists.DisposeAsync().AsTask()
            : Task.CompletedTask;
        // WhenAll lets all three tasks finish before the finally block clears shared state.
        Task aggregate = Task.WhenAll(holderCleanup, connectionCleanup, caches);
        try
        {
            await aggregate.ConfigureAwait(false);
        }
        catch
        {
            // When more than one cleanup failed, the whole AggregateException is thrown, so no
            // failure is lost. A single failure is rethrown as itself.
            if (aggregate.Exception is { InnerExceptions.Count: > 1 } aggregateException)
            {
                throw aggregateException;
            }
            throw;
        }
        finally
        {
            // Every independent cleanup task reaches observation before release.
            _cacheBindings.Clear();
            // The lookups are cleared even when cleanup failed, so after disposal every transport
            // lookup throws NotSupportedException.
            _clients.Clear();
            _authenticators.Clear();
            _accountUsageClients.Clear();
            _setupEnvironments.Clear();
            // Setting these to null makes Connections and ConnectionAccess throw
            // ObjectDisposedException on any later use.
            _connections = null;
            _connectionAccess = null;
            // Observations passed in by the caller are left alone; only an instance created here
            // is disposed.
            if (_ownsObservations)
            {
                _observations.Dispose();
            }
        }
    }

    /// <summary>
    /// Blocks the calling thread until retirement finishes, and surfaces the same exception as
    /// DisposeAsync.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Forwards each call to the owner with the bound connection id. The owner re-resolves the
    /// connection and applies the cache fences on every call.
    /// </summary>
    private sealed class BoundContextCache(LlmProviderService owner, string connectionId) : ILlmContextCacheClient
    {
        public Task<LlmContextCache> CreateAsync(
            LlmContextCacheCreate request, CancellationToken cancellationToken = default) =>
            owner.CreateContextCacheAsync(connectionId, request, cancellationToken);

        public Task<LlmContextCache> GetAsync(
            LlmExplicitCacheReference reference, CancellationToken cancellationToken = default) =>
            owner.GetContextCacheAsync(connectionId, reference, cancellationToken);

        public Task<LlmContextCachePage> ListAsync(
            LlmContextCacheList request, CancellationToken cancellationToken = default) =>
            owner.ListContextCachesAsync(connectionId, request, cancellationToken);

        public Task<LlmContextCache> UpdateExpiryAsync(
            LlmExplicitCacheReference reference, DateTimeOffset expiresAt,
            CancellationToken cancellationToken = default) =>
            owner.UpdateContextCacheAsync(connectionId, reference, expiresAt, cancellationToken);

        public Task<LlmContextCacheDeleteResult> DeleteAsync(
            LlmExplicitCacheReference reference, CancellationToken cancellationToken = default) =>
            owner.DeleteContextCacheAsync(connectionId, reference, cancellationToken);
    }
}
