/*
 * Turns one service request into one result by routing its operation name to a handler. The body
 * is first buffered into a byte array. Names starting with "sessions." go to the transcript store,
 * which takes the raw bytes and the connection id and returns reply bytes as they are. Every other
 * known name has its body parsed from JSON into a typed request, and the handler's reply is
 * serialized back to UTF-8 JSON. Exceptions from parsing or handling become result statuses rather
 * than escaping. ReleaseAsync lets the transcript store drop what it holds for a closed
 * connection.
 */
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Records;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Sessions;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service;

// Dispatcher message types live together so the operation table reads as one list.
#pragma warning disable MA0048
internal sealed class SearchRequestDispatcher
{
    private readonly SourceCatalog sources;
    private readonly ProcessingConfigurationStore processing;
    private readonly ProcessingEngines engines;
    private readonly TranscriptStore transcripts;
    private readonly IndexedSearch search;
    private readonly ContentReader reader;
    private readonly MemoryRecords memories;
    private readonly FileTranscripts fileTranscripts;
    private readonly SearchLog log;

    /// <summary>
    /// Ordinal comparison, so names match case-sensitively. The switch in HandleAsync does its own
    /// routing, so adding an operation means changing both this set and the switch.
    /// </summary>
    internal static IReadOnlySet<string> Operations { get; } = new HashSet<string>([
        "search.query",
        "content.read",
        "memory.save",
        "memory.update",
        "mutation.resolve",
        "files.transcript",
        "sources.list",
        "sources.save",
        "sources.remove",
        "processing.read",
        "processing.save",
        "processing.languages",
        "processing.engines",
        "processing.install",
        "processing.cancel",
        "processing.remove",
        "log.take",
        ..TranscriptStore.Operations],
        StringComparer.Ordinal);

    /// <summary>
    /// References are stored without null checks.
    /// </summary>
    public SearchRequestDispatcher(
        SourceCatalog sources,
        ProcessingConfigurationStore processing,
        ProcessingEngines engines,
        TranscriptStore transcripts,
        IndexedSearch search,
        ContentReader reader,
        MemoryRecords memories,
        FileTranscripts fileTranscripts,
        SearchLog log)
    {
        this.sources = sources;
        this.processing = processing;
        this.engines = engines;
        this.transcripts = transcripts;
        this.search = search;
        this.reader = reader;
        this.memories = memories;
        this.fileTranscripts = fileTranscripts;
        this.log = log;
    }

    /// <summary>
    /// The whole body is copied before dispatch because Parse deserializes from a byte array. The
    /// token also cancels this copy.
    /// </summary>
    internal async ValueTask<ServiceOperationResult> HandleAsync(ServiceRequestContext context, CancellationToken token)
    {
        try
        {
            using var body = new MemoryStream();
            await context.Body.CopyToAsync(body, token).ConfigureAwait(false);
            var bytes = body.ToArray();
            // This prefix check runs before the switch, so any "sessions." name reaches the
            // transcript store even if it is not in Operations.
            if (context.Request.Operation.StartsWith("sessions.", StringComparison.Ordinal))
            {
                return Bytes(await transcripts.HandleAsync(
                    context.Request.Operation,
                    context.ConnectionId,
                    bytes,
                    token).ConfigureAwait(false));
            }
            // Parse runs inside the try, so a malformed body lands in the JsonException handler.
            // Search gets a delegate rather than a value, so every read of context.RemainingTime
            // is current. Unmatched names return Rejected with UnknownOperation, a fresh Guid and
            // no message.
            return context.Request.Operation switch
            {
                "search.query" => Result(await search.SearchAsync(
                    Parse<SearchRequest>(bytes),
                    () => context.RemainingTime,
                    token).ConfigureAwait(false)),
                "content.read" => Result(await reader.ReadAsync(
                    Parse<IndexedReadRequest>(bytes),
                    token).ConfigureAwait(false)),
                "memory.save" => Result(await memories.SaveAsync(
                    Parse<MemorySave>(bytes),
                    token).ConfigureAwait(false)),
                "memory.update" => Result(await memories.UpdateAsync(
                    Parse<MemoryUpdate>(bytes),
                    token).ConfigureAwait(false)),
                "files.transcript" => Result(await fileTranscripts.SetAsync(
                    Parse<FileTranscriptChange>(bytes),
                    token).ConfigureAwait(false)),
                "mutation.resolve" => Result(await memories.ResolveAsync(
                    Parse<ResolveRequest>(bytes).MutationId,
                    token).ConfigureAwait(false)),
                "sources.list" => Result(await sources.ListAsync(token).ConfigureAwait(false)),
                "sources.save" => Result(await sources.SaveAsync(
                    Parse<SourceChange>(bytes),
                    token).ConfigureAwait(false)),
                "sources.remove" => await RemoveSourceAsync(
                    Parse<RemoveSourceRequest>(bytes),
                    token).ConfigureAwait(false),
                "processing.read" => Result(await processing.ReadAsync(token).ConfigureAwait(false)),
                "processing.save" => Result(await processing.SaveAsync(
                    Parse<ProcessingChange>(bytes),
                    token).ConfigureAwait(false)),
                "processing.languages" => Result(await processing.ListLanguagesAsync(
                    token).ConfigureAwait(false)),
                "processing.engines" => Result(await engines.ListAsync(token).ConfigureAwait(false)),
                "processing.install" => Result(await engines.InstallAsync(
                    Parse<ProcessingEngineRequest>(bytes).Kind,
                    token).ConfigureAwait(false)),
                "processing.cancel" => Result(await engines.CancelAsync(
                    Parse<ProcessingEngineRequest>(bytes).Kind,
                    token).ConfigureAwait(false)),
                "processing.remove" => Result(await engines.RemoveAsync(
                    Parse<ProcessingEngineRequest>(bytes).Kind,
                    token).ConfigureAwait(false)),
                "log.take" => Result(log.Take()),
                _ => new ServiceOperationResult(
                    ServiceResultStatus.Rejected,
                    Error: new ServiceError(ServiceErrorCode.UnknownOperation, Guid.NewGuid(), null))
            };
        }
        catch (JsonException)
        {
            // This handler also catches Parse's rejection of a JSON null literal. The error goes
            // into the reply body, and Result marks it Succeeded, so callers must inspect the body
            // to see the failure.
            var error = new SearchError(
                SearchErrorKind.InvalidInput,
                "The search or read request is invalid: request.",
                "request");
            // Search and read replies carry a SearchError. Every other operation, session ones
            // included, gets a StorageReply with InvalidChange.
            return context.Request.Operation switch
            {
                "search.query" => Result(new SearchReply<SearchResult>(null, error)),
                "content.read" => Result(new SearchReply<IndexedReadResult>(null, error)),
                _ => Result(new StorageReply<object>(
                    null,
                    Errors.Fail(StorageErrorKind.InvalidChange, "request").Error))
            };
        }
        catch (InvalidDataException error)
        {
            // Invalid data reuses the UnknownOperation code. The message is the exception's full
            // type name in parentheses followed by its text.
            return new ServiceOperationResult(
                ServiceResultStatus.Rejected,
                Error: new ServiceError(
                    ServiceErrorCode.UnknownOperation,
                    Guid.NewGuid(),
                    $"({error.GetType().FullName}): {error.Message}"));
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from the body copy or from any handler, and returns no error
            // detail.
            return new ServiceOperationResult(ServiceResultStatus.Cancelled);
        }
        catch (IOException error)
        {
            // An I/O failure is reported as PolicyRefused with DatagramUnavailable, keeping the
            // exception type and message.
            return new ServiceOperationResult(
                ServiceResultStatus.PolicyRefused,
                Error: new ServiceError(
                    ServiceErrorCode.DatagramUnavailable,
                    Guid.NewGuid(),
                    $"({error.GetType().FullName}): {error.Message}"));
        }
    }

    /// <summary>
    /// Takes the same connection id that HandleAsync passes to the transcript store.
    /// </summary>
    internal Task ReleaseAsync(Guid connectionId) => transcripts.ReleaseAsync(connectionId);

    /// <summary>
    /// Splits the parsed body into the mutation id and the removal for the source catalog.
    /// </summary>
    private async Task<ServiceOperationResult> RemoveSourceAsync(
        RemoveSourceRequest request,
        CancellationToken token) =>
        Result(await sources.RemoveAsync(request.MutationId, request.Removal, token).ConfigureAwait(false));

    // A JSON null literal deserializes to null, so honoring the null-reference contract means
    // rejecting it rather than let it reach a handler as a value the signature promises is present.
    private static T Parse<T>(byte[] body) =>
        JsonSerializer.Deserialize<T>(body, SearchJson.Options) ?? throw new JsonException();

    /// <summary>
    /// The stream wraps the array without copying it and is marked not writable. Every path through
    /// here reports Succeeded.
    /// </summary>
    private static ServiceOperationResult Bytes(byte[] body) => new(
        ServiceResultStatus.Succeeded,
        new MemoryStream(body, false));

    /// <summary>
    /// Uses the same SearchJson options as Parse, so request and reply JSON follow one naming and
    /// converter setup.
    /// </summary>
    private static ServiceOperationResult Result<T>(T value) =>
        Bytes(JsonSerializer.SerializeToUtf8Bytes(value, SearchJson.Options));

    /// <summary>
    /// JSON shape of a "sources.remove" body.
    /// </summary>
    private sealed record RemoveSourceRequest(Guid MutationId, SourceRemoval Removal);

    /// <summary>
    /// Only the mutation id is read for "mutation.resolve".
    /// </summary>
    private sealed record ResolveRequest(Guid MutationId);
}
#pragma warning restore MA0048
