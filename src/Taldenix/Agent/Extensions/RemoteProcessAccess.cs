/*
 * Starts and runs processes for an extension over JSON-RPC. RemoteProcessAccess picks a method
 * family by whether it holds an access handle. A start returns a process handle id, and
 * RemoteProcessSession ties that id to the output streams and exit task that ExtensionHandlers
 * keeps for it. Input, snapshot and stop requests go back over the connection, but output and exit
 * are read locally. Disposing a session releases a registration that is given a cleanup which
 * removes the process entry from handlers.Processes.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// The host-side method table for IProcessAccess. Start/Run dispatch: unbridged
/// variants call processes/start|run with no access id; the bridged variants
/// (processAccess/start|run) carry the access handle.
/// </summary>
internal sealed class RemoteProcessAccess : IProcessAccess
{
    private JsonRpc connection;
    private ExtensionHandlers handlers;
    private ProcessCapabilities capabilities;
    private Guid? accessHandle;

    public ProcessCapabilities Capabilities
    {
        get
        {
            // Fixed at construction and never fetched over the wire.
            return capabilities;
        }
    }

    public RemoteProcessAccess(JsonRpc connection, ExtensionHandlers handlers, ProcessCapabilities capabilities, Guid? accessHandle = default)
    {
        this.connection = connection;
        this.handlers = handlers;
        this.capabilities = capabilities;
        this.accessHandle = accessHandle;
    }

    public async Task<IProcessSession> StartAsync(ProcessStartRequest request, CancellationToken cancellationToken = default)
    {
        // Either branch replies with a ProcessStarted. Only its handle id is kept, and it becomes
        // the session's key.
        ProcessStarted id = accessHandle.HasValue ? await RemoteCalls.InvokeAsync<ProcessStarted>(connection, "processAccess/start", new AccessStartParams(accessHandle.GetValueOrDefault(), request), cancellationToken).ConfigureAwait(false) : await RemoteCalls.InvokeAsync<ProcessStarted>(connection, "processes/start", new RequestParams<ProcessStartRequest>(request), cancellationToken).ConfigureAwait(false);
        return new RemoteProcessSession(connection, handlers, id.HandleId);
    }

    public Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken = default)
    {
        // Same choice as StartAsync, but the run result is returned directly and no session is
        // created.
        if (!accessHandle.HasValue)
        {
            return RemoteCalls.InvokeAsync<ProcessRunResult>(connection, "processes/run", new RequestParams<ProcessRunRequest>(request), cancellationToken);
        }
        else
        {
            return RemoteCalls.InvokeAsync<ProcessRunResult>(connection, "processAccess/run", new AccessRunParams(accessHandle.GetValueOrDefault(), request), cancellationToken);
        }
    }
}

internal sealed class RemoteProcessSession : IProcessSession, IAsyncDisposable
{
    private readonly JsonRpc connection;
    private readonly Guid handleId;
    private readonly ProcessStreams streams;
    private readonly RemoteRegistration lease;

    public Stream StandardInput
    {
        get;
    }

    public Stream StandardOutput
    {
        get;
    }

    public Stream StandardError
    {
        get;
    }

    /// <summary>
    /// No pseudo-terminal is offered, so callers must use the three standard streams.
    /// </summary>
    public IPseudoTerminal? Terminal
    {
        get
        {
            return null;
        }
    }

    public RemoteProcessSession(JsonRpc connection, ExtensionHandlers handlers, Guid handleId)
    {
        this.connection = connection;
        this.handleId = handleId;
        // The streams are looked up in handlers by this handle id, so output, errors and exit come
        // from local state and not from calls.
        streams = handlers.Streams(handleId);
        // The lease is given a cleanup that removes this handle from handlers.Processes. The
        // discard ignores whether the entry was present.
        lease = new RemoteRegistration(connection, handleId, () => handlers.Processes.TryRemove(handleId, out var _));
        // Standard input is a stream built from this handle id and the method names for writing
        // and for closing input.
        StandardInput = new RemoteInputStream(connection, "processSession/write", handleId, "processSession/closeInput");
        StandardOutput = streams.Output;
        StandardError = streams.Errors;
    }

    public Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<ProcessSnapshot>(connection, "processSession/getSnapshot", new HandleReference(handleId), cancellationToken);
    }

    public Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        // The wait is on the local exit task. Cancelling it ends only the wait, not the process.
        return streams.Exited.WaitAsync(cancellationToken);
    }

    public Task RequestStopAsync(CancellationToken cancellationToken = default)
    {
        // Requests a stop; forceStop below is the harder option. Both reply with nothing.
        return RemoteCalls.InvokeAsync<EmptyResult>(connection, "processSession/requestStop", new HandleReference(handleId), cancellationToken);
    }

    public Task ForceStopAsync(CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<EmptyResult>(connection, "processSession/forceStop", new HandleReference(handleId), cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Disposal goes only to the lease. It does not send requestStop or forceStop.
        return lease.DisposeAsync();
    }
}
