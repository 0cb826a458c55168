/*
 * Gives an extension file access by forwarding every operation as a JSON-RPC call on one
 * connection. RemoteFileAccess asks the other side for a scope and gets back a handle id.
 * RemoteFileScope then sends that id with each call, so it holds no file state of its own. File
 * contents travel as whole byte arrays in both directions. A watch gets its own handle, wrapped in
 * an ObservationHandle that carries subscription and disposal, and the handlers object is passed
 * down for that purpose.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

internal sealed class RemoteFileAccess : IFileAccess
{
    private JsonRpc connection;
    private ExtensionHandlers handlers;

    public RemoteFileAccess(JsonRpc connection, ExtensionHandlers handlers)
    {
        this.connection = connection;
        this.handlers = handlers;
    }

    public Task<IFileScope?> ForProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        return ScopeAsync("files/forProject", new ProjectIdParams(projectId), cancellationToken);
    }

    public Task<IFileScope?> ForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        return ScopeAsync("files/forSession", new SessionIdParams(sessionId), cancellationToken);
    }

    public Task<IFileScope?> ForWorkerAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        return ScopeAsync("files/forWorker", new WorkerFilesParams(workerId), cancellationToken);
    }

    public async Task<IFileScope?> ForApplicationAsync(CancellationToken cancellationToken = default)
    {
        return await ScopeAsync("files/forApplication", RemoteCalls.NoParameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by all four scope lookups, which differ only in method name and parameters.
    /// </summary>
    private async Task<IFileScope?> ScopeAsync(string method, object request, CancellationToken cancellationToken)
    {
        HandleReference? reference = await RemoteCalls.InvokeAsync<HandleReference?>(connection, method, request, cancellationToken).ConfigureAwait(false);
        // A null reply becomes a null scope rather than an exception, so callers must check the
        // result before use.
        return reference != null ? new RemoteFileScope(connection, handlers, reference.HandleId) : null;
    }
}

internal sealed class RemoteFileScope : IFileScope
{
    private JsonRpc connection;
    private ExtensionHandlers handlers;
    /// <summary>
    /// The handle id is the only link to the scope on the other side, and it is sent with every
    /// call made through this object.
    /// </summary>
    private Guid handleId;

    public RemoteFileScope(JsonRpc connection, ExtensionHandlers handlers, Guid handleId)
    {
        this.connection = connection;
        this.handlers = handlers;
        this.handleId = handleId;
    }

    public Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<FileScopeSnapshot>(connection, "fileScope/getSnapshot", new HandleReference(handleId), cancellationToken);
    }

    public Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<FileEntry>(connection, "fileScope/getInfo", new PathParams(handleId, path), cancellationToken);
    }

    public Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<FileInspection>(connection, "fileScope/inspect", new PathParams(handleId, path), cancellationToken);
    }

    public Task<IReadOnlyList<FileEntry>> ListAsync(string directory, CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<IReadOnlyList<FileEntry>>(connection, "fileScope/list", new DirectoryParams(handleId, directory), cancellationToken);
    }

    public async Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default)
    {
        DataResult data = await RemoteCalls.InvokeAsync<DataResult>(connection, "fileScope/openRead", new PathParams(handleId, path), cancellationToken).ConfigureAwait(false);
        // The whole file arrives in one reply. Missing data becomes an empty stream, not null, and
        // the stream is read-only because writable is false.
        return new MemoryStream(data.Data ?? [], false);
    }

    public async Task WriteAsync(string path, Stream content, FileWriteOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A null stream fails here, before anything is copied or sent.
        ArgumentNullException.ThrowIfNull(content);
        using MemoryStream copy = new ();
        // The stream is copied from its current position to its end. It is not disposed here, so
        // the caller still owns it.
        await content.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
        // Hands off to the byte overload, so both write paths send the same request.
        await WriteAsync(path, copy.ToArray(), options, cancellationToken).ConfigureAwait(false);
    }

    public Task WriteAsync(string path, ReadOnlyMemory<byte> content, FileWriteOptions? options = null, CancellationToken cancellationToken = default)
    {
        // ToArray copies the bytes, so the request holds its own array whatever the caller does
        // later with the memory.
        return RemoteCalls.InvokeAsync<EmptyResult>(connection, "fileScope/write", new FileWriteParams(handleId, path, content.ToArray(), options), cancellationToken);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<EmptyResult>(connection, "fileScope/createDirectory", new PathParams(handleId, path), cancellationToken);
    }

    public async Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(IReadOnlyList<ConditionalFileWrite> writes, CancellationToken cancellationToken = default)
    {
        // A non-null result here is returned as is and no call is made. Only a null result lets
        // the batch go over the wire.
        ConditionalWriteBatchResult? response = ConditionalWriteBatchLimit.RefuseOversized(writes);
        if (response == null)
        {
            // Each write is mapped to its wire form. The Unix mode is sent as an int, and an unset
            // mode stays null rather than becoming 0.
            response = await RemoteCalls.InvokeAsync<ConditionalWriteBatchResult>(connection, "fileScope/writeConditionalBatch", new ConditionalWriteBatchParams(handleId, [.. writes.Select((ConditionalFileWrite write) => new ConditionalFileWriteWire(write.Path, write.ExpectedHash, write.Content, write.CreateParents, write.Mode.HasValue ? ((int)write.Mode.GetValueOrDefault()) : null))]), cancellationToken).ConfigureAwait(false);
        }

        return response;
    }

    public async Task<FileOperationOutcome> MoveAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        // Move, copy, set-mode and trash all reply with a FileOperationResult, and only its
        // Outcome is returned.
        FileOperationResult result = await RemoteCalls.InvokeAsync<FileOperationResult>(connection, "fileScope/move", new FileTransferParams(handleId, source, destination), cancellationToken).ConfigureAwait(false);
        return result.Outcome;
    }

    public async Task<FileOperationOutcome> CopyAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        FileOperationResult result = await RemoteCalls.InvokeAsync<FileOperationResult>(connection, "fileScope/copy", new FileTransferParams(handleId, source, destination), cancellationToken).ConfigureAwait(false);
        return result.Outcome;
    }

    public async Task<FileOperationOutcome> SetModeAsync(string path, UnixFileMode mode, CancellationToken cancellationToken = default)
    {
        // UnixFileMode is sent as its int value.
        FileOperationResult result = await RemoteCalls.InvokeAsync<FileOperationResult>(connection, "fileScope/setMode", new FileModeParams(handleId, path, (int)mode), cancellationToken).ConfigureAwait(false);
        return result.Outcome;
    }

    public async Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default)
    {
        FileOperationResult result = await RemoteCalls.InvokeAsync<FileOperationResult>(connection, "fileScope/moveToTrash", new PathParams(handleId, path), cancellationToken).ConfigureAwait(false);
        return result.Outcome;
    }

    public async Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default)
    {
        // The watch gets its own handle id, separate from this scope's id.
        HandleReference response = await RemoteCalls.InvokeAsync<HandleReference>(connection, "fileScope/watch", new FileWatchParams(handleId, request), cancellationToken).ConfigureAwait(false);
        return new RemoteFileWatch(connection, new ObservationHandle(connection, handlers, response.HandleId));
    }
}

/// <summary>
/// Holds no watch state of its own. Snapshot, subscription and disposal all go through the
/// ObservationHandle.
/// </summary>
internal sealed class RemoteFileWatch : IFileWatch, IAsyncDisposable
{
    private JsonRpc connection;
    private ObservationHandle handle;

    public RemoteFileWatch(JsonRpc connection, ObservationHandle handle)
    {
        this.connection = connection;
        this.handle = handle;
    }

    public Task<FileWatchSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The handle's Reference is the request payload, so the other side finds the watch by its
        // id.
        return RemoteCalls.InvokeAsync<FileWatchSnapshot>(connection, "fileWatch/getSnapshot", handle.Reference, cancellationToken);
    }

    public ValueTask<IPluginRegistration> SubscribeAsync(Func<FileWatchChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        // The ObservationHandle does the subscribing and takes the method name to call.
        return handle.SubscribeAsync("fileWatch/subscribe", callback, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Disposal releases only the watch handle; the scope it came from is left alone.
        return handle.DisposeAsync();
    }
}
