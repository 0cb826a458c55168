/*
 * Opens and resumes agent sessions through the client registered for each connection's transport,
 * tracks every returned session in a wrapper, and closes them all on disposal. Each public call
 * first takes a lease from the operation lifetime in Enter, under the gate, so no new work is
 * admitted once retirement has begun. Opening resolves the connection, attaches a catalog, binds a
 * usage reservation, rechecks cancellation and retirement, validates, and then calls the client.
 * OwnAsync either registers the session or disposes it if retirement or cancellation arrived in
 * the meantime. Disposal runs once, and later calls share its completion task.
 */
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM.Internal;
using System.Runtime.ExceptionServices;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Provider-neutral root that opens agent sessions, owns them, and closes them on retirement.
/// </summary>
public sealed class LlmAgentProviderService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Enter hands out leases from this; retirement awaits its RetireAsync alongside the session
    /// closes.
    /// </summary>
    private readonly LlmOperationLifetime _lifetime = new();
    /// <summary>
    /// Guards _sessions, _retiring and _retirement, and makes Enter's retiring check and lease
    /// grant one atomic step.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Wrapped sessions still registered; each wrapper calls Forget to remove itself.
    /// </summary>
    private readonly HashSet<OwnedLlmAgentSession> _sessions = [];
    /// <summary>
    /// Set to null at the end of retirement, after which Connections throws
    /// ObjectDisposedException.
    /// </summary>
    private ILlmConnectionSource? _connections;
    private readonly Dictionary<LlmTransport, ILlmAgentClient> _clients;
    private readonly LlmProviderService _catalogs;
    private readonly LlmAccountUsageObservations _observations;
    /// <summary>
    /// True only when the constructor created the observations itself, and only then does
    /// retirement dispose them.
    /// </summary>
    private readonly bool _ownsObservations;
    private bool _retiring;
    /// <summary>
    /// Set by the first DisposeAsync; later calls return its task instead of retiring again.
    /// </summary>
    private TaskCompletionSource? _retirement;

    private ILlmConnectionSource Connections =>
        _connections ?? throw new ObjectDisposedException(nameof(LlmAgentProviderService));

    internal LlmAgentProviderService(ILlmConnectionSource connections, IEnumerable<ILlmAgentClient> clients, LlmProviderService catalogs, LlmAccountUsageObservations? observations = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(catalogs);
        _connections = connections;
        _catalogs = catalogs;
        _observations = observations ?? new LlmAccountUsageObservations();
        _ownsObservations = observations is null;
        ILlmAgentClient[] all = clients.ToArray();
        // Any transport group with a second member is a duplicate, so two clients on one transport
        // fail here with that transport named.
        var duplicate = all.GroupBy(client => client.Transport).FirstOrDefault(group => group.Skip(1).Any());
        if (duplicate is not null) throw new InvalidOperationException($"Multiple LLM agent clients are registered for transport {duplicate.Key}.");
        _clients = all.ToDictionary(client => client.Transport);
        List<LlmTransport> supported = [];
        // Sorted by the enum's order, so clients registered as B then A list as [A, B].
        supported.AddRange(_clients.Keys.OrderBy(transport => transport));
        SupportedTransports = supported.AsReadOnly();
    }

    public IReadOnlyList<LlmTransport> SupportedTransports { get; }
    public ILlmAgentRuntimeAuthentication BindRuntimeAuthentication(string connectionId)
    {
        // The lease is taken before the argument checks, so a disposed service throws
        // ObjectDisposedException first; every path then throws NotSupportedException.
        using var lease = Enter(CancellationToken.None);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        throw new NotSupportedException("No runtime authentication adapter is available.");
    }
    public ILlmAgentRuntimeAuthentication BindRuntimeAuthentication(LlmConnection draft, SetupConfigurationIdentity identity)
    {
        using var lease = Enter(CancellationToken.None);
        // Each check can throw before the NotSupportedException, so malformed drafts are reported
        // as argument or validation errors.
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(identity); identity.Validate(); RuntimeAuthData.Transport(draft.Transport); ArgumentException.ThrowIfNullOrWhiteSpace(draft.Version); CallerData.Path(draft.Endpoint);
        throw new NotSupportedException("No runtime authentication adapter is available.");
    }
    internal void ValidateSource(ILlmConnectionSource connections)
    {
        using var lease = Enter(CancellationToken.None);
        // Compares by reference, so an equal but distinct source is rejected.
        if (!ReferenceEquals(Connections, connections)) throw new ArgumentException("The agent facade must borrow the same connection source.", nameof(connections));
    }
    /// <summary>Starts a provider session using a validated connection snapshot.</summary>
    public async Task<ILlmAgentSession> StartSessionAsync(string connectionId, LlmAgentSessionOptions options, CancellationToken cancellationToken = default)
    {
        // All later steps use the lease's token in place of the caller's.
        using var operation = Enter(cancellationToken); cancellationToken = operation.Token;
        options = ClientTools.Snapshot(options);
        using LlmAccountUsageObservations.Reservation usageReservation = _observations.Reserve(connectionId);
        LlmConnection connection = await LlmConnectionResolver.ResolveAsync(
            Connections,
            connectionId,
            cancellationToken).ConfigureAwait(false);
        connection = await _catalogs.AttachCatalogAsync(
            connectionId,
            connection,
            cancellationToken).ConfigureAwait(false);
        connection = connection with
        {
            AccountUsageObservationBinding = usageReservation.Bind(connection)
        };
        // Rechecked after the awaits so that retirement begun during resolution surfaces as
        // OperationCanceledException, not as a later ObjectDisposedException.
        cancellationToken.ThrowIfCancellationRequested(); ThrowIfOpeningCanceled(cancellationToken);
        RuntimeInputAdmission.Validate(connection);
        // The client is chosen by the resolved connection's transport; an unregistered transport
        // throws NotSupportedException.
        ILlmAgentSession session = await ClientFor(connection.Transport).StartSessionAsync(connectionId, connection, options, cancellationToken).ConfigureAwait(false);
        return await OwnAsync(session, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>Resumes a provider thread under a validated connection snapshot.</summary>
    public async Task<ILlmAgentSession> ResumeSessionAsync(string connectionId, string threadId, LlmAgentResumeOptions? options = null, CancellationToken cancellationToken = default)
    {
        using var operation = Enter(cancellationToken); cancellationToken = operation.Token;
        // A null options value is passed through unsnapshotted.
        options = options is null ? null : ClientTools.Snapshot(options);
        using LlmAccountUsageObservations.Reservation usageReservation = _observations.Reserve(connectionId);
        LlmConnection connection = await LlmConnectionResolver.ResolveAsync(
            Connections,
            connectionId,
            cancellationToken).ConfigureAwait(false);
        connection = await _catalogs.AttachCatalogAsync(
            connectionId,
            connection,
            cancellationToken).ConfigureAwait(false);
        connection = connection with
        {
            AccountUsageObservationBinding = usageReservation.Bind(connection)
        };
        cancellationToken.ThrowIfCancellationRequested(); ThrowIfOpeningCanceled(cancellationToken);
        RuntimeInputAdmission.Validate(connection);
        // Only clients that also implement ILlmAgentResumeClient can resume.
        ILlmAgentSession session = await ResumeClientFor(connection.Transport).ResumeSessionAsync(connectionId, connection, threadId, options, cancellationToken).ConfigureAwait(false);
        return await OwnAsync(session, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Turns the lifetime's stopping ObjectDisposedException into OperationCanceledException
    /// carrying the token.
    /// </summary>
    private void ThrowIfOpeningCanceled(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try { _lifetime.ThrowIfStopping(); }
        catch (ObjectDisposedException e) { throw new OperationCanceledException("Agent opening was canceled by retirement.", e, token); }
    }
    /// <summary>
    /// Doing the check and the lease under the gate ensures no lease is granted after DisposeAsync
    /// sets _retiring.
    /// </summary>
    private LlmOperationLifetime.Lease Enter(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_retiring, this);
            return _lifetime.Enter(cancellationToken);
        }
    }
    /// <summary>
    /// Even on the failure path, the wrapper is added under the gate first, so retirement's second
    /// snapshot can see it. When retiring or canceled, it is disposed, and a cleanup fault is
    /// wrapped as OperationCanceledException. The caller then gets OperationCanceledException if
    /// the token was canceled, otherwise ObjectDisposedException.
    /// </summary>
    private async Task<ILlmAgentSession> OwnAsync(ILlmAgentSession session, CancellationToken cancellationToken)
    {
        OwnedLlmAgentSession owner = new(session, Forget);
        lock (_gate) { _sessions.Add(owner); if (!_retiring && !cancellationToken.IsCancellationRequested) return owner; }
        try { await owner.DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) { throw new OperationCanceledException("Agent opening was canceled during session cleanup.", e, cancellationToken); }
        cancellationToken.ThrowIfCancellationRequested();
        throw new ObjectDisposedException(nameof(LlmAgentProviderService));
    }
    private void Forget(OwnedLlmAgentSession session) { lock (_gate) _sessions.Remove(session); }
    /// <summary>Stops admissions, retires running operations and surviving sessions, then releases the clients and the connection source. Faults are reported.</summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        OwnedLlmAgentSession[] sessions;
        lock (_gate)
        {
            if (_retirement is { } pending) return new ValueTask(pending.Task);
            _retiring = true;
            // RunContinuationsAsynchronously keeps awaiters' continuations off the thread that
            // completes retirement.
            _retirement = completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sessions = _sessions.ToArray();
        }
        // Started without awaiting; its outcome reaches callers only through completion.
        _ = RetireAsync(sessions, completion);
        return new ValueTask(completion.Task);
    }
    private async Task RetireAsync(OwnedLlmAgentSession[] sessions, TaskCompletionSource completion)
    {
        try
        {
            Task stop = _lifetime.RetireAsync();
            Task close = Task.WhenAll(sessions.Select(session => session.DisposeAsync().AsTask()));
            Task initial = Task.WhenAll(stop, close);
            // SuppressThrowing waits for both without throwing, so the second pass still runs
            // after earlier faults; those faults resurface through initial below.
            await initial.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            lock (_gate)
            {
                // Picks up sessions registered by openings that were still in flight during the
                // first pass.
                sessions = _sessions.ToArray();
            }
            Task retirement = Task.WhenAll(initial, Task.WhenAll(sessions.Select(session => session.DisposeAsync().AsTask())));
            try
            {
                await retirement.ConfigureAwait(false);
            }
            catch
            {
                AggregateException? e = retirement.Exception;
                // With more than one fault, they are flattened and deduplicated by reference; for
                // example, the same exception object reached twice collapses to one and is
                // rethrown alone, keeping its stack.
                if (e?.InnerExceptions is { Count: > 1 })
                {
                    Exception[] faults = e.Flatten().InnerExceptions
                        .Distinct<Exception>(ReferenceEqualityComparer.Instance)
                        .ToArray();
                    if (faults.Length == 1)
                        ExceptionDispatchInfo.Throw(faults[0]);
                    throw new AggregateException(faults);
                }
                // A single fault is rethrown unchanged.
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so clients, the connection source and owned
                // observations are always released.
                _clients.Clear(); _connections = null;
                if (_ownsObservations)
                    _observations.Dispose();
            }
            completion.TrySetResult();
        }
        catch (Exception e) { completion.TrySetException(e); }
    }
    /// <summary>
    /// Blocks on the same shared retirement, and GetResult rethrows its fault.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    private ILlmAgentClient ClientFor(LlmTransport transport)
    {
        if (!_clients.TryGetValue(transport, out ILlmAgentClient? client)) throw new NotSupportedException($"No LLM agent client is registered for transport {transport}.");
        return client;
    }
    /// <summary>
    /// A registered client that cannot resume also throws NotSupportedException, naming the
    /// transport.
    /// </summary>
    private ILlmAgentResumeClient ResumeClientFor(LlmTransport transport) => ClientFor(transport) as ILlmAgentResumeClient ?? throw new NotSupportedException($"{transport} agent sessions cannot resume a provider thread.");
}
