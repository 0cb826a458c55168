using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>The time one call's frames waited for the write order.</summary>
public sealed record ServiceCallWait(string Operation, ServiceRequestClass RequestClass, TimeSpan Waited);

/// <summary>The admission verdict for one request: a lease, or the code it was refused with.</summary>
public sealed record ServiceRequestAdmission(ServiceOperationLease? Lease, ServiceErrorCode? Error);

/// <summary>
/// One admitted request: it may publish its result until its connection closes, and it is asked to
/// stop when its peer cancels it, its deadline passes or its connection closes.
/// </summary>
public sealed class ServiceOperationLease : IDisposable
{
    private readonly ServiceOperationRegistry registry;
    private readonly TaskCompletionSource stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long admitted;
    private bool closed;
    private bool disposed;

    internal ServiceOperationLease(ServiceOperationRegistry registry, Guid connectionId, RequestMessage request, long admitted)
    {
        this.registry = registry;
        ConnectionId = connectionId;
        Request = request;
        this.admitted = admitted;
    }

    public Guid ConnectionId { get; }

    public RequestMessage Request { get; }

    public Task StopRequested => stop.Task;

    public bool CanPublish { get { lock (registry.Gate) return !closed && !disposed; } }

    public TimeSpan RemainingTime => Request.DeadlineMilliseconds == ServiceProtocol.NoDeadlineMilliseconds
        ? Timeout.InfiniteTimeSpan
        : TimeSpan.FromMilliseconds(Request.DeadlineMilliseconds) - registry.Time.GetElapsedTime(admitted) is var left && left > TimeSpan.Zero
            ? left : TimeSpan.Zero;

    internal void Stop(bool close)
    {
        closed |= close;
        stop.TrySetResult();
    }

    internal bool Expired => Request.DeadlineMilliseconds != ServiceProtocol.NoDeadlineMilliseconds && RemainingTime <= TimeSpan.Zero;

    public void Dispose()
    {
        lock (registry.Gate)
        {
            if (disposed) return;
            disposed = true;
            registry.Release(this);
        }
    }
}

/// <summary>
/// The service's table of admitted requests: one set of operations per connection context, a
/// mailbox bound per connection and for the whole service, and the stop of every request whose
/// connection closes, whose peer cancels it or whose deadline passes.
/// </summary>
public sealed class ServiceOperationRegistry
{
    private sealed class ConnectionState
    {
        internal long Revision;
        internal IReadOnlySet<string> Operations = new HashSet<string>();
        internal readonly Dictionary<Guid, ServiceOperationLease> Active = [];
    }

    private readonly Guid epoch;
    private readonly Action changed;
    private readonly Dictionary<Guid, ConnectionState> connections = [];
    private int active;

    public ServiceOperationRegistry(Guid epoch, object gate, TimeProvider? timeProvider, Action changed)
    {
        this.epoch = epoch;
        Gate = gate;
        Time = timeProvider ?? TimeProvider.System;
        this.changed = changed;
    }

    internal object Gate { get; }

    internal TimeProvider Time { get; }

    /// <summary>The number of requests admitted and not yet released.</summary>
    public int ActiveCount { get { lock (Gate) return active; } }

    public void OpenConnection(Guid connectionId)
    {
        lock (Gate) connections.TryAdd(connectionId, new ConnectionState());
    }

    public void RegisterContext(Guid connectionId, long revision, IReadOnlySet<string> operations)
    {
        lock (Gate)
        {
            if (!connections.TryGetValue(connectionId, out var connection)) return;
            connection.Revision = revision;
            connection.Operations = operations;
        }
    }

    public ServiceRequestAdmission TryAdmit(Guid connectionId, RequestMessage request)
    {
        lock (Gate)
        {
            if (request.Epoch != epoch) return Refuse(ServiceErrorCode.WrongEpoch);
            if (request.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(request.Operation)) return Refuse(ServiceErrorCode.InvalidFrame);
            if (!connections.TryGetValue(connectionId, out var connection)) return Refuse(ServiceErrorCode.ServiceDraining);
            if (connection.Active.Count >= ServiceProtocol.MaximumConnectionRequests) return Refuse(ServiceErrorCode.ConnectionQuotaExceeded);
            if (connection.Active.ContainsKey(request.RequestId)) return Refuse(ServiceErrorCode.DuplicateRequest);
            if (request.ContextRevision != connection.Revision) return Refuse(ServiceErrorCode.InvalidState);
            if (!connection.Operations.Contains(request.Operation)) return Refuse(ServiceErrorCode.UnknownOperation);
            if (active >= ServiceProtocol.MaximumServiceRequests) return Refuse(ServiceErrorCode.Busy);
            var lease = new ServiceOperationLease(this, connectionId, request, Time.GetTimestamp());
            connection.Active.Add(request.RequestId, lease);
            active++;
            return new ServiceRequestAdmission(lease, null);
        }
    }

    public void Cancel(Guid connectionId, Guid requestId)
    {
        lock (Gate)
            if (connections.TryGetValue(connectionId, out var connection) && connection.Active.TryGetValue(requestId, out var lease))
                lease.Stop(false);
    }

    /// <summary>Closes a connection's context: its requests stop and may no longer publish.</summary>
    public void CloseConnection(Guid connectionId, bool draining)
    {
        lock (Gate)
        {
            if (!connections.Remove(connectionId, out var connection)) return;
            foreach (var lease in connection.Active.Values) lease.Stop(true);
        }
    }

    /// <summary>Stops every request whose deadline has passed.</summary>
    public void Tick()
    {
        lock (Gate)
            foreach (var connection in connections.Values)
                foreach (var lease in connection.Active.Values)
                    if (lease.Expired) lease.Stop(false);
    }

    internal void Release(ServiceOperationLease lease)
    {
        if (connections.TryGetValue(lease.ConnectionId, out var connection)) connection.Active.Remove(lease.Request.RequestId);
        if (--active == 0) changed();
    }

    private static ServiceRequestAdmission Refuse(ServiceErrorCode code) => new(null, code);
}
