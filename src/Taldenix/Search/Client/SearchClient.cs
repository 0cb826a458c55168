/*
 * Wraps one service subscription to the search service. Every operation serializes its request as
 * JSON, or passes raw bytes as they are, and invokes a named operation with a request class and a
 * fixed deadline. It then throws on any non-success result and deserializes the reply with
 * SearchJson.Options. Service events fan out through a lock-guarded list of unbounded channels,
 * one per active watch. Each channel ends when the subscription closes or the client is disposed,
 * or is removed when its enumeration stops.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Client;

/// <summary>
/// One subscription to the Memory (search) service: each call sends its request as JSON and reads
/// the reply the service's dispatcher serialized with <see cref="SearchJson.Options"/>.
/// </summary>
public sealed class SearchClient : IAsyncDisposable
{
    /// <summary>
    /// 120000 ms, two minutes, passed to every invocation whatever its request class.
    /// </summary>
    private const int CallDeadlineMilliseconds = 120_000;
    private const string ChangedEvent = "search.changed";
    private const string LogEvent = "search.log";
    private readonly IServiceSubscription subscription;
    /// <summary>
    /// Guards watchers, because Dispatch runs on the subscription's event callback while watch
    /// enumerations add and remove channels.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Channel<string>> watchers = [];

    private SearchClient(IServiceSubscription subscription)
    {
        this.subscription = subscription;
        // The handler stays attached until DisposeAsync removes it.
        subscription.EventReceived += Dispatch;
    }

    /// <summary>The build the connected service runs.</summary>
    public string ServiceBuildDigest => subscription.Identity.BuildDigest;

    /// <summary>Set once the store opening this client carried has been committed.</summary>
    public bool OpeningCommitted { get; private set; }

    /// <summary>Connects to the installed service, launching it when none answers.</summary>
    public static async Task<SearchClient> ConnectAsync(
        IServicePlatform platform,
        ServiceRegistration registration,
        Action<ServiceLaunchObservation>? observeLaunch,
        CancellationToken cancellationToken = default) =>
        new(await new ServiceConnector(platform, registration, observeLaunch ?? (_ => { }))
            .ConnectAsync(cancellationToken).ConfigureAwait(false));

    internal static Task<SearchClient> ConnectTransportAsync(
        IServicePlatform platform, ServiceRegistration registration, CancellationToken cancellationToken) =>
        ConnectAsync(platform, registration, null, cancellationToken);

    /// <summary>Connects only to a service that is already running; null when none answers.</summary>
    internal static async Task<SearchClient?> TryConnectTransportAsync(
        IServicePlatform platform, ServiceRegistration registration, CancellationToken cancellationToken)
    {
        // The installation handle is disposed when this method returns, after any subscription has
        // been made.
        using var installation = platform.OpenInstallation(registration);
        var peer = await installation.TryConnectAsync(cancellationToken).ConfigureAwait(false);
        // No running peer means null, and no launch is attempted.
        return peer is null ? null : new SearchClient(await ServiceSubscription.SubscribeAsync(peer, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Calls one store.open.* operation; a refused call throws with the service's code.</summary>
    internal async Task<T> OpeningCallAsync<T>(string operation, object request, CancellationToken cancellationToken) =>
        JsonSerializer.Deserialize<T>(await CallAsync(operation, request, ServiceRequestClass.LongSave, cancellationToken).ConfigureAwait(false), SearchJson.Options)
        ?? throw new InvalidDataException($"{operation} returned no result.");

    internal void PublishCommittedOpening() => OpeningCommitted = true;

    /// <summary>Sends one sessions.* operation's body as it is and returns the reply's bytes.</summary>
    public Task<byte[]> InvokeSessionAsync(string operation, byte[] body, CancellationToken cancellationToken) =>
        CallAsync(operation, body, ServiceRequestClass.LongSave, cancellationToken);

    public Task<SearchReply<SearchResult>> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        CallAsync<SearchReply<SearchResult>>("search.query", request, ServiceRequestClass.Read, cancellationToken);

    public Task<SearchReply<IndexedReadResult>> ReadAsync(IndexedReadRequest request, CancellationToken cancellationToken = default) =>
        CallAsync<SearchReply<IndexedReadResult>>("content.read", request, ServiceRequestClass.Read, cancellationToken);

    public Task<StorageReply<MemoryWriteResult>> SaveAsync(MemorySave save, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<MemoryWriteResult>>("memory.save", save, ServiceRequestClass.Save, cancellationToken);

    public Task<StorageReply<MemoryWriteResult>> UpdateAsync(MemoryUpdate update, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<MemoryWriteResult>>("memory.update", update, ServiceRequestClass.Save, cancellationToken);

    /// <summary>
    /// Anonymous request objects are serialized through their runtime type, so their properties are
    /// sent.
    /// </summary>
    public Task<StorageReply<MutationOutcome>> ResolveAsync(Guid mutationId, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<MutationOutcome>>("mutation.resolve", new { MutationId = mutationId }, ServiceRequestClass.Read, cancellationToken);

    public Task<StorageReply<FileTranscriptResult>> SetTranscriptAsync(FileTranscriptChange change, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<FileTranscriptResult>>("files.transcript", change, ServiceRequestClass.LongSave, cancellationToken);

    public Task<StorageReply<SourceList>> ListAsync(CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<SourceList>>("sources.list", new { }, ServiceRequestClass.Read, cancellationToken);

    public Task<StorageReply<SourceRevision>> SaveAsync(SourceChange change, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<SourceRevision>>("sources.save", change, ServiceRequestClass.Save, cancellationToken);

    public Task<StorageReply<MutationOutcome>> RemoveAsync(Guid mutationId, SourceRemoval removal, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<MutationOutcome>>("sources.remove", new { MutationId = mutationId, Removal = removal }, ServiceRequestClass.Save, cancellationToken);

    /// <summary>Finds the application source registered under <paramref name="application"/>, registering it when missing.</summary>
    public async Task<Guid> RegisterApplicationAsync(string application, string name, CancellationToken cancellationToken = default)
    {
        var listed = await ListAsync(cancellationToken).ConfigureAwait(false);
        // Matches the Application string exactly; a listing reply without a value is treated as no
        // match, so a new registration is attempted.
        if (listed.Value?.Sources.FirstOrDefault(source => source.Registration.Application == application) is { } existing)
            return existing.Registration.SourceId;
        // Both the source id and the change's mutation id are fresh Guids made here.
        var registration = new SourceRegistration(Guid.NewGuid(), name, RegisteredSourceKind.Application, null, application,
            new SourceExclusions([], []), false);
        var saved = await SaveAsync(new SourceChange(Guid.NewGuid(), registration, null, new SourceExclusions([], [])), cancellationToken).ConfigureAwait(false);
        // Without a returned id this throws, with the service's error message when there is one.
        return saved.Value?.SourceId ?? throw new IOException(saved.Error?.Message ?? "The application source was not registered.");
    }

    public Task<StorageReply<ProcessingConfiguration>> ReadAsync(CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<ProcessingConfiguration>>("processing.read", new { }, ServiceRequestClass.Read, cancellationToken);

    public Task<StorageReply<ProcessingConfiguration>> SaveAsync(ProcessingChange change, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<ProcessingConfiguration>>("processing.save", change, ServiceRequestClass.Save, cancellationToken);

    public Task<StorageReply<IReadOnlyList<string>>> ListLanguagesAsync(CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<IReadOnlyList<string>>>("processing.languages", new { }, ServiceRequestClass.Read, cancellationToken);

    public Task<StorageReply<IReadOnlyList<ProcessingEngineStatus>>> ListEnginesAsync(CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<IReadOnlyList<ProcessingEngineStatus>>>("processing.engines", new { }, ServiceRequestClass.Read, cancellationToken);

    /// <summary>
    /// Install runs as a long save, while cancel and remove below run as ordinary saves.
    /// </summary>
    public Task<StorageReply<ProcessingEngineStatus>> InstallEngineAsync(ProcessingEngineKind kind, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<ProcessingEngineStatus>>("processing.install", new ProcessingEngineRequest(kind), ServiceRequestClass.LongSave, cancellationToken);

    public Task<StorageReply<ProcessingEngineStatus>> CancelEngineInstallAsync(ProcessingEngineKind kind, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<ProcessingEngineStatus>>("processing.cancel", new ProcessingEngineRequest(kind), ServiceRequestClass.Save, cancellationToken);

    public Task<StorageReply<ProcessingEngineStatus>> RemoveEngineAsync(ProcessingEngineKind kind, CancellationToken cancellationToken = default) =>
        CallAsync<StorageReply<ProcessingEngineStatus>>("processing.remove", new ProcessingEngineRequest(kind), ServiceRequestClass.Save, cancellationToken);

    /// <summary>Yields once for each change the service announces, until cancelled or the service goes away.</summary>
    public async IAsyncEnumerable<bool> WatchChangesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only search.changed counts, and other events are skipped; each one yields true and
        // carries no details.
        await foreach (var name in WatchAsync(cancellationToken).ConfigureAwait(false))
            if (name == ChangedEvent) yield return true;
    }

    /// <summary>Yields the service's log entries: those it holds now, then those it announces.</summary>
    public async IAsyncEnumerable<SearchLogEntry> WatchLogAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The event enumerator is created here, but its channel is registered only at its first
        // MoveNextAsync, which comes after the first log.take.
        var events = WatchAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);
        try
        {
            do
            {
                // Each pass yields what log.take returns, then waits for the next search.log event
                // and skips any others.
                foreach (var entry in await CallAsync<SearchLogEntry[]>("log.take", new { }, ServiceRequestClass.Read, cancellationToken).ConfigureAwait(false))
                    yield return entry;
                do
                {
                    // When the event stream completes, because the subscription closed or the
                    // client was disposed, the log enumeration ends too.
                    if (!await events.MoveNextAsync().ConfigureAwait(false)) yield break;
                } while (events.Current != LogEvent);
            } while (true);
        }
        finally { await events.DisposeAsync().ConfigureAwait(false); }
    }

    private async IAsyncEnumerable<string> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unbounded, so Dispatch's TryWrite always succeeds on an open channel and a slow reader
        // only lets events queue up.
        var channel = Channel.CreateUnbounded<string>();
        lock (gate) watchers.Add(channel);
        // Completes this channel when the subscription closes, at once if it already has; the
        // continuation task is discarded on purpose.
        _ = subscription.Closed.ContinueWith(_ => channel.Writer.TryComplete(), TaskScheduler.Default);
        try
        {
            await foreach (var name in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return name;
        }
        finally { lock (gate) watchers.Remove(channel); }
    }

    private void Dispatch(EventMessage message)
    {
        // TryWrite on a completed channel returns false and nothing else happens.
        lock (gate)
            foreach (var watcher in watchers) watcher.Writer.TryWrite(message.Event);
    }

    /// <summary>
    /// A reply whose JSON is null throws InvalidDataException naming the operation.
    /// </summary>
    private async Task<T> CallAsync<T>(string operation, object request, ServiceRequestClass requestClass, CancellationToken cancellationToken) =>
        JsonSerializer.Deserialize<T>(await CallAsync(operation, request, requestClass, cancellationToken).ConfigureAwait(false), SearchJson.Options)
        ?? throw new InvalidDataException($"{operation} returned no result.");

    private async Task<byte[]> CallAsync(string operation, object request, ServiceRequestClass requestClass, CancellationToken cancellationToken)
    {
        // Other objects are serialized through their runtime type, so derived and anonymous types
        // keep all their properties.
        using var body = new MemoryStream(request as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(request, request.GetType(), SearchJson.Options), false);
        var result = await subscription.InvokeAsync(operation, body, CallDeadlineMilliseconds, requestClass, cancellationToken).ConfigureAwait(false);
        // A Cancelled result throws OperationCanceledException only when the caller's token was
        // cancelled; otherwise it falls through to the protocol error below.
        if (result.Status == ServiceResultStatus.Cancelled) cancellationToken.ThrowIfCancellationRequested();
        // A missing error code becomes Unavailable; for example a cancelled call with no detail
        // reads "search.query ended with Cancelled."
        if (result.Status != ServiceResultStatus.Succeeded || result.Body is null)
            throw new ServiceProtocolException(result.Error?.Code ?? ServiceErrorCode.Unavailable,
                $"{operation} ended with {result.Status}{(result.Error?.Message is { } detail ? ": " + detail : "")}.");
        return result.Body;
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooking first stops new writes; completing the channels then ends every open watch
        // before the subscription itself is disposed.
        subscription.EventReceived -= Dispatch;
        lock (gate)
            foreach (var watcher in watchers) watcher.Writer.TryComplete();
        await subscription.DisposeAsync().ConfigureAwait(false);
    }
}
