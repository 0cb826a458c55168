/*
 * Connects one extension process to its host over a single JSON-RPC connection, in both
 * directions. ExtensionContext builds one remote proxy per host capability from the handshake
 * result, and hands the same connection and shared ExtensionHandlers to the proxies that need to
 * receive callbacks. ExtensionHandlers receives the host's incoming calls: tool and command
 * execution, composer queries, data-store holder release and reopen, process output and handle
 * changes. It dispatches each one to a handler found by id in a HandlerTable or a dictionary.
 * Observation and terminal-attachment objects hold a host handle lease, and disposing them drops
 * local routes first and then releases the lease.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// Exposes host-backed capabilities to one extension process.
/// </summary>
public sealed class ExtensionContext
{
    /// <summary>
    /// Every proxy receives this same instance in the constructor; inside this class it is used
    /// directly only by DisableAsync.
    /// </summary>
    private readonly JsonRpc connection;

    /// <summary>
    /// The handshake supplies the identity, the initial settings, the process capabilities and the
    /// optional encryption policy. The handlers instance is shared with every proxy that registers
    /// callbacks, so all of them route through one table set.
    /// </summary>
    internal ExtensionContext(
        InitializeResult handshake,
        JsonRpc connection,
        ExtensionHandlers handlers)
    {
        this.connection = connection;
        Extension = handshake.Extension;
        Commands = new RemoteCommands(connection, handlers);
        AgentContext = new RemoteAgentContext(connection, handlers);
        Composer = new RemoteComposer(connection, handlers);
        // Settings is the only proxy that receives the settings values delivered with the
        // handshake.
        Settings = new RemoteSettings(connection, handlers, handshake.Settings);
        Persistence = new RemotePersistence(connection);
        SecureStore = new RemoteSecureStore(connection);
        DataStore = new RemoteDataStore(connection, handlers);
        Sessions = new RemoteSessionManager(connection, handlers);
        BackgroundWorkers = new RemoteBackgroundWorkers(connection, handlers);
        Files = new RemoteFileAccess(connection, handlers);
        // ExecuteToolAsync reads the process capabilities from
        // ExtensionHandlers.ProcessCapabilities, not from this handshake value.
        Processes = new RemoteProcessAccess(connection, handlers, handshake.ProcessCapabilities);
        Models = new RemoteModelCatalog(connection);
        Inference = new RemoteInference(connection);
        Tools = new RemoteToolRegistry(connection, handlers);
        Web = new RemoteWebAccess(connection);
        Browser = new RemoteExternalBrowser(connection);
        Notifications = new RemoteNotifier(connection);
        Prompts = new RemotePrompts(connection, handlers);
        Bus = new RemoteMessageBus(connection, handlers);
        // The property is null when the handshake carries no encryption policy, so callers must
        // check it; when present, the proxy is bound to this extension's id.
        Encryption = handshake.Encryption is { } encryption
            ? new RemoteEncryption(connection, handshake.Extension.Id, encryption)
            : null;
    }

    /// <summary>Gets the manifest-bound identity of this process.</summary>
    public ExtensionIdentity Extension { get; }
    /// <summary>Gets the provider-neutral encryption policy provisioned for this extension's secure store, if one is configured.</summary>
    public IPluginEncryption? Encryption { get; }
    /// <summary>Gets scoped access to the Agent host file workspace.</summary>
    public IFileAccess Files { get; }
    /// <summary>Gets policy-gated, operational access to host supervised executables.</summary>
    public IProcessAccess Processes { get; }
    /// <summary>Gets access to shared model execution contexts.</summary>
    public IModelCatalog Models { get; }
    /// <summary>Gets shared selected-model inference.</summary>
    public IPluginInference Inference { get; }
    /// <summary>Gets host-owned conversation sessions.</summary>
    public ISessionManager Sessions { get; }
    /// <summary>Gets host-supervised extension-owned background work.</summary>
    public IBackgroundWorkers BackgroundWorkers { get; }
    /// <summary>Gets extension-scoped settings.</summary>
    public IPluginSettings Settings { get; }
    /// <summary>Gets extension-scoped host persistence through the Persist contract.</summary>
    public IPersist Persistence { get; }
    /// <summary>Gets extension-scoped secrets.</summary>
    public IPluginSecureStore SecureStore { get; }
    /// <summary>Gets host-managed storage providers for this extension.</summary>
    public IDataStore DataStore { get; }
    /// <summary>Gets traceable and bounded host notifications.</summary>
    public INotifier Notifications { get; }
    /// <summary>Gets traceable and bounded prompts presented by the host.</summary>
    public IPrompts Prompts { get; }
    /// <summary>Gets host-mediated work messaging between extensions.</summary>
    public IMessageBus Bus { get; }
    /// <summary>Gets extension-owned agent tools.</summary>
    public IPluginToolRegistry Tools { get; }
    /// <summary>Gets bounded host-gateway web operations.</summary>
    public IWebAccess Web { get; }
    /// <summary>Gets trace-bound external browser URL opening.</summary>
    public IExternalBrowser Browser { get; }
    /// <summary>Gets extension-owned command registrations.</summary>
    public IPluginCommands Commands { get; }
    /// <summary>Gets extension-owned turn-context contributions.</summary>
    public IAgentContextRegistry AgentContext { get; }
    /// <summary>Gets extension-owned composer command sources.</summary>
    public IPluginComposer Composer { get; }

    /// <summary>Requests that the host deactivate this extension and remove its contributions.</summary>
    /// <param name="reason">Describes why the extension can no longer operate.</param>
    /// <param name="cancellationToken">Cancels delivery of the request.</param>
    public async ValueTask DisableAsync(string reason, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace reason throws here, before anything is sent to the host.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // The request is sent as a named-parameter object, and the task completes only when the
        // host answers the request.
        await connection.InvokeWithParameterObjectAsync(
            "context/disable",
            new DisableRequest(reason),
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Wraps one host handle id. It remembers the subscription ids created through it, so disposal can
/// remove their callback routes from the shared handlers before releasing the handle.
/// </summary>
internal sealed class ObservationHandle : IAsyncDisposable
{
    private JsonRpc connection;
    private ExtensionHandlers handlers;
    /// <summary>
    /// The dictionary serves as a concurrent set of subscription ids; the bool value carries no
    /// meaning.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, bool> subscriptions = new();
    private readonly RemoteRegistration lease;
    public ObservationHandle(JsonRpc connection, ExtensionHandlers handlers, Guid handleId)
    {
        this.connection = connection;
        this.handlers = handlers;
        // The lease gets an empty local callback, because the local cleanup of subscription routes
        // happens in DisposeAsync instead.
        lease = new RemoteRegistration(this.connection, handleId, static () => { });
        // Reference is the parameter object sent with snapshot, availability and subscribe calls
        // that target this handle.
        Reference = new HandleReference(handleId);
    }
    public HandleReference Reference { get; }
    /// <summary>
    /// The final delegate records each new subscription id, so DisposeAsync can later remove its
    /// route from handlers.Subscriptions.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeAsync<T>(
        string method,
        Func<T, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken) =>
        RemoteCalls.SubscribeAsync(connection, handlers, method, Reference, callback, cancellationToken,
            id => subscriptions[id] = true);

    public async ValueTask DisposeAsync()
    {
        // Once a route is removed, a later handles/changed notification for that id finds no
        // callback and is ignored by ChangedAsync.
        foreach (Guid id in subscriptions.Keys)
            handlers.Subscriptions.TryRemove(id, out _);
        // Local routes are dropped before the lease is disposed.
        await lease.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Snapshot reads go directly over the connection with the handle's reference. Subscription and
/// disposal are delegated to the shared ObservationHandle.
/// </summary>
internal sealed class RemoteResourceObservation(JsonRpc connection, ObservationHandle handle)
    : IBackgroundResourceObservation
{
    public Task<BackgroundResourceSetSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundResourceSetSnapshot>(
            connection, "backgroundResourceObservation/getSnapshot", handle.Reference, cancellationToken);

    public ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundResourceChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        handle.SubscribeAsync("backgroundResourceObservation/subscribe", callback, cancellationToken);

    public ValueTask DisposeAsync() => handle.DisposeAsync();
}

/// <summary>
/// Mirrors the resource observation for output availability: reads go directly over the connection,
/// while subscription and disposal go through the handle.
/// </summary>
internal sealed class RemoteOutputObservation(JsonRpc connection, ObservationHandle handle)
    : IBackgroundOutputObservation
{
    public Task<BackgroundOutputAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundOutputAvailability>(
            connection, "backgroundOutputObservation/getAvailability", handle.Reference, cancellationToken);

    public ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        handle.SubscribeAsync("backgroundOutputObservation/subscribe", callback, cancellationToken);

    public ValueTask DisposeAsync() => handle.DisposeAsync();
}

/// <summary>
/// A terminal attachment to a background resource. Writes to Input and resize calls are both tagged
/// with the same host handle id.
/// </summary>
internal sealed class RemoteTerminalAttachment : IBackgroundTerminalAttachment
{
    private JsonRpc connection;
    private Guid handleId;
    private BackgroundResourceKey key;
    private readonly RemoteRegistration lease;

    public RemoteTerminalAttachment(JsonRpc connection, Guid handleId, BackgroundResourceKey key)
    {
        this.connection = connection;
        this.handleId = handleId;
        this.key = key;
        lease = new RemoteRegistration(this.connection, handleId, static () => { });
        // Bytes written to Input are sent with the backgroundTerminalAttachment/write method
        // together with this handle id.
        Input = new RemoteInputStream(this.connection, "backgroundTerminalAttachment/write", handleId);
    }
    public BackgroundResourceKey Key => key;
    public Stream Input { get; }
    public Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<EmptyResult>(
            connection,
            "backgroundTerminalAttachment/resize",
            new ResizeParams(handleId, size),
            cancellationToken);

    /// <summary>
    /// Input is closed first, while the handle it writes to is still held. The lease is released
    /// after that.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Input.DisposeAsync().ConfigureAwait(false);
        await lease.DisposeAsync().ConfigureAwait(false);
    }
}

internal sealed class RemoteBackgroundWorkers : IBackgroundWorkers
{
    private JsonRpc connection;
    private ExtensionHandlers handlers;

    public RemoteBackgroundWorkers(JsonRpc connection, ExtensionHandlers handlers)
    {
        this.connection = connection;
        this.handlers = handlers;
    }
    /// <summary>
    /// A null source throws. Each call returns a new conversation-scoped wrapper that is not given
    /// the handlers.
    /// </summary>
    public IConversationWorkers ForConversation(ConversationCommandSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new RemoteConversationWorkers(connection, source);
    }
    public Task<WorkerOptionsSnapshot> ReadOptionsAsync(CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<WorkerOptionsSnapshot>(
            connection,
            "backgroundWorkers/options",
            RemoteCalls.NoParameters,
            cancellationToken);
    public Task<Guid> StartAsync(BackgroundWorkerRequest request, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<Guid>(
            connection,
            "backgroundWorkers/start",
            new RequestParams<BackgroundWorkerRequest>(request),
            cancellationToken);
    public Task<BackgroundWorkerSnapshot> StopAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundWorkerSnapshot>(
            connection,
            "backgroundWorkers/stop",
            new WorkerIdParams(workerId),
            cancellationToken);
    /// <summary>
    /// A null query is still sent, wrapped inside WorkerQueryParams rather than left out.
    /// </summary>
    public Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(
        BackgroundWorkerQuery? query = null,
        CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<IReadOnlyList<BackgroundWorkerSnapshot>>(
            connection,
            "backgroundWorkers/list",
            new WorkerQueryParams(query),
            cancellationToken);
    public Task<BackgroundWorkerSnapshot> GetAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundWorkerSnapshot>(
            connection,
            "backgroundWorkers/get",
            new WorkerIdParams(workerId),
            cancellationToken);
    /// <summary>
    /// A null attachmentPaths value is forwarded as it is, inside the continue parameters.
    /// </summary>
    public Task ContinueAsync(
        Guid workerId,
        string prompt,
        IReadOnlyList<string>? attachmentPaths = null,
        CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<EmptyResult>(
            connection,
            "backgroundWorkers/continue",
            new WorkerContinueParams(workerId, prompt, attachmentPaths),
            cancellationToken);
    public Task DeleteAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<EmptyResult>(
            connection, "backgroundWorkers/delete", new WorkerIdParams(workerId), cancellationToken);
    /// <summary>
    /// Takes no parameters. The returned registration is not tracked by any ObservationHandle.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        RemoteCalls.SubscribeAsync(
            connection, handlers, "backgroundWorkers/subscribe",
            RemoteCalls.NoParameters, callback, cancellationToken);
}

/// <summary>
/// Routes callbacks from the host through the SDK's compile-time handler registrations.
/// </summary>
internal sealed class ExtensionHandlers
{
    /// <summary>
    /// Used to build the per-call file, process, progress and policy proxies in ExecuteToolAsync.
    /// </summary>
    private JsonRpc? connection;
    /// <summary>
    /// Passed to subscription callbacks, because handles/changed notifications carry no
    /// cancellation token of their own.
    /// </summary>
    private CancellationToken stopping;
    internal readonly HandlerTable<IAgentToolHandler> Tools = new();
    /// <summary>
    /// Keyed by source id and source key, each entry maps a tool id to its handler. A request with
    /// a null source key is looked up under the empty string.
    /// </summary>
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<(string SourceId, string Key), IReadOnlyDictionary<string, IAgentToolHandler>> SourceTools = new();
    internal readonly HandlerTable<IPluginCommandHandler> Commands = new();
    internal readonly HandlerTable<IAgentTurnContextHandler> TurnContext = new();
    internal readonly HandlerTable<IComposerCommandSource> ComposerSources = new();
    internal readonly HandlerTable<IDataStoreHolder> DataStoreHolders = new();
    /// <summary>
    /// Maps a subscription id to a callback that receives the raw JSON change payload.
    /// </summary>
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Func<JsonElement, CancellationToken, ValueTask>> Subscriptions = new();
    /// <summary>
    /// Holds the output streams of each process handle, which Streams creates on first use.
    /// </summary>
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, ProcessStreams> Processes = new();

    public ExtensionHandlers(JsonRpc connection, CancellationToken stopping)
    {
        this.connection = connection;
        this.stopping = stopping;
        // ExtensionId is set internally after construction, and ExecuteCommandAsync passes
        // whatever value it holds at call time.
        ExtensionId = string.Empty;
    }

    /// <summary>
    /// Because GetOrAdd is used, whichever of output or exit arrives first creates the streams.
    /// Concurrent first calls may both run the factory, but only one instance is stored.
    /// </summary>
    internal ProcessStreams Streams(Guid handleId) => Processes.GetOrAdd(handleId, static _ => new ProcessStreams());

    /// <summary>
    /// Only the Stderr channel sets the flag to true; any other channel value is appended as
    /// standard output.
    /// </summary>
    [JsonRpcMethod("processSession/output")]
    public Task OutputAsync(ProcessOutput output) =>
        Streams(output.HandleId).AppendAsync(
            output.Stream == ProcessOutputChannel.Stderr, output.Data);

    [JsonRpcMethod("processSession/exited")]
    public void Exited(ProcessExited exited) => Streams(exited.HandleId).Exit(exited.Exit);

    internal string ExtensionId { get; set; }
    internal ProcessCapabilities ProcessCapabilities { get; set; }

    [JsonRpcMethod("handles/changed")]
    public async Task ChangedAsync(HandleChange change)
    {
        // A change for an unknown or already-removed id is dropped silently.
        if (!Subscriptions.TryGetValue(change.HandleId, out var callback))
            return;
        try
        {
            // A failing callback is written to standard error and swallowed, so the host's
            // notification does not fail and other subscriptions keep receiving changes.
            await callback(change.Change, stopping).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            await Console.Error.WriteLineAsync($"A subscription callback failed: {failure}").ConfigureAwait(false);
        }
    }

    [JsonRpcMethod("tools/execute")]
    public async Task<AgentToolResult> ExecuteToolAsync(
        ToolExecution request,
        CancellationToken cancellationToken)
    {
        // Resolve the handler from the source table when the call names a source,
        // otherwise from the table of statically registered tools.
        IAgentToolHandler handler;
        // A non-null SourceId selects the per-source table. For example, SourceId "a" with a null
        // SourceKey looks up the key ("a", ""), and then looks up the tool id inside that entry.
        if (request.SourceId is not null)
        {
            if (!SourceTools.TryGetValue((request.SourceId, request.SourceKey ?? string.Empty), out var sourceTools)
                || !sourceTools.TryGetValue(request.ToolId, out var fromSource))
            {
                // A missing source or a missing tool reaches the host as a MethodNotFound error,
                // like an unknown static tool does.
                throw new StreamJsonRpc.LocalRpcException(
                    $"No published tool {request.ToolId} in {request.SourceId}/{request.SourceKey}.")
                { ErrorCode = (int)StreamJsonRpc.Protocol.JsonRpcErrorCode.MethodNotFound };
            }
            handler = fromSource;
        }
        else
        {
            // An unknown id throws MethodNotFound from HandlerTable.Get.
            handler = Tools.Get(request.ToolId);
        }
        var wire = request.Context;
        // Each execution gets fresh proxies bound to the handle ids carried in the request, so
        // file, process, progress and policy calls are scoped to that single invocation.
        var context = new AgentToolExecutionContext(
            wire.Owner,
            wire.RunId,
            wire.InvocationId,
            wire.ProjectId,
            wire.OriginatingSessionId,
            new RemoteFileScope(connection!, this, wire.FilesHandleId),
            wire.Policy,
            new RemoteProcessAccess(connection!, this, ProcessCapabilities, wire.ProcessesHandleId),
            new RemoteToolProgress(connection!, wire.ProgressHandleId))
        {
            AvailableTools = wire.AvailableTools,
            OperationPolicy = new RemoteToolOperationPolicy(connection!, wire.PolicyHandleId)
        };
        // The handler receives the cancellation token of this RPC request, not the process
        // stopping token.
        return await handler.ExecuteAsync(request.Input, context, cancellationToken).ConfigureAwait(false);
    }

    [JsonRpcMethod("commands/execute")]
    public async Task<CommandResult> ExecuteCommandAsync(
        CommandExecution request,
        CancellationToken cancellationToken)
    {
        // An unregistered command id throws MethodNotFound before any handler runs.
        var handler = Commands.Get(request.CommandId);
        return await handler.ExecuteAsync(request.ToInvocation(ExtensionId), cancellationToken).ConfigureAwait(false);
    }

    [JsonRpcMethod("dataStoreHolder/release")]
    public async Task<EmptyResult> ReleaseDataStoreAsync(
        DataStoreHolderCall request,
        CancellationToken cancellationToken)
    {
        // An unknown holder id throws MethodNotFound. On success EmptyResult.Value is returned, so
        // the host gets a result object.
        await DataStoreHolders.Get(request.HolderId).ReleaseAsync(cancellationToken).ConfigureAwait(false);
        return EmptyResult.Value;
    }

    [JsonRpcMethod("dataStoreHolder/reopen")]
    public async Task<EmptyResult> ReopenDataStoreAsync(
        DataStoreHolderCall request,
        CancellationToken cancellationToken)
    {
        await DataStoreHolders.Get(request.HolderId).ReopenAsync(cancellationToken).ConfigureAwait(false);
        return EmptyResult.Value;
    }

    [JsonRpcMethod("agentContext/apply")]
    public async Task<AgentTurnContextResult> ApplyTurnContextAsync(
        TurnContextApplication request,
        CancellationToken cancellationToken)
    {
        // Looks up the handler by HandlerId, and an unknown id throws MethodNotFound.
        var handler = TurnContext.Get(request.HandlerId);
        return await handler.ApplyAsync(request.ToTurn(), cancellationToken).ConfigureAwait(false);
    }

    [JsonRpcMethod("composerSource/catalog")]
    public async Task<ComposerCatalog> GetComposerCatalogAsync(
        ComposerCatalogRequest request,
        CancellationToken cancellationToken)
    {
        // All three composer calls use the namespace id as the key into the same ComposerSources
        // table.
        var source = ComposerSources.Get(request.NamespaceId);
        return await source.GetCatalogAsync(request.Scope, cancellationToken).ConfigureAwait(false);
    }

    [JsonRpcMethod("composerSource/complete")]
    public async Task<ComposerCompletion> CompleteComposerArgumentAsync(
        ComposerCompletionCall request,
        CancellationToken cancellationToken)
    {
        var source = ComposerSources.Get(request.NamespaceId);
        return await source.CompleteAsync(request.Request, cancellationToken).ConfigureAwait(false);
    }

    [JsonRpcMethod("composerSource/invoke")]
    public async Task<ComposerInvocationResult> InvokeComposerEntryAsync(
        ComposerInvocationCall request,
        CancellationToken cancellationToken)
    {
        var source = ComposerSources.Get(request.NamespaceId);
        return await source.InvokeAsync(request.Request, cancellationToken).ConfigureAwait(false);
    }

}

/// <summary>
/// Ids are compared ordinally and so are case-sensitive. TryAdd returns false for an id already
/// present and keeps the first handler.
/// </summary>
internal sealed class HandlerTable<T> where T : class
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, T> handlers =
        new(StringComparer.Ordinal);

    public bool TryAdd(string id, T handler) => handlers.TryAdd(id, handler);
    /// <summary>
    /// Removes the entry only if it still holds this same handler, using T's default equality. A
    /// stale registration therefore cannot remove a newer handler added under the same id.
    /// </summary>
    public void Remove(string id, T handler) => handlers.TryRemove(new KeyValuePair<string, T>(id, handler));

    public T Get(string id)
    {
        if (!handlers.TryGetValue(id, out var handler))
        {
            // The exception carries the JSON-RPC MethodNotFound code, which is how missing
            // handlers of every kind are reported back to the host.
            throw new StreamJsonRpc.LocalRpcException($"No handler is registered for {id}.")
            {
                ErrorCode = (int)StreamJsonRpc.Protocol.JsonRpcErrorCode.MethodNotFound
            };
        }
        return handler;
    }
}
