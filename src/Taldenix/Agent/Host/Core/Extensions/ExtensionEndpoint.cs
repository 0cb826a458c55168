/*
 * Serves one extension process over a JSON-RPC connection: it exposes host services as request
 * methods and tracks the objects it hands out as GUID-keyed handles. The nested Requests target
 * answers each call. Most calls first require a successful initialize. Calls that return a live
 * object store it through HoldAsync or Hold, so later calls name it by id and handles/dispose
 * releases it. Subscription callbacks and bus deliveries go into two ChangeQueues, and background
 * loops drain these as handles/changed notifications. Tool calls flow the other way:
 * RemoteToolHandler invokes tools/execute on the extension and lends per-call objects as temporary
 * handles.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Core.Extensions;

public sealed class ExtensionEndpoint : IAsyncDisposable
{
    /// <summary>
    /// The single JSON-RPC channel. It carries the extension's requests and the host's own calls
    /// (ping, shutdown, tools/execute, handles/changed). Its Completion task is exposed as this
    /// endpoint's Completion.
    /// </summary>
    private readonly JsonRpc connection;
    /// <summary>
    /// Identity echoed back to the extension in the initialize result; it is the only constructor
    /// argument checked for null.
    /// </summary>
    private readonly ExtensionIdentity @extension;
    private readonly PluginServiceBindings services;
    /// <summary>
    /// Invoked by context/disable with the extension's non-blank reason and the request's
    /// cancellation token.
    /// </summary>
    private readonly Func<string, CancellationToken, ValueTask> disable;
    /// <summary>
    /// Every object the extension can name by id. Parent links a subscription to the observation or
    /// watch handle it came from, so CloseAsync can drop those child entries when the parent
    /// closes. Top-level handles, lent tool-call objects and process relays have no parent.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (object Value, Guid? Parent)> handles = new();
    /// <summary>
    /// Completed by the extension's initialized notification. Both completion sources run
    /// continuations asynchronously, so awaiting code does not resume inline on the thread
    /// dispatching the RPC message.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed with the extension's own failure report from loadFailed. Only the first report
    /// counts, because TrySetResult ignores later ones.
    /// </summary>
    private readonly TaskCompletionSource<LoadFailedParams> failed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled first in DisposeAsync to end both delivery loops. It is disposed last, after the
    /// loops that read its token have finished.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Carries change notifications from subscription callbacks, queued through Queue with no
    /// expiry.
    /// </summary>
    private readonly ChangeQueue changes;
    /// <summary>
    /// Carries bus deliveries with their Expires value. It is kept apart from changes, so each
    /// stream has its own bound and its own delivery loop.
    /// </summary>
    private readonly ChangeQueue messages;
    /// <summary>
    /// Drain loops for the two queues. They are started at the end of the constructor and awaited
    /// in DisposeAsync.
    /// </summary>
    private readonly Task delivery;
    private readonly Task messageDelivery;
    /// <summary>
    /// Passed to every RemoteTurnContextHandler created by agentContext/register.
    /// </summary>
    private readonly IPluginSettings turnContext;
    /// <summary>
    /// 0 until initialize succeeds, then 1 for the rest of the endpoint's life. RequireAccepted
    /// reads it with Volatile.Read, and Initialize sets it once with Interlocked.Exchange so that a
    /// second initialize is detected.
    /// </summary>
    private int accepted;
    /// <summary>
    /// Set to 1 by the first DisposeAsync. Admit reads it before and after storing a handle to
    /// settle races with disposal.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Only extension is null-checked. services, disable and turnContext are stored as given, and
    /// time reaches only the two queues.
    /// </summary>
    public ExtensionEndpoint(
        Stream sending, Stream receiving, ExtensionIdentity extension,
        PluginServiceBindings services, Func<string, CancellationToken, ValueTask> disable,
        IPluginSettings turnContext, TimeProvider time)
    {
        this.turnContext = turnContext;
        // Both queues get the same bound, 16 × 1024 × 1024 = 16,777,216, and the same injected
        // TimeProvider.
        changes = new ChangeQueue(bound: 16L * 1024 * 1024, time: time);
        messages = new ChangeQueue(bound: 16L * 1024 * 1024, time: time);
        this.extension = extension ?? throw new ArgumentNullException(nameof(extension));
        this.services = services;
        this.disable = disable;
        // The request target is attached before StartListening, because StreamJsonRpc refuses new
        // local targets once listening has begun. The delivery loops start only after the
        // connection exists, because they send through it.
        connection = ExtensionConnection.Create(sending, receiving);
        ExtensionConnection.AddTarget(connection, new Requests(this));
        connection.StartListening();
        // Each loop runs until stopping is cancelled or the connection goes away. A fault in
        // either loop surfaces only when DisposeAsync awaits them.
        delivery = Task.Run(() => DeliverAsync(changes));
        messageDelivery = Task.Run(() => DeliverAsync(messages));
    }

    /// <summary>
    /// Neither task is ever faulted or cancelled by this class; only TrySetResult is called on
    /// them. If the extension disconnects before sending initialized or loadFailed, both stay
    /// pending, and Completion is what reports the end.
    /// </summary>
    public Task Ready => ready.Task;
    public Task<LoadFailedParams> Failed => failed.Task;
    public Task Completion => connection.Completion;

    /// <summary>
    /// SuppressThrowing lets a faulted or cancelled connection still proceed to the dispatch wait.
    /// DispatchCompletion is awaited normally, so its own failure propagates to the caller.
    /// </summary>
    internal async Task DrainIncomingAsync()
    {
        // Wait for the connection to end, then finish dispatch of the
        // messages already enqueued.
        await connection.Completion.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        await connection.DispatchCompletion.ConfigureAwait(false);
    }

    /// <summary>
    /// Count of all table entries, including lent tool-call objects, process relays and child
    /// subscriptions.
    /// </summary>
    internal int HeldHandles => handles.Count;

    /// <summary>
    /// Round-trips a ping request. The EmptyResult reply only shows that the extension is
    /// answering.
    /// </summary>
    internal Task PingAsync(CancellationToken cancellationToken)
        => connection.InvokeWithCancellationAsync<EmptyResult>("ping", [], cancellationToken);

    /// <summary>
    /// Waits for the extension's reply to shutdown before sending the exit notification, so exit
    /// never overtakes shutdown. If shutdown throws or is cancelled, exit is not sent.
    /// </summary>
    internal async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        await connection.InvokeWithCancellationAsync<EmptyResult>("shutdown", [], cancellationToken).ConfigureAwait(false);
        await connection.NotifyAsync("exit", []).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds. Later or concurrent calls return at once, even while the
        // first is still disposing.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling before the connection is disposed means the delivery loops see stopping
        // cancelled and leave through their filtered catch.
        await stopping.CancelAsync().ConfigureAwait(false);
        // Disposing the connection makes in-flight notifications fail. DeliverAsync swallows the
        // connection-lost and disposed exceptions, so the WhenAll below completes.
        connection.Dispose();
        await Task.WhenAll(delivery, messageDelivery).ConfigureAwait(false);
        // Repeats until the table stays empty, because entries can still arrive while this runs:
        // from Admit racing with disposal, from Lend, and from StartRelayAsync. Each entry is
        // removed before it is disposed, so no other path can dispose it again. Values that are
        // not IAsyncDisposable are simply dropped.
        while (!handles.IsEmpty)
        {
            foreach (var id in handles.Keys)
                if (handles.TryRemove(id, out var handle))
                    if (handle.Value is IAsyncDisposable action)
                        await action.DisposeAsync().ConfigureAwait(false);
        }
        // The queues and the token source are disposed only after both loops have returned, since
        // the loops use them.
        changes.Dispose();
        messages.Dispose();
        stopping.Dispose();
    }

    /// <summary>
    /// Takes items one at a time and sends each as a handles/changed notification, waiting for the
    /// send before the next take, so order within one queue is kept. The cancellation catch is
    /// filtered on stopping, so a cancellation from anywhere else faults the loop.
    /// </summary>
    private async Task DeliverAsync(ChangeQueue queue)
    {
        try
        {
            while (true)
            {
                var change = await queue.TakeAsync(stopping.Token).ConfigureAwait(false);
                // The value returned by TakeAsync is serialized unchanged as the notification's
                // parameter object.
                await connection.NotifyWithParameterObjectAsync("handles/changed", change).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (ConnectionLostException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Gate for every service call. Until initialize has succeeded, the extension gets error code
    /// -32002, which it can tell apart from a closed handle (-32004).
    /// </summary>
    private void RequireAccepted()
    {
        if (Volatile.Read(ref accepted) == 0)
            throw new LocalRpcException("The application has not replied to initialize.") { ErrorCode = -32002 };
    }

    /// <summary>
    /// Returns a reference when Admit stored the value. If disposal won the race, nothing else will
    /// ever see the freshly opened value, so it is disposed here and the call fails with
    /// ObjectDisposedException.
    /// </summary>
    private async ValueTask<HandleReference> AdmitAsync<T>(Guid id, T value, Guid? parent)
    {
        if (Admit(id, value!, parent)) return new(id);
        if (value is IAsyncDisposable disposable)
            await disposable.DisposeAsync().ConfigureAwait(false);
        throw new ObjectDisposedException(nameof(ExtensionEndpoint));
    }

    /// <summary>
    /// Double-checked against disposal. Suppose DisposeAsync sets disposed after the first check
    /// but before the store: the second check sees 1, and TryRemove decides who owns the value. If
    /// TryRemove takes the entry back, false tells the caller to dispose the value. If the dispose
    /// loop already took it, returning false would dispose it twice, so true is returned and the
    /// loop's disposal stands.
    /// </summary>
    private bool Admit(Guid id, object value, Guid? parent)
    {
        if (Volatile.Read(ref disposed) != 0) return false;
        handles[id] = (value, parent);
        if (Volatile.Read(ref disposed) == 0) return true;
        return !handles.TryRemove(id, out _);
    }

    /// <summary>
    /// The id is chosen before open runs, so subscription callbacks created inside open can already
    /// tag changes with it, even changes queued before Admit stores the entry. If open throws,
    /// nothing is stored. parent, when given, makes the new entry a child for CloseAsync.
    /// </summary>
    private async Task<HandleReference> HoldAsync<T>(Func<Guid, ValueTask<T>> open, Guid? parent = null)
    {
        RequireAccepted();
        var id = Guid.NewGuid();
        var value = await open(id).ConfigureAwait(false);
        return await AdmitAsync(id, value, parent).ConfigureAwait(false);
    }

    /// <summary>
    /// Adapts services that return Task&lt;T&gt; to the ValueTask-based overload. The result is
    /// stored with no parent.
    /// </summary>
    private Task<HandleReference> HoldAsync<T>(Func<Guid, Task<T>> open)
        => HoldAsync(id => new ValueTask<T>(open(id)));

    /// <summary>
    /// Synchronous variant for values already obtained, used by the files/for* calls. A null value
    /// yields a null reference in the reply instead of a handle. Otherwise the value is stored with
    /// no parent, and ObjectDisposedException is thrown if the endpoint is disposing.
    /// </summary>
    private HandleReference Hold(object? value)
    {
        if (value is null) return null!;
        var id = Guid.NewGuid();
        ObjectDisposedException.ThrowIf(!Admit(id, value, null), this);
        return new(id);
    }

    /// <summary>
    /// Resolves an id to a live object of the expected type. A missing id and an id whose object
    /// has another type give the same -32004 error; for example, a file watch id passed to
    /// fileScope/list is reported as closed. It also runs RequireAccepted, so handle-based calls
    /// need no separate check.
    /// </summary>
    private T Held<T>(Guid handleId) where T : class
    {
        RequireAccepted();
        if (handles.TryGetValue(handleId, out var handle) && handle.Value is T value) return value;
        throw new LocalRpcException($"Handle {handleId} is closed.") { ErrorCode = -32004 };
    }

    /// <summary>
    /// Removing before disposing means a second handles/dispose for the same id gets -32004 rather
    /// than disposing the value twice.
    /// </summary>
    private async Task CloseAsync(Guid handleId)
    {
        if (!handles.TryRemove(handleId, out var handle))
            throw new LocalRpcException($"Handle {handleId} is closed.") { ErrorCode = -32004 };
        if (handle.Value is IAsyncDisposable disposable)
            await disposable.DisposeAsync().ConfigureAwait(false);
        // Removes only entries whose Parent equals handleId; their own children are not visited.
        // These child entries are taken out of the table, and this loop does not call DisposeAsync
        // on them. A ConcurrentDictionary may be enumerated while entries are removed.
        foreach (var (id, child) in handles)
            if (child.Parent == handleId)
                handles.TryRemove(id, out _);
    }

    /// <summary>
    /// Callback target for every handle-based subscribe call. It enqueues on changes with no expiry
    /// and returns at once, so the publishing service never waits for the extension to receive the
    /// notification.
    /// </summary>
    private ValueTask Queue(Guid handleId, object change)
    {
        changes.Enqueue(handleId, change, null);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Stores a per-call object for one tools/execute call. Unlike Admit, it does not check
    /// disposal and sets no parent. The matching Return removes the entry without disposing it,
    /// since the object belongs to the caller's execution context.
    /// </summary>
    private Guid Lend(object value)
    {
        var id = Guid.NewGuid();
        handles[id] = (value, null);
        return id;
    }

    private void Return(Guid handleId) => handles.TryRemove(handleId, out _);

    /// <summary>
    /// Shared by processes/start and processAccess/start. The I/O mode is checked before any
    /// process starts. The relay is stored directly under a new id, and the snapshot is then read
    /// so that the reply carries both the handle and the initial state.
    /// </summary>
    private async Task<ProcessStarted> StartRelayAsync(IProcessAccess access, ProcessStartRequest request, CancellationToken cancellationToken)
    {
        RequireAccepted();
        RequireRedirected(request);
        var session = await access.StartAsync(request, cancellationToken).ConfigureAwait(false);
        var id = Guid.NewGuid();
        handles[id] = (new ProcessRelay(session, id, connection), null);
        return new(id, await session.GetSnapshotAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// JSON-RPC target whose public methods answer the names given in their JsonRpcMethod
    /// attributes. Calls that take a handle go through Held. Calls that create a long-lived object
    /// go through HoldAsync or Hold. The rest check RequireAccepted and forward to a service.
    /// </summary>
    private sealed class Requests(ExtensionEndpoint endpoint)
    {
        [JsonRpcMethod("initialize")]
        public InitializeResult Initialize(InitializeParams request)
        {
            // Compatibility is checked first, so an incompatible extension gets -32001 and
            // accepted stays 0.
            if (!ExtensionApiVersion.IsCompatible(ExtensionApiVersion.Current, request.ApiVersion))
                throw new LocalRpcException($"Extension API version {request.ApiVersion} is incompatible with {ExtensionApiVersion.Current}.")
                    { ErrorCode = -32001 };
            // The process capabilities are copied with the supported I/O modes narrowed to
            // Redirected alone. This matches RequireRedirected, which refuses any other mode for
            // this extension's processes.
            var processes = endpoint.services.Processes.Capabilities with { SupportedIoModes = new HashSet<ProcessIoMode> { ProcessIoMode.Redirected } };
            // The result is built before the flag is set, so an exception while building it leaves
            // the endpoint unaccepted and initialize can be called again.
            var result = new InitializeResult(
                ExtensionApiVersion.Current,
                endpoint.extension, processes,
                endpoint.services.PublicationSettings.Definition,
                endpoint.services.Encryption is { } encryption ? Grant(encryption) : null);
            // Exchange makes acceptance one-shot even under concurrent calls. The first call to
            // reach this line wins. Any later call gets -32600, after its own result has been
            // built and thrown away.
            if (Interlocked.Exchange(ref endpoint.accepted, 1) != 0)
                throw new LocalRpcException("initialize was already accepted.") { ErrorCode = -32600 };
            return result;
        }

        /// <summary>
        /// initialized and loadFailed are notifications handled without RequireAccepted. Repeats
        /// are ignored by TrySetResult.
        /// </summary>
        [JsonRpcMethod("initialized")]
        public void Initialized() => endpoint.ready.TrySetResult();

        [JsonRpcMethod("loadFailed")]
        public void LoadFailed(LoadFailedParams failure) => endpoint.failed.TrySetResult(failure);

        /// <summary>
        /// Closing an observation or watch handle also drops its child subscription entries through
        /// CloseAsync.
        /// </summary>
        [JsonRpcMethod("handles/dispose")]
        public async Task<EmptyResult> DisposeHandleAsync(HandleReference request)
        {
            endpoint.RequireAccepted();
            await endpoint.CloseAsync(request.HandleId).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("context/disable")]
        public async Task<EmptyResult> DisableAsync(DisableRequest request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            ArgumentException.ThrowIfNullOrWhiteSpace(request.Reason);
            await endpoint.disable(request.Reason, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// The object returned by the command service becomes the handle value, so handles/dispose,
        /// or endpoint disposal, disposes it when it is IAsyncDisposable. The remote handler calls
        /// back over the same connection under the command id.
        /// </summary>
        [JsonRpcMethod("commands/register")]
        public Task<HandleReference> RegisterCommandAsync(CommandRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Commands.RegisterAsync(
                request.CommandId, new RemoteCommandHandler(endpoint.connection, request.CommandId), cancellationToken));

        [JsonRpcMethod("commands/invoke")]
        public Task<CommandResult> InvokeCommandAsync(CommandInvocation request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Commands.InvokeAsync(request, cancellationToken);
        }

        /// <summary>
        /// Same registration pattern as commands/register; this handler also receives the
        /// endpoint's turn-context settings.
        /// </summary>
        [JsonRpcMethod("agentContext/register")]
        public Task<HandleReference> RegisterTurnContextAsync(TurnContextRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.AgentContext.RegisterAsync(
                request.HandlerId, new RemoteTurnContextHandler(endpoint.connection, request.HandlerId, endpoint.turnContext), cancellationToken));

        [JsonRpcMethod("composer/registerSource")]
        public Task<HandleReference> RegisterComposerSourceAsync(ComposerSourceRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Composer.RegisterSourceAsync(
                request.NamespaceId, new RemoteComposerSource(endpoint.connection, request.NamespaceId), cancellationToken));

        [JsonRpcMethod("persistence/exists")]
        public async Task<ExistsResult> ExistsAsync(PersistenceAsset request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.Persistence.ExistsAsync(request.StoreName, request.AssetName, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// A null stream from persistence becomes a null Data, so the extension can tell a missing
        /// asset from an empty one (an empty array). Otherwise the whole stream is buffered in
        /// memory and returned as one array, and the source stream is disposed once the copy ends
        /// or fails.
        /// </summary>
        [JsonRpcMethod("persistence/openRead")]
        public async Task<DataResult> OpenReadAsync(PersistenceAsset request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var content = await endpoint.services.Persistence.OpenReadAsync(request.StoreName, request.AssetName, cancellationToken).ConfigureAwait(false);
            if (content is null) return new(null);
            await using (content.ConfigureAwait(false))
            {
                using var copy = new MemoryStream();
                await content.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
                return new(copy.ToArray());
            }
        }

        [JsonRpcMethod("persistence/save")]
        public async Task<EmptyResult> SaveAsync(PersistenceSave request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            ArgumentNullException.ThrowIfNull(request.Data);
            using var content = new MemoryStream(request.Data, writable: false);
            await endpoint.services.Persistence.SaveAsync(request.StoreName, request.AssetName, content, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("persistence/delete")]
        public async Task<EmptyResult> DeleteAsync(PersistenceAsset request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            await endpoint.services.Persistence.DeleteAsync(request.StoreName, request.AssetName, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("persistence/enumerate")]
        public async Task<AssetNamesResult> EnumerateAsync(PersistenceQuery request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.Persistence.EnumerateAsync(request.StoreName, request.AssetNamePrefix, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// An extension whose initialize result carried no encryption grant gets -32005 here.
        /// </summary>
        [JsonRpcMethod("encryption/report")]
        public async Task<EmptyResult> ReportEncryptionAsync(EncryptionReport request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var encryption = endpoint.services.Encryption
                ?? throw new LocalRpcException("This extension does not subscribe to encryption.")
                    { ErrorCode = -32005 };
            await encryption.ReportAsync(request.State, request.FailureCategory, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// With no key, the grant carries a null key, version 0 and the directive. With a key, a
        /// fresh 32-byte array is filled through the key's CopyTo and sent with the key's version.
        /// </summary>
        private static ExtensionEncryption Grant(PluginEncryption encryption)
        {
            if (encryption.Key is not { } key) return new(null, 0, encryption.Directive);
            var bytes = new byte[32];
            key.CopyTo(bytes);
            return new(bytes, key.KeyVersion, encryption.Directive);
        }

        [JsonRpcMethod("secureStore/read")]
        public async Task<SecretValue> ReadSecretAsync(SecretKey request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.SecureStore.ReadAsync(request.Key, cancellationToken).ConfigureAwait(false));
        }

        [JsonRpcMethod("secureStore/save")]
        public async Task<EmptyResult> SaveSecretAsync(SecretSave request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            // Null values are refused; removing a secret goes through secureStore/delete instead.
            ArgumentNullException.ThrowIfNull(request.Value);
            await endpoint.services.SecureStore.SaveAsync(request.Key, request.Value, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("secureStore/delete")]
        public async Task<EmptyResult> DeleteSecretAsync(SecretKey request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            await endpoint.services.SecureStore.DeleteAsync(request.Key, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("settings/get")]
        public async Task<SettingsStored> GetSettingsAsync(SettingsRead request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            // The reply echoes the requested project id alongside the stored project and user
            // values.
            var stored = await endpoint.services.Settings.GetAsync(new(request.ProjectId), cancellationToken).ConfigureAwait(false);
            return new(request.ProjectId, stored.StoredProject, stored.StoredUser);
        }

        /// <summary>
        /// Read-modify-write of the whole settings object. Set entries are applied first, then each
        /// Cleared key is changed to null, so a key listed in both ends up cleared. Example: Set
        /// {a: 1} with Cleared [a] saves a as null.
        /// </summary>
        [JsonRpcMethod("settings/save")]
        public async Task<EmptyResult> SaveSettingsAsync(SettingsSave request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var values = await endpoint.services.Settings.GetAsync(new(request.ProjectId), cancellationToken).ConfigureAwait(false);
            foreach (var (key, value) in request.Set) values.Change(key, value);
            foreach (var key in request.Cleared) values.Change(key, null);
            await endpoint.services.Settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// The callback ignores its second argument and queues each change under the new handle's
        /// id. Closing the handle disposes what SubscribeAsync returned, when that object is
        /// IAsyncDisposable.
        /// </summary>
        [JsonRpcMethod("settings/subscribe")]
        public Task<HandleReference> SubscribeSettingsAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => endpoint.services.Settings.SubscribeAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        [JsonRpcMethod("settings/get-structured")]
        public async Task<StructuredSettingView> GetStructuredSettingsAsync(StructuredSettingsRead request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return await endpoint.services.Settings.GetStructuredAsync(request.Key, new(request.ProjectId), cancellationToken).ConfigureAwait(false);
        }

        [JsonRpcMethod("settings/change-structured")]
        public async Task<StructuredChangeResult> ChangeStructuredSettingsAsync(StructuredChange request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return await endpoint.services.Settings.ChangeStructuredAsync(request, cancellationToken).ConfigureAwait(false);
        }

        [JsonRpcMethod("prompts/showUrlAction")]
        public Task<HandleReference> ShowUrlActionAsync(UrlActionPrompt prompt, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Prompts.ShowUrlActionAsync(prompt, cancellationToken));

        [JsonRpcMethod("urlAction/read")]
        public Task<UrlPromptAction> ReadUrlActionAsync(HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IUrlActionPromptLease>(request.HandleId).ReadActionAsync(cancellationToken);

        [JsonRpcMethod("urlAction/update")]
        public Task UpdateUrlActionAsync(UrlActionUpdateParams request, CancellationToken cancellationToken)
            => endpoint.Held<IUrlActionPromptLease>(request.HandleId).UpdateAsync(request.Prompt, cancellationToken);

        [JsonRpcMethod("urlAction/complete")]
        public async Task<EmptyResult> CompleteUrlActionAsync(HandleReference request, CancellationToken cancellationToken)
        {
            await endpoint.Held<IUrlActionPromptLease>(request.HandleId).CompleteAsync(cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("prompts/confirm")]
        public Task<ConfirmResult> ConfirmAsync(ConfirmPrompt prompt, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.ConfirmAsync(prompt, cancellationToken);
        }

        [JsonRpcMethod("prompts/ask")]
        public Task<AskResult> AskAsync(AskPrompt prompt, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.AskAsync(prompt, cancellationToken);
        }

        [JsonRpcMethod("prompts/askForm")]
        public Task<FormResult> AskFormAsync(FormPrompt prompt, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.AskFormAsync(prompt, cancellationToken);
        }

        [JsonRpcMethod("prompts/enterSecret")]
        public Task<SecretResult> EnterSecretAsync(SecretPrompt prompt, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.EnterSecretAsync(prompt, cancellationToken);
        }

        [JsonRpcMethod("prompts/requestConsent")]
        public Task<ConsentResult> RequestConsentAsync(ConsentPrompt prompt, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.RequestConsentAsync(prompt, cancellationToken);
        }

        /// <summary>
        /// The observation becomes a handle used by consentObservation/getSnapshot and
        /// consentObservation/subscribe.
        /// </summary>
        [JsonRpcMethod("prompts/observeConsent")]
        public Task<HandleReference> ObserveConsentAsync(ConsentSubject subject, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.HoldAsync(_ => endpoint.services.Prompts.ObserveConsentAsync(subject, cancellationToken));
        }

        [JsonRpcMethod("prompts/revokeConsent")]
        public Task<ConsentState> RevokeConsentAsync(ConsentSubject subject, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Prompts.RevokeConsentAsync(subject, cancellationToken);
        }

        [JsonRpcMethod("consentObservation/getSnapshot")]
        public Task<ConsentSnapshot> GetConsentSnapshotAsync(HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IConsentObservation>(request.HandleId).GetSnapshotAsync(cancellationToken);

        /// <summary>
        /// Held validates the observation before the subscription is made. The subscription's
        /// parent is the observation, so closing the observation also drops the subscription's
        /// entry.
        /// </summary>
        [JsonRpcMethod("consentObservation/subscribe")]
        public Task<HandleReference> SubscribeConsentAsync(HandleReference request, CancellationToken cancellationToken)
        {
            var observation = endpoint.Held<IConsentObservation>(request.HandleId);
            return endpoint.HoldAsync(id => observation.SubscribeAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken), request.HandleId);
        }

        [JsonRpcMethod("notifications/notify")]
        public Task<NotificationResult> NotifyAsync(Notification notification, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Notifications.NotifyAsync(notification, cancellationToken);
        }

        [JsonRpcMethod("bus/publish")]
        public async Task<EmptyResult> PublishAsync(BusPublication request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            await endpoint.services.Bus.PublishAsync(request.Topic, request.Payload, request.Retain, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// Bus deliveries go to the messages queue rather than changes, carrying the delivery's
        /// Expires value, and are sent by the second delivery loop.
        /// </summary>
        [JsonRpcMethod("bus/subscribe")]
        public Task<HandleReference> SubscribeBusAsync(BusFilter request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => endpoint.services.Bus.SubscribeExpiringAsync(
                request.TopicFilter, (delivery, _) =>
                {
                    endpoint.messages.Enqueue(id, delivery.Message, delivery.Expires);
                    return ValueTask.CompletedTask;
                }, cancellationToken));

        [JsonRpcMethod("dataStore/getProjectDirectory")]
        public async Task<DirectoryResult> GetProjectDataStoreDirectoryAsync(ProjectDataStoreRequest request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.DataStore.GetProjectDirectoryAsync(request.ProjectId, cancellationToken).ConfigureAwait(false));
        }

        [JsonRpcMethod("dataStore/getDirectory")]
        public async Task<DirectoryResult> GetDataStoreDirectoryAsync(DataStoreRequest request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.DataStore.GetDirectoryAsync(request.Owner, cancellationToken).ConfigureAwait(false));
        }

        [JsonRpcMethod("dataStore/getUserDirectory")]
        public async Task<DirectoryResult> GetUserDataStoreDirectoryAsync(CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.DataStore.GetUserDirectoryAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The holder id is validated before HoldAsync, so a blank id is refused with
        /// ArgumentException even before acceptance is checked.
        /// </summary>
        [JsonRpcMethod("dataStore/hold")]
        public Task<HandleReference> HoldDataStoreAsync(DataStoreHolderCall request, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(request.HolderId);
            return endpoint.HoldAsync(_ => endpoint.services.DataStore.HoldAsync(
                new RemoteDataStoreHolder(endpoint.connection, request.HolderId), cancellationToken));
        }

        [JsonRpcMethod("dataStore/getSharedTemporaryDirectory")]
        public async Task<DirectoryResult> GetSharedTemporaryDataStoreDirectoryAsync(CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.DataStore.GetSharedTemporaryDirectoryAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// File scopes are stored through the synchronous Hold after the service returns, and a
        /// null scope becomes a null reply. The session, worker and application scope calls below
        /// follow the same pattern.
        /// </summary>
        [JsonRpcMethod("files/forProject")]
        public async Task<HandleReference> FilesForProjectAsync(ProjectIdParams request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var scope = await endpoint.services.Files.ForProjectAsync(request.ProjectId, cancellationToken).ConfigureAwait(false);
            return endpoint.Hold(scope);
        }

        [JsonRpcMethod("files/forSession")]
        public async Task<HandleReference> FilesForSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var scope = await endpoint.services.Files.ForSessionAsync(request.SessionId, cancellationToken).ConfigureAwait(false);
            return endpoint.Hold(scope);
        }

        [JsonRpcMethod("files/forWorker")]
        public async Task<HandleReference> FilesForWorkerAsync(WorkerFilesParams request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var scope = await endpoint.services.Files.ForWorkerAsync(request.WorkerId, cancellationToken).ConfigureAwait(false);
            return endpoint.Hold(scope);
        }

        [JsonRpcMethod("files/forApplication")]
        public async Task<HandleReference> FilesForApplicationAsync(CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            var scope = await endpoint.services.Files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
            return endpoint.Hold(scope);
        }

        [JsonRpcMethod("fileScope/getSnapshot")]
        public Task<FileScopeSnapshot> GetScopeSnapshotAsync(HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IFileScope>(request.HandleId).GetSnapshotAsync(cancellationToken);

        [JsonRpcMethod("fileScope/getInfo")]
        public Task<FileEntry> GetInfoAsync(PathParams request, CancellationToken cancellationToken)
            => endpoint.Held<IFileScope>(request.HandleId).GetInfoAsync(request.Path, cancellationToken);

        [JsonRpcMethod("fileScope/inspect")]
        public Task<FileInspection> InspectAsync(PathParams request, CancellationToken cancellationToken)
            => endpoint.Held<IFileScope>(request.HandleId).InspectAsync(request.Path, cancellationToken);

        [JsonRpcMethod("fileScope/list")]
        public Task<IReadOnlyList<FileEntry>> ListAsync(DirectoryParams request, CancellationToken cancellationToken)
            => endpoint.Held<IFileScope>(request.HandleId).ListAsync(request.Directory, cancellationToken);

        /// <summary>
        /// The returned stream is buffered whole into memory and disposed after the copy.
        /// </summary>
        [JsonRpcMethod("fileScope/openRead")]
        public async Task<DataResult> OpenReadFileAsync(PathParams request, CancellationToken cancellationToken)
        {
            var content = await endpoint.Held<IFileScope>(request.HandleId).OpenReadAsync(request.Path, cancellationToken).ConfigureAwait(false);
            await using (content.ConfigureAwait(false))
            {
                using var copy = new MemoryStream();
                await content.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
                return new(copy.ToArray());
            }
        }

        /// <summary>
        /// Null data is refused before the scope is looked up, so a missing body is reported even
        /// for a closed handle.
        /// </summary>
        [JsonRpcMethod("fileScope/write")]
        public Task<EmptyResult> WriteFileAsync(FileWriteParams request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request.Data);
            return Empty(endpoint.Held<IFileScope>(request.HandleId)
                .WriteAsync(request.Path, request.Data, request.Options, cancellationToken));
        }

        [JsonRpcMethod("fileScope/createDirectory")]
        public Task<EmptyResult> CreateDirectoryAsync(PathParams request, CancellationToken cancellationToken)
            => Empty(endpoint.Held<IFileScope>(request.HandleId).CreateDirectoryAsync(request.Path, cancellationToken));

        /// <summary>
        /// Held runs first, so a closed handle is reported before the writes are examined. Every
        /// wire write is converted, and a null entry or null content fails the whole call.
        /// RefuseOversized returns either a ready result, which is sent back without touching the
        /// scope, or null to let the batch proceed.
        /// </summary>
        [JsonRpcMethod("fileScope/writeConditionalBatch")]
        public Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(ConditionalWriteBatchParams request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request.Writes);
            var scope = endpoint.Held<IFileScope>(request.HandleId);
            var writes = request.Writes.Select(ConditionalWrite).ToArray();
            return Taldenix.Agent.Extensions.Protocol.ConditionalWriteBatchLimit.RefuseOversized(writes)
                is { } oversized ? Task.FromResult(oversized) :
                scope.WriteConditionalBatchAsync(writes, cancellationToken);
        }

        /// <summary>
        /// A present Mode is cast straight to UnixFileMode, and an absent one stays null. The
        /// base64 content is passed on as the string it arrived as.
        /// </summary>
        private static ConditionalFileWrite ConditionalWrite(ConditionalFileWriteWire write)
        {
            ArgumentNullException.ThrowIfNull(write);
            ArgumentNullException.ThrowIfNull(write.ContentBase64);
            return new(write.Path, write.ExpectedHash, write.ContentBase64, write.CreateParents,
                write.Mode is { } mode ? (UnixFileMode)mode : null);
        }

        [JsonRpcMethod("fileScope/move")]
        public async Task<FileOperationResult> MoveAsync(FileTransferParams request, CancellationToken cancellationToken)
            => new(await endpoint.Held<IFileScope>(request.HandleId).MoveAsync(request.Source, request.Destination, cancellationToken).ConfigureAwait(false));

        [JsonRpcMethod("fileScope/copy")]
        public async Task<FileOperationResult> CopyAsync(FileTransferParams request, CancellationToken cancellationToken)
            => new(await endpoint.Held<IFileScope>(request.HandleId).CopyAsync(request.Source, request.Destination, cancellationToken).ConfigureAwait(false));

        [JsonRpcMethod("fileScope/setMode")]
        public async Task<FileOperationResult> SetModeAsync(FileModeParams request, CancellationToken cancellationToken)
            => new(await endpoint.Held<IFileScope>(request.HandleId).SetModeAsync(request.Path, (UnixFileMode)request.Mode, cancellationToken).ConfigureAwait(false));

        [JsonRpcMethod("fileScope/moveToTrash")]
        public async Task<FileOperationResult> MoveToTrashAsync(PathParams request, CancellationToken cancellationToken)
            => new(await endpoint.Held<IFileScope>(request.HandleId).MoveToTrashAsync(request.Path, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// The watch is stored with no parent, so closing the file scope leaves the watch handle in
        /// place. fileWatch/subscribe, by contrast, links its subscription to the watch.
        /// </summary>
        [JsonRpcMethod("fileScope/watch")]
        public Task<HandleReference> WatchAsync(FileWatchParams request, CancellationToken cancellationToken)
        {
            var scope = endpoint.Held<IFileScope>(request.HandleId);
            return endpoint.HoldAsync(_ => scope.WatchAsync(request.Request, cancellationToken));
        }

        [JsonRpcMethod("fileWatch/getSnapshot")]
        public Task<FileWatchSnapshot> GetWatchSnapshotAsync(HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IFileWatch>(request.HandleId).GetSnapshotAsync(cancellationToken);

        /// <summary>
        /// The subscription's parent is the watch, so closing the watch also removes this entry.
        /// </summary>
        [JsonRpcMethod("fileWatch/subscribe")]
        public Task<HandleReference> SubscribeWatchAsync(HandleReference request, CancellationToken cancellationToken)
        {
            var watch = endpoint.Held<IFileWatch>(request.HandleId);
            return endpoint.HoldAsync(id => watch.SubscribeAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken), request.HandleId);
        }

        [JsonRpcMethod("processes/start")]
        public Task<ProcessStarted> StartProcessAsync(RequestParams<ProcessStartRequest> request, CancellationToken cancellationToken)
            => endpoint.StartRelayAsync(endpoint.services.Processes, request.Request, cancellationToken);

        /// <summary>
        /// Runs a process to completion through the service. As with starts, only redirected I/O is
        /// allowed, and no handle is created.
        /// </summary>
        [JsonRpcMethod("processes/run")]
        public Task<ProcessRunResult> RunProcessAsync(RequestParams<ProcessRunRequest> request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            RequireRedirected(request.Request.Start);
            return endpoint.services.Processes.RunAsync(request.Request, cancellationToken);
        }

        [JsonRpcMethod("processSession/getSnapshot")]
        public Task<ProcessSnapshot> GetProcessSnapshotAsync(HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<ProcessRelay>(request.HandleId).Session.GetSnapshotAsync(cancellationToken);

        /// <summary>
        /// A session without standard input fails with InvalidOperationException. Each write is
        /// flushed at once so the process receives the data without waiting for more input.
        /// </summary>
        [JsonRpcMethod("processSession/write")]
        public async Task<EmptyResult> WriteProcessAsync(WriteParams request, CancellationToken cancellationToken)
        {
            var input = endpoint.Held<ProcessRelay>(request.HandleId).Session.StandardInput
                ?? throw new InvalidOperationException("The process has no standard input.");
            await input.WriteAsync(request.Data, cancellationToken).ConfigureAwait(false);
            await input.FlushAsync(cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// Disposing standard input closes it, while the relay handle stays open for snapshots and
        /// stop requests. A session without standard input makes this a no-op.
        /// </summary>
        [JsonRpcMethod("processSession/closeInput")]
        public async Task<EmptyResult> CloseProcessInputAsync(HandleReference request)
        {
            var input = endpoint.Held<ProcessRelay>(request.HandleId).Session.StandardInput;
            if (input is not null) await input.DisposeAsync().ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("processSession/requestStop")]
        public Task<EmptyResult> RequestStopAsync(HandleReference request, CancellationToken cancellationToken)
            => Empty(endpoint.Held<ProcessRelay>(request.HandleId).Session.RequestStopAsync(cancellationToken));

        [JsonRpcMethod("processSession/forceStop")]
        public Task<EmptyResult> ForceStopAsync(HandleReference request, CancellationToken cancellationToken)
            => Empty(endpoint.Held<ProcessRelay>(request.HandleId).Session.ForceStopAsync(cancellationToken));

        [JsonRpcMethod("models/list")]
        public Task<IReadOnlyList<ModelChoice>> ListModelsAsync(CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Models.ListAsync(cancellationToken);
        }

        [JsonRpcMethod("models/listConnections")]
        public Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Models.ListConnectionsAsync(cancellationToken);
        }

        [JsonRpcMethod("inference/complete")]
        public Task<PluginTurnResult> CompleteAsync(CompleteParams request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return endpoint.services.Inference.RunTurnAsync(request.ConnectionId, request.Request, cancellationToken);
        }

        private ISessionManager Sessions
        {
            get
            {
                endpoint.RequireAccepted();
                return endpoint.services.Sessions;
            }
        }

        private IBackgroundWorkers Workers
        {
            get
            {
                endpoint.RequireAccepted();
                return endpoint.services.BackgroundWorkers;
            }
        }

        [JsonRpcMethod("sessions/projectStart")]
        public Task<ProjectSessionStartResult> StartProjectSessionAsync(
            ProjectSessionStartParams request, CancellationToken cancellationToken)
            => Sessions.StartProjectSessionAsync(request.Source, request.Task, cancellationToken);

        [JsonRpcMethod("sessions/projectRead")]
        public Task<SessionSnapshot> ReadProjectSessionAsync(
            ProjectSessionParams request, CancellationToken cancellationToken)
            => Sessions.ReadProjectSessionAsync(request.Source, request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/projectSteer")]
        public Task<ProjectSessionSteerResult> SteerProjectSessionAsync(
            ProjectSessionSteerParams request, CancellationToken cancellationToken)
            => Sessions.SteerProjectSessionAsync(request.Source, request.SessionId, request.Text, cancellationToken);

        [JsonRpcMethod("sessions/projectStop")]
        public Task<SessionStopResult> StopProjectSessionAsync(
            ProjectSessionParams request, CancellationToken cancellationToken)
            => Sessions.StopProjectSessionAsync(request.Source, request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/projectResume")]
        public Task<SessionSnapshot> ResumeProjectSessionAsync(
            ProjectSessionParams request, CancellationToken cancellationToken)
            => Sessions.ResumeProjectSessionAsync(request.Source, request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/projectClear")]
        public Task<SessionClearResult> ClearProjectSessionAsync(
            ProjectSessionParams request, CancellationToken cancellationToken)
            => Sessions.ClearProjectSessionAsync(request.Source, request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/projectRename")]
        public Task<SessionSnapshot> RenameProjectSessionAsync(
            ProjectSessionRenameParams request, CancellationToken cancellationToken)
            => Sessions.RenameProjectSessionAsync(request.Source, request.SessionId, request.Title, cancellationToken);

        [JsonRpcMethod("sessions/projectArchive")]
        public Task<EmptyResult> ArchiveProjectSessionAsync(
            ProjectSessionParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ArchiveProjectSessionAsync(request.Source, request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/sendMessage")]
        public Task<ConversationMessageResult> SendMessageAsync(
            SendMessageParams request, CancellationToken cancellationToken)
            => Sessions.SendMessageAsync(request.Source, request.Request, cancellationToken);

        [JsonRpcMethod("sessions/cancelQuestion")]
        public Task<ConversationMessageResult> CancelQuestionAsync(
            CancelQuestionParams request, CancellationToken cancellationToken)
            => Sessions.CancelQuestionAsync(
                request.Source, request.QuestionId, request.ExpectedRevision, cancellationToken);

        [JsonRpcMethod("sessions/readQuestions")]
        public Task<IReadOnlyList<ConversationMessageSnapshot>> ReadQuestionsAsync(
            ConversationSourceParams request, CancellationToken cancellationToken)
            => Sessions.ReadQuestionsAsync(request.Source, cancellationToken);

        [JsonRpcMethod("sessions/readPeers")]
        public Task<IReadOnlyList<ConversationPeerSnapshot>> ReadPeersAsync(
            ReadPeersParams request, CancellationToken cancellationToken)
            => Sessions.ReadPeersAsync(request.Source, request.ShowAll, cancellationToken);

        [JsonRpcMethod("sessions/setFocus")]
        public Task<ConversationCommandStatus> SetFocusAsync(
            SetFocusParams request, CancellationToken cancellationToken)
            => Sessions.SetFocusAsync(request.Source, request.Focus, cancellationToken);

        [JsonRpcMethod("sessions/askHuman")]
        public Task<HumanQuestionResult> AskHumanAsync(
            AskHumanParams request, CancellationToken cancellationToken)
            => Sessions.AskHumanAsync(request.Source, request.Payload, request.RelatedQuestionId, cancellationToken);

        [JsonRpcMethod("sessions/closeHumanQuestion")]
        public Task<HumanQuestionResult> CloseHumanQuestionAsync(
            CloseHumanQuestionParams request, CancellationToken cancellationToken)
            => Sessions.CloseHumanQuestionAsync(request.QuestionId, request.Outcome, cancellationToken);

        [JsonRpcMethod("sessions/readOpenHumanQuestions")]
        public Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
            CancellationToken cancellationToken)
            => Sessions.ReadOpenHumanQuestionsAsync(cancellationToken);

        [JsonRpcMethod("sessions/getProject")]
        public Task<ProjectSnapshot> GetProjectAsync(ProjectIdParams request, CancellationToken cancellationToken)
            => Sessions.GetProjectAsync(request.ProjectId, cancellationToken);

        [JsonRpcMethod("sessions/getProjectConfiguration")]
        public Task<ProjectConfiguration> GetProjectConfigurationAsync(
            ProjectIdParams request, CancellationToken cancellationToken)
            => Sessions.GetProjectConfigurationAsync(request.ProjectId, cancellationToken);

        [JsonRpcMethod("sessions/listProjects")]
        public Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(ShowArchivedParams request, CancellationToken cancellationToken)
            => Sessions.ListProjectsAsync(request.ShowArchived, cancellationToken);

        [JsonRpcMethod("sessions/addProject")]
        public Task<ProjectSnapshot> AddProjectAsync(RequestParams<ProjectCreate> request, CancellationToken cancellationToken)
            => Sessions.AddProjectAsync(request.Request, cancellationToken);

        [JsonRpcMethod("sessions/updateProject")]
        public Task<EmptyResult> UpdateProjectAsync(RequestParams<ProjectUpdate> request, CancellationToken cancellationToken)
            => Empty(Sessions.UpdateProjectAsync(request.Request, cancellationToken));

        [JsonRpcMethod("sessions/archiveProject")]
        public Task<EmptyResult> ArchiveProjectAsync(ProjectIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ArchiveProjectAsync(request.ProjectId, cancellationToken));

        [JsonRpcMethod("sessions/restoreProject")]
        public Task<EmptyResult> RestoreProjectAsync(ProjectIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.RestoreProjectAsync(request.ProjectId, cancellationToken));

        [JsonRpcMethod("sessions/deleteProject")]
        public Task<EmptyResult> DeleteProjectAsync(ProjectIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.DeleteProjectAsync(request.ProjectId, cancellationToken));

        [JsonRpcMethod("sessions/getSession")]
        public Task<SessionSnapshot> GetSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Sessions.GetSessionAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/isSessionOpen")]
        public Task<bool> IsSessionOpenAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Sessions.IsSessionOpenAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/getSelection")]
        public Task<SessionSelection> GetSelectionAsync(CancellationToken cancellationToken)
            => Sessions.GetSelectionAsync(cancellationToken);

        [JsonRpcMethod("sessions/listSessions")]
        public Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(ListSessionsParams request, CancellationToken cancellationToken)
            => Sessions.ListSessionsAsync(request.ProjectId, request.ShowArchived, request.Kind, cancellationToken);

        [JsonRpcMethod("sessions/listAllSessions")]
        public Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(CancellationToken cancellationToken)
            => Sessions.ListAllSessionsAsync(cancellationToken);

        [JsonRpcMethod("sessions/createSession")]
        public Task<SessionSnapshot> CreateSessionAsync(ProjectIdParams request, CancellationToken cancellationToken)
            => Sessions.CreateSessionAsync(request.ProjectId, cancellationToken);

        [JsonRpcMethod("sessions/selectSession")]
        public Task<EmptyResult> SelectSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.SelectSessionAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/updateSession")]
        public Task<SessionUpdateResult> UpdateSessionAsync(RequestParams<SessionUpdate> request, CancellationToken cancellationToken)
            => Sessions.UpdateSessionAsync(request.Request, cancellationToken);

        [JsonRpcMethod("sessions/archiveSession")]
        public Task<EmptyResult> ArchiveSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ArchiveSessionAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/restoreSession")]
        public Task<EmptyResult> RestoreSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.RestoreSessionAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/deleteSession")]
        public Task<EmptyResult> DeleteSessionAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.DeleteSessionAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/enqueuePrompt")]
        public Task<Guid> EnqueuePromptAsync(EnqueuePromptParams request, CancellationToken cancellationToken)
            => Sessions.EnqueuePromptAsync(request.SessionId, request.Input, cancellationToken);

        [JsonRpcMethod("sessions/prepareDraft")]
        public Task<DraftPreparationResult> PrepareDraftAsync(PrepareDraftParams request, CancellationToken cancellationToken)
            => Sessions.PrepareDraftAsync(request.SessionId, request.Prompt, request.ExpectedDraftRevision, cancellationToken);

        [JsonRpcMethod("sessions/steer")]
        public Task<SteerResult> SteerAsync(PromptParams request, CancellationToken cancellationToken)
            => Sessions.SteerAsync(request.SessionId, request.PromptId, cancellationToken);

        [JsonRpcMethod("sessions/stop")]
        public Task<SessionStopResult> StopAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Sessions.StopAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/resumeQueue")]
        public Task<EmptyResult> ResumeQueueAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ResumeQueueAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/clearQueue")]
        public Task<EmptyResult> ClearQueueAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ClearQueueAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/reconcilePrompt")]
        public Task<EmptyResult> ReconcilePromptAsync(ReconcilePromptParams request, CancellationToken cancellationToken)
            => Empty(Sessions.ReconcilePromptAsync(request.SessionId, request.PromptId, request.Resolution, cancellationToken));

        [JsonRpcMethod("sessions/compact")]
        public Task<SessionCompactionResult> CompactAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Sessions.CompactAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/fork")]
        public Task<SessionSnapshot> ForkAsync(ForkParams request, CancellationToken cancellationToken)
            => Sessions.ForkAsync(request.SessionId, request.Point, request.Title, cancellationToken);

        [JsonRpcMethod("sessions/readTranscript")]
        public Task<TranscriptResult> ReadTranscriptAsync(ReadTranscriptParams request, CancellationToken cancellationToken)
            => Sessions.ReadTranscriptAsync(request.Owner, request.Page, cancellationToken);

        [JsonRpcMethod("sessions/readChatHistoryText")]
        public Task<string> ReadChatHistoryTextAsync(SessionIdParams request, CancellationToken cancellationToken)
            => Sessions.ReadChatHistoryTextAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/readModelContext")]
        public Task<ModelContextSnapshot> ReadModelContextAsync(ModelContextParams request, CancellationToken cancellationToken)
            => Sessions.ReadModelContextAsync(request.Owner, request.ContextId, cancellationToken);

        [JsonRpcMethod("sessions/listExecutionContexts")]
        public Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(OwnerParams request, CancellationToken cancellationToken)
            => Sessions.ListExecutionContextsAsync(request.Owner, cancellationToken);

        [JsonRpcMethod("sessions/readWorkspace")]
        public Task<OwnerWorkspaceSnapshot> ReadWorkspaceAsync(OwnerParams request, CancellationToken cancellationToken)
            => Sessions.ReadWorkspaceAsync(request.Owner, cancellationToken);

        [JsonRpcMethod("sessions/startWorkspace")]
        public Task<SessionWorkspaceOutcome> StartWorkspaceAsync(StartWorkspaceParams request, CancellationToken cancellationToken)
            => Sessions.StartSessionWorkspaceAsync(request.SessionId, request.Branch, request.SourceRef, cancellationToken);

        [JsonRpcMethod("sessions/startWorktree")]
        public Task<SessionWorkspaceOutcome> StartWorktreeAsync(StartWorktreeParams request, CancellationToken cancellationToken)
            => Sessions.StartSessionWorktreeAsync(request.SessionId, request.Branch, request.Repository, request.SourceRef, cancellationToken);

        [JsonRpcMethod("sessions/selectWorktree")]
        public Task<SessionWorkspaceOutcome> SelectWorktreeAsync(SessionPathParams request, CancellationToken cancellationToken)
            => Sessions.SelectSessionWorktreeAsync(request.SessionId, request.Path, cancellationToken);

        [JsonRpcMethod("sessions/repairWorkspace")]
        public Task<SessionRepairOutcome> RepairWorkspaceAsync(RepairWorkspaceParams request, CancellationToken cancellationToken)
            => Sessions.RepairSessionWorkspaceAsync(request.SessionId, request.Path, cancellationToken);

        /// <summary>
        /// The session subscriptions below follow the settings/subscribe pattern: changes are
        /// queued under the new handle's id, and the handle has no parent.
        /// </summary>
        [JsonRpcMethod("sessions/subscribeProjects")]
        public Task<HandleReference> SubscribeProjectsAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Sessions.SubscribeProjectsAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        [JsonRpcMethod("sessions/subscribeSessions")]
        public Task<HandleReference> SubscribeSessionsAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Sessions.SubscribeSessionsAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        [JsonRpcMethod("sessions/subscribeSelection")]
        public Task<HandleReference> SubscribeSelectionAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Sessions.SubscribeSelectionAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        [JsonRpcMethod("sessions/subscribeResponses")]
        public Task<HandleReference> SubscribeResponsesAsync(SessionIdParams request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Sessions.SubscribeResponsesAsync(request.SessionId,
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        [JsonRpcMethod("sessions/subscribeAllResponses")]
        public Task<HandleReference> SubscribeAllResponsesAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Sessions.SubscribeAllResponsesAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        /// <summary>
        /// Observation handles returned here and by observeBackgroundOutput become parents for the
        /// matching subscribe calls further down.
        /// </summary>
        [JsonRpcMethod("sessions/observeBackgroundResources")]
        public Task<HandleReference> ObserveBackgroundResourcesAsync(
            BackgroundSessionParams request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => Sessions.ObserveBackgroundResourcesAsync(request.SessionId, cancellationToken));

        [JsonRpcMethod("sessions/listBackgroundResources")]
        public Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(
            BackgroundSessionParams request, CancellationToken cancellationToken)
            => Sessions.ListBackgroundResourcesAsync(request.SessionId, cancellationToken);

        [JsonRpcMethod("sessions/observeBackgroundOutput")]
        public Task<HandleReference> ObserveBackgroundOutputAsync(
            BackgroundKeyParams request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => Sessions.ObserveBackgroundOutputAsync(request.Key, cancellationToken));

        [JsonRpcMethod("sessions/readBackgroundOutput")]
        public Task<BackgroundOutputRead> ReadBackgroundOutputAsync(
            BackgroundReadParams request, CancellationToken cancellationToken)
            => Sessions.ReadBackgroundOutputAsync(request.Key, request.Cursor, cancellationToken);

        [JsonRpcMethod("sessions/stopBackgroundResource")]
        public Task<BackgroundStopResult> StopBackgroundResourceAsync(
            BackgroundKeyParams request, CancellationToken cancellationToken)
            => Sessions.StopBackgroundResourceAsync(request.Key, cancellationToken);

        /// <summary>
        /// The attachment handle serves backgroundTerminalAttachment/write and
        /// backgroundTerminalAttachment/resize.
        /// </summary>
        [JsonRpcMethod("sessions/attachBackgroundTerminal")]
        public Task<HandleReference> AttachBackgroundTerminalAsync(
            BackgroundKeyParams request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => Sessions.AttachBackgroundTerminalAsync(request.Key, cancellationToken));

        [JsonRpcMethod("backgroundResourceObservation/getSnapshot")]
        public Task<BackgroundResourceSetSnapshot> GetResourceSnapshotAsync(
            HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IBackgroundResourceObservation>(request.HandleId)
                .GetSnapshotAsync(cancellationToken);

        /// <summary>
        /// Same parent-linked subscription pattern as consentObservation/subscribe; closing the
        /// observation drops this subscription's entry.
        /// </summary>
        [JsonRpcMethod("backgroundResourceObservation/subscribe")]
        public Task<HandleReference> SubscribeResourcesAsync(
            HandleReference request, CancellationToken cancellationToken)
        {
            var observation = endpoint.Held<IBackgroundResourceObservation>(request.HandleId);
            return endpoint.HoldAsync(id => observation
                .SubscribeAsync((change, _) => endpoint.Queue(id, change), cancellationToken), request.HandleId);
        }

        [JsonRpcMethod("backgroundOutputObservation/getAvailability")]
        public Task<BackgroundOutputAvailability> GetOutputAvailabilityAsync(
            HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IBackgroundOutputObservation>(request.HandleId)
                .GetAvailabilityAsync(cancellationToken);

        [JsonRpcMethod("backgroundOutputObservation/subscribe")]
        public Task<HandleReference> SubscribeOutputAsync(
            HandleReference request, CancellationToken cancellationToken)
        {
            var observation = endpoint.Held<IBackgroundOutputObservation>(request.HandleId);
            return endpoint.HoldAsync(id => observation
                .SubscribeAsync((change, _) => endpoint.Queue(id, change), cancellationToken), request.HandleId);
        }

        /// <summary>
        /// Each write is flushed at once, as in processSession/write.
        /// </summary>
        [JsonRpcMethod("backgroundTerminalAttachment/write")]
        public async Task<EmptyResult> WriteTerminalAsync(WriteParams request, CancellationToken cancellationToken)
        {
            var input = endpoint.Held<IBackgroundTerminalAttachment>(request.HandleId).Input;
            await input.WriteAsync(request.Data, cancellationToken).ConfigureAwait(false);
            await input.FlushAsync(cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("backgroundTerminalAttachment/resize")]
        public Task<EmptyResult> ResizeTerminalAsync(ResizeParams request, CancellationToken cancellationToken)
            => Empty(endpoint.Held<IBackgroundTerminalAttachment>(request.HandleId)
                .ResizeAsync(request.Size, cancellationToken));

        [JsonRpcMethod("backgroundWorkers/options")]
        public Task<WorkerOptionsSnapshot> ReadWorkerOptionsAsync(CancellationToken cancellationToken)
            => Workers.ReadOptionsAsync(cancellationToken);

        [JsonRpcMethod("backgroundWorkers/start")]
        public Task<Guid> StartWorkerAsync(RequestParams<BackgroundWorkerRequest> request, CancellationToken cancellationToken)
            => Workers.StartAsync(request.Request, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/stop")]
        public Task<BackgroundWorkerSnapshot> StopWorkerAsync(WorkerIdParams request, CancellationToken cancellationToken)
            => Workers.StopAsync(request.WorkerId, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/list")]
        public Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListWorkersAsync(WorkerQueryParams request, CancellationToken cancellationToken)
            => Workers.ListAsync(request.Query, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/get")]
        public Task<BackgroundWorkerSnapshot> GetWorkerAsync(WorkerIdParams request, CancellationToken cancellationToken)
            => Workers.GetAsync(request.WorkerId, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/continue")]
        public Task<EmptyResult> ContinueWorkerAsync(WorkerContinueParams request, CancellationToken cancellationToken)
            => Empty(Workers.ContinueAsync(request.WorkerId, request.Prompt, request.AttachmentPaths, cancellationToken));

        [JsonRpcMethod("backgroundWorkers/delete")]
        public Task<EmptyResult> DeleteWorkerAsync(WorkerIdParams request, CancellationToken cancellationToken)
            => Empty(Workers.DeleteAsync(request.WorkerId, cancellationToken));

        [JsonRpcMethod("backgroundWorkers/subscribe")]
        public Task<HandleReference> SubscribeWorkersAsync(CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => Workers.SubscribeAsync(
                (change, _) => endpoint.Queue(id, change), cancellationToken));

        /// <summary>
        /// Each conversation call scopes the worker service to the request's source before
        /// forwarding to it.
        /// </summary>
        [JsonRpcMethod("backgroundWorkers/conversationOptions")]
        public Task<WorkerOptionsSnapshot> ConversationWorkerOptionsAsync(
            WorkerSourceParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).ReadOptionsAsync(cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationStart")]
        public Task<Guid> ConversationWorkerStartAsync(
            ConversationWorkerStartParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).StartAsync(request.Request, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationList")]
        public Task<IReadOnlyList<BackgroundWorkerSnapshot>> ConversationWorkerListAsync(
            WorkerSourceParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).ListAsync(cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationGet")]
        public Task<BackgroundWorkerSnapshot> ConversationWorkerGetAsync(
            ConversationWorkerParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).GetAsync(request.WorkerId, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationTranscript")]
        public Task<TranscriptResult> ConversationWorkerTranscriptAsync(
            ConversationWorkerTranscriptParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).ReadTranscriptAsync(
                request.WorkerId, request.Page, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationStop")]
        public Task<BackgroundWorkerSnapshot> ConversationWorkerStopAsync(
            ConversationWorkerParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).StopAsync(request.WorkerId, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationFinish")]
        public Task<ConversationCommandStatus> ConversationWorkerFinishAsync(
            ConversationWorkerFinishParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).FinishAsync(
                request.WorkerId, request.Response, cancellationToken);

        /// <summary>
        /// Returns a plain Task rather than one wrapped by Empty.
        /// </summary>
        [JsonRpcMethod("backgroundWorkers/conversationContinue")]
        public Task ConversationWorkerContinueAsync(
            ConversationWorkerContinueParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).ContinueAsync(
                request.WorkerId, request.Prompt, request.AttachmentPaths, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationRestore")]
        public Task<BackgroundWorkerSnapshot> ConversationWorkerRestoreAsync(
            ConversationWorkerParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).RestoreAsync(request.WorkerId, cancellationToken);

        [JsonRpcMethod("backgroundWorkers/conversationDelete")]
        public Task ConversationWorkerDeleteAsync(
            ConversationWorkerParams request, CancellationToken cancellationToken)
            => Workers.ForConversation(request.Source).DeleteAsync(request.WorkerId, cancellationToken);

        /// <summary>
        /// Turns an operation without a result into one whose reply is EmptyResult.Value, giving
        /// the extension a uniform empty answer. Exceptions from the operation propagate unchanged.
        /// </summary>
        private static async Task<EmptyResult> Empty(Task operation)
        {
            await operation.ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// This handler carries no source id or key. Tools published through a source get handlers
        /// that carry both.
        /// </summary>
        [JsonRpcMethod("tools/register")]
        public Task<HandleReference> RegisterToolAsync(ToolRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Tools.RegisterAsync(
                request.ToolId, new RemoteToolHandler(endpoint, request.ToolId), cancellationToken));

        [JsonRpcMethod("tools/registerSource")]
        public Task<HandleReference> RegisterSourceAsync(SourceRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(async _ => new HeldSource(
                endpoint,
                request.SourceId,
                await endpoint.services.Tools.RegisterSourceAsync(request.SourceId, cancellationToken).ConfigureAwait(false)));

        [JsonRpcMethod("tools/registerHelp")]
        public Task<HandleReference> RegisterHelpAsync(HelpRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Tools.RegisterHelpAsync(
                request.SourceId, request.GroupName, request.HelpJson, cancellationToken));

        [JsonRpcMethod("toolSourceRegistration/publish")]
        public async Task<EmptyResult> PublishSourceAsync(ToolSourcePublish request, CancellationToken cancellationToken)
        {
            await endpoint.Held<HeldSource>(request.HandleId).PublishAsync(request, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("toolSourceRegistration/remove")]
        public async Task<EmptyResult> RemoveSourceAsync(ToolSourceRemove request, CancellationToken cancellationToken)
        {
            await endpoint.Held<HeldSource>(request.HandleId).RemoveAsync(request.SourceKey, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("toolSourceRegistration/appendLog")]
        public async Task<EmptyResult> AppendSourceLogAsync(ToolSourceLogAppend request, CancellationToken cancellationToken)
        {
            await endpoint.Held<HeldSource>(request.HandleId).AppendLogAsync(request, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// A handle that is missing or is not a progress reporter is ignored rather than reported
        /// as closed. Progress handles are lent only for the length of one tools/execute call, so a
        /// report arriving after that call has returned is dropped quietly.
        /// </summary>
        [JsonRpcMethod("toolProgress/report")]
        public async Task<EmptyResult> ReportToolProgressAsync(ToolProgressReport request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            if (endpoint.handles.TryGetValue(request.HandleId, out var handle) && handle.Value is IToolProgressReporter reporter)
                await reporter.ReportAsync(request.Progress, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        /// <summary>
        /// A null intent is refused first. When no matching policy is found, for example after the
        /// tool call has returned its lent handles, the answer is InvocationOperationPolicy.Ended
        /// instead of an error.
        /// </summary>
        [JsonRpcMethod("toolPolicy/check")]
        public async Task<OperationDecision> CheckToolPolicyAsync(ToolPolicyCheck request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            ArgumentNullException.ThrowIfNull(request.Intent);
            return endpoint.handles.TryGetValue(request.HandleId, out var handle) && handle.Value is IToolOperationPolicy policy
                ? await policy.CheckAsync(request.Intent, cancellationToken).ConfigureAwait(false)
                : InvocationOperationPolicy.Ended;
        }

        [JsonRpcMethod("toolSourceRegistration/publishGroup")]
        public async Task<EmptyResult> PublishSourceGroupAsync(
            ToolSourceGroupPublish request, CancellationToken cancellationToken)
        {
            await endpoint.Held<HeldSource>(request.HandleId).PublishGroupAsync(
                request.Group, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("toolSourceRegistration/removeGroup")]
        public async Task<EmptyResult> RemoveSourceGroupAsync(
            ToolSourceGroupRemove request, CancellationToken cancellationToken)
        {
            await endpoint.Held<HeldSource>(request.HandleId).RemoveGroupAsync(
                request.ControlKey, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("tools/setSourceEnabled")]
        public async Task<EmptyResult> SetSourceEnabledAsync(
            SourceEnabledChange request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            await endpoint.services.Tools.SetSourceEnabledAsync(
                request.SourceId, request.ControlKey, request.ProjectId,
                request.Enabled, cancellationToken).ConfigureAwait(false);
            return EmptyResult.Value;
        }

        [JsonRpcMethod("tools/listDisabledSources")]
        public async Task<DisabledSourcesResult> ListDisabledSourcesAsync(
            SourceRegistration request, CancellationToken cancellationToken)
        {
            endpoint.RequireAccepted();
            return new(await endpoint.services.Tools.ListDisabledSourcesAsync(
                request.SourceId, cancellationToken).ConfigureAwait(false));
        }

        [JsonRpcMethod("tools/subscribeDisabledSources")]
        public Task<HandleReference> SubscribeDisabledSourcesAsync(
            SourceRegistration request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(id => endpoint.services.Tools.SubscribeDisabledSourcesAsync(
                request.SourceId,
                (change, _) => endpoint.Queue(id, change),
                cancellationToken));

        /// <summary>
        /// Starts a process through a process access lent by a running tool call. The relay's
        /// handle has no parent, so it stays open after the tool call returns the lent access.
        /// </summary>
        [JsonRpcMethod("processAccess/start")]
        public Task<ProcessStarted> StartLentProcessAsync(AccessStartParams request, CancellationToken cancellationToken)
            => endpoint.StartRelayAsync(endpoint.Held<IProcessAccess>(request.HandleId), request.Request, cancellationToken);

        /// <summary>
        /// The access handle is resolved before the I/O mode check, so a closed handle is reported
        /// first.
        /// </summary>
        [JsonRpcMethod("processAccess/run")]
        public Task<ProcessRunResult> RunLentProcessAsync(AccessRunParams request, CancellationToken cancellationToken)
        {
            var access = endpoint.Held<IProcessAccess>(request.HandleId);
            RequireRedirected(request.Request.Start);
            return access.RunAsync(request.Request, cancellationToken);
        }

        /// <summary>
        /// The lease is first stored as a handle, then read back through Held to return its
        /// redirect URI and state. AbsoluteUri gives the URI in string form.
        /// </summary>
        [JsonRpcMethod("web/createAuthorizationCallback")]
        public async Task<AuthorizationCallbackCreated> CreateAuthorizationCallbackAsync(
            AuthorizationCallbackOptions options, CancellationToken cancellationToken)
        {
            var handle = await endpoint.HoldAsync(
                _ => endpoint.services.Web.CreateAuthorizationCallbackAsync(options, cancellationToken)).ConfigureAwait(false);
            var callback = endpoint.Held<IAuthorizationCallbackLease>(handle.HandleId);
            return new(handle.HandleId, callback.RedirectUri.AbsoluteUri, callback.State);
        }

        [JsonRpcMethod("authorizationCallback/wait")]
        public Task<AuthorizationCallbackResult> WaitForAuthorizationCallbackAsync(
            HandleReference request, CancellationToken cancellationToken)
            => endpoint.Held<IAuthorizationCallbackLease>(request.HandleId).WaitAsync(cancellationToken);

        /// <summary>
        /// A relative or malformed address makes the Uri constructor throw UriFormatException
        /// before the browser service is reached.
        /// </summary>
        [JsonRpcMethod("browser/open")]
        public Task OpenBrowserAsync(BrowserOpenParams request, CancellationToken cancellationToken)
            => endpoint.services.Browser.OpenAsync(new Uri(request.Address, UriKind.Absolute), cancellationToken);

        [JsonRpcMethod("web/createClient")]
        public Task<HandleReference> CreateWebClientAsync(WebCreateClientParams request, CancellationToken cancellationToken)
            => endpoint.HoldAsync(_ => endpoint.services.Web.CreateClientAsync(Options(request.Options), cancellationToken));

        /// <summary>
        /// Builds an HttpRequestMessage from the wire fields, sends it through the held client, and
        /// returns the status, reason, both header sets and the whole body.
        /// </summary>
        [JsonRpcMethod("webClient/send")]
        public async Task<WebSendResult> SendWebAsync(WebSendParams request, CancellationToken cancellationToken)
        {
            var client = endpoint.Held<IWebClient>(request.HandleId);
            using var outgoing = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(request.Uri, UriKind.Absolute));
            // TryAddWithoutValidation skips value parsing but still returns false for a malformed
            // name or for a header that belongs on content; either case becomes an
            // ArgumentException.
            foreach (var (name, values) in request.Headers)
                if (!outgoing.Headers.TryAddWithoutValidation(name, values)) throw new ArgumentException($"Invalid request header {name}.");
            // Content headers are accepted only with a body. Supplying them without one is an
            // error rather than being silently dropped.
            if (request.Body is not null)
            {
                outgoing.Content = new ByteArrayContent(request.Body);
                foreach (var (name, values) in request.ContentHeaders)
                    if (!outgoing.Content.Headers.TryAddWithoutValidation(name, values)) throw new ArgumentException($"Invalid content header {name}.");
            }
            else if (request.ContentHeaders.Count > 0) throw new ArgumentException("Content headers require a request body.");

            // ResponseHeadersRead returns once the headers arrive, but the body is then read fully
            // into memory, so the reply always carries the complete content.
            using var response = await client.SendAsync(outgoing, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // A response without content yields an empty body and the shared EmptyHeaders.
            var content = response.Content is null ? [] :
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The status code is sent as its number; for example, NotFound becomes 404.
            return new((int)response.StatusCode, response.ReasonPhrase, Headers(response.Headers),
                response.Content is null ? EmptyHeaders : Headers(response.Content.Headers), content);
        }

        /// <summary>
        /// Null options stay null. TimeoutTicks counts TimeSpan ticks, 10,000 per millisecond, so
        /// 300,000,000 means 30 seconds, and a null value leaves the timeout unset. Each client
        /// certificate is carried as its PKCS#12 bytes and password.
        /// </summary>
        private static WebClientOptions? Options(WebClientOptionsWire? options)
            => options is null ? null : new WebClientOptions(
                options.UseCookies,
                options.TimeoutTicks is { } ticks ? TimeSpan.FromTicks(ticks) : null,
                new List<WebClientCertificate>(options.ClientCertificates.Select(
                    certificate => new WebClientCertificate(certificate.Pkcs12Bytes, certificate.Password))),
                options.Account);

        /// <summary>
        /// Shared, empty, case-insensitive header map for responses without content.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> EmptyHeaders =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Header names compare case-insensitively, as HTTP requires. Each header's values are
        /// copied into an array.
        /// </summary>
        private static Dictionary<string, string[]> Headers(HttpHeaders headers)
            => headers.ToDictionary(item => item.Key, item => item.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Host-side handler for a tool that lives in the extension. Each execution lends the context's
    /// objects as handles and calls tools/execute. sourceId and sourceKey are set only for tools
    /// published through a source.
    /// </summary>
    private sealed class RemoteToolHandler(
        ExtensionEndpoint endpoint,
        string toolId,
        string? sourceId = null,
        string? sourceKey = null) : IAgentToolHandler
    {
        public async ValueTask<AgentToolResult> ExecuteAsync(
            JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
        {
            // The four objects are lent before the call, so the extension can reach them by id
            // while the tool runs; their ids travel in the ToolCallContext.
            var files = endpoint.Lend(context.Files);
            var processes = endpoint.Lend(context.Processes);
            var progress = endpoint.Lend(context.Progress);
            var policy = endpoint.Lend(context.OperationPolicy);
            try
            {
                var toolContext = new ToolCallContext(
                    context.Owner, context.RunId, context.InvocationId, context.ProjectId,
                    context.OriginatingSessionId, context.Policy,
                    files, processes, progress, policy, context.AvailableTools);
                return await endpoint.connection.InvokeWithParameterObjectAsync<AgentToolResult>(
                    "tools/execute", new ToolExecution(toolId, input, toolContext, sourceId, sourceKey), cancellationToken).ConfigureAwait(false);
            }
            catch (RemoteInvocationException exception)
                when (exception.ErrorCode is -32009 or -32010 or -32011)
            {
                // Error codes -32011, -32009 and -32010 become Canceled, TimedOut and Faulted,
                // with -32010 taking the default arm. Any other remote error propagates as the
                // original RemoteInvocationException.
                throw new AgentToolExecutionException(
                    exception.Message,
                    exception.ErrorCode switch
                    {
                        -32011 => ToolExecutionDisposition.Canceled,
                        -32009 => ToolExecutionDisposition.TimedOut,
                        _ => ToolExecutionDisposition.Faulted
                    });
            }
            finally
            {
                // The lent handles are returned on every path, including failure and cancellation.
                // Afterwards, a progress report or policy check naming them finds no entry.
                endpoint.Return(files);
                endpoint.Return(processes);
                endpoint.Return(progress);
                endpoint.Return(policy);
            }
        }
    }

    private sealed class HeldSource(
        ExtensionEndpoint endpoint,
        string sourceId,
        IPluginToolSourceRegistration registration) : IAsyncDisposable
    {
        /// <summary>
        /// Each published tool gets a RemoteToolHandler carrying this source's id and the
        /// snapshot's key, so tools/execute tells the extension which source the call belongs to. A
        /// null Actions list is published as empty.
        /// </summary>
        public ValueTask PublishAsync(ToolSourcePublish request, CancellationToken cancellationToken)
            => registration.PublishAsync(new ToolSourceSnapshot(
                request.SourceKey, request.Scope, request.State,
                [.. request.Tools.Select(tool => new DiscoveredTool(
                    tool, new RemoteToolHandler(endpoint, tool.Id, sourceId, request.SourceKey)))],
                request.Diagnostic)
            {
                ReachesSessionWorkers = request.ReachesSessionWorkers,
                Direct = request.Direct,
                Actions = request.Actions ?? [],
                DisplayName = request.DisplayName,
                ControlKey = request.ControlKey,
                Status = request.Status
            }, cancellationToken);

        public ValueTask RemoveAsync(string sourceKey, CancellationToken cancellationToken)
            => registration.RemoveAsync(sourceKey, cancellationToken);

        public ValueTask AppendLogAsync(ToolSourceLogAppend request, CancellationToken cancellationToken)
            => registration.AppendLogAsync(request.SourceKey, request.Entries, cancellationToken);

        public ValueTask PublishGroupAsync(ToolSourceGroupSnapshot group, CancellationToken cancellationToken)
            => registration.PublishGroupAsync(group, cancellationToken);

        public ValueTask RemoveGroupAsync(string controlKey, CancellationToken cancellationToken)
            => registration.RemoveGroupAsync(controlKey, cancellationToken);

        public ValueTask DisposeAsync() => registration.DisposeAsync();
    }

    /// <summary>
    /// Every start and run path calls this before reaching a process service. It matches the
    /// Redirected-only capability advertised in the initialize result.
    /// </summary>
    private static void RequireRedirected(ProcessStartRequest request)
    {
        if (request.IoMode != ProcessIoMode.Redirected)
            throw new ArgumentException("An extension's processes run with redirected input and output.", nameof(request));
    }
}
