/*
 * Reads and writes conversation transcripts through "sessions.*" calls made with CallAsync.
 * ReadTranscriptAsync fetches one page of history rows, indexes the related response, message,
 * tool-result and payload rows by id, and rebuilds each history node into a transcript entry.
 * RecordResponseAsync checks the execution identity against the stored execution context, then
 * builds a message row, a response row and an assistant history node. It sends them in one call
 * and turns the returned rows back into a recorded response and turn.
 */
using Taldenix.LocalServices.Contracts;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Entries keep the order in which the nodes come back, and rows.Next is passed through as the
    /// page continuation.
    /// </summary>
    public async Task<StoredTranscript> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        string? toolFeature,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(page);
        // page.ToolId and toolFeature carry null-forgiving operators, which only silence the
        // compiler, so null values are sent as they are.
        var rows = await CallAsync<TranscriptArguments, TranscriptRows>(
            "sessions.ReadTranscript",
            new(owner.Id, new(page.AfterSequence, page.BeforeSequence, page.Limit, page.NewestFirst, page.ToolId!), toolFeature!),
            cancellationToken).ConfigureAwait(false);
        // ToDictionary throws on a duplicate id in any of these row sets, and the per-node lookups
        // below rely on each id being unique.
        var responses = rows.Responses.Select(Row<ModelResponseRow>).ToDictionary(row => row.Id);
        var messages = rows.Messages.Select(Row<ChatMessageRow>).ToDictionary(row => row.Id);
        var results = rows.Results.Select(Row<ToolResultRow>).ToDictionary(row => row.Id);
        var payloads = rows.Payloads.Select(Row<ToolResultPayloadRow>).ToDictionary(row => row.Id);
        var entries = new List<StoredTranscriptEntry>();
        foreach (var node in rows.Nodes.Select(Row<HistoryNodeRow>))
        {
            // If a response id is absent from the fetched rows, the node gets a null response. If
            // a response is found but its MessageId has no message row, the indexer throws
            // KeyNotFoundException.
            var response = node.ResponseId is { } responseId && responses.TryGetValue(responseId, out var responseRow)
                ? SessionRowCodec.ReadResponse(responseRow, messages[responseRow.MessageId], owner)
                : null;
            // The same pattern applies here: a missing result row yields null, but a missing
            // payload row throws.
            var toolResult = node.ToolResultId is { } resultId && results.TryGetValue(resultId, out var resultRow)
                ? SessionRowCodec.ReadToolResult(resultRow, payloads[resultRow.PayloadId].Payload, owner)
                : null;

            // A node holds at most one tool result, so this list has either zero items or one.
            IReadOnlyList<TranscriptToolResult> toolResults = toolResult is null ? [] : [new(
                toolResult.Id, toolResult.InvocationId, toolResult.Result, toolResult.RunId, toolResult.Disposition,
                toolResult.OmittedContent, toolResult.Origin.ToolId, toolResult.Origin.Feature)];
            // A prompt bound to its pre-input boundary offers that boundary as its fork point.
            entries.Add(new StoredTranscriptEntry(node.Id, node.Position, node.Role, node.Text, response, toolResults,
                node.BoundaryId is { } boundary ? new StoredCheckpointFork(boundary) : null)
            {
                Previews = DescribeHolder(rows.Previews, node.Id),
                Provenance = SessionRowCodec.ReadProvenance(node.Provenance),
            });
        }

        return new(entries.AsReadOnly(), rows.Next);
    }

    public async Task<RecordedResponse> RecordResponseAsync(
        ConversationOwner owner,
        ResponseExecutionIdentity execution,
        string text,
        Guid? responseId,
        InferencePayload message,
        IReadOnlyList<PreparedAttachmentPreview> previews,
        CancellationToken cancellationToken,
        string? plainText = null)
    {
        // Every argument check runs before the first remote call. ThrowIfNullOrWhiteSpace rejects
        // null, empty and whitespace-only strings.
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(execution);
        ArgumentNullException.ThrowIfNull(text);
        SessionRowCodec.ValidateId(execution.ExecutionContextId);
        ArgumentException.ThrowIfNullOrWhiteSpace(execution.ConnectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(execution.ProviderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(execution.ModelId);
        if (responseId is { } knownResponseId) SessionRowCodec.ValidateId(knownResponseId);

        var bodyText = SessionRowCodec.PayloadText(message);
        // ToArray gives the body its own content array, separate from the caller's collection.
        var body = message with { Content = message.Content.ToArray() };
        var capturedPreviews = SessionRowCodec.CapturePreviews(previews);
        var contextResult = await CallAsync<IdArguments, ContextResult>(
                "sessions.ReadContext",
                new(execution.ExecutionContextId),
                cancellationToken)
            .ConfigureAwait(false);
        var context = contextResult.Context;
        // A missing context and a context owned by another conversation both raise
        // KeyNotFoundException, so callers cannot tell the two apart.
        if (context is null || context.Context.OwnerId != owner.Id)
            throw new KeyNotFoundException("The response context does not belong to this conversation.");
        var configuration = SessionRowCodec.ReadConfiguration(Row<ExecutionContextRow>(context.Context));
        // Only the connection and provider are compared with the stored route. ModelId is checked
        // only for being non-blank.
        if (configuration.Model.Route.ConnectionId != execution.ConnectionId
            || configuration.Model.Route.ProviderId != execution.ProviderId)
            throw new ArgumentException("The response route does not belong to this execution context.", nameof(execution));
        SessionRowCodec.ValidateKnownIdentity(configuration.LlmSessionId, execution.LlmSessionId);
        SessionRowCodec.ValidateKnownIdentity(configuration.LlmThreadId, execution.LlmThreadId);
        var messageRow = new ChatMessageRow
        {
            Id = Guid.NewGuid(),
            Message = bodyText,
            MessageFormatKind = body.Format.Kind,
            MessageFormatVersion = body.Format.Version,
            PlainText = plainText,
        };
        // A caller-supplied responseId is kept, and otherwise a fresh Guid is used. The whole
        // execution identity is stored as JSON with default serializer options.
        var responseRow = new ModelResponseRow
        {
            Id = responseId ?? Guid.NewGuid(),
            OriginId = owner.Id,
            ExecutionContextId = execution.ExecutionContextId,
            Execution = System.Text.Json.JsonSerializer.Serialize(execution),
            MessageId = messageRow.Id,
        };
        // Position is not set on this node, so the returned turn is read from rows.Node rather
        // than from this object.
        var node = new HistoryNodeRow
        {
            Id = Guid.NewGuid(),
            Role = "assistant",
            Text = text,
            ResponseId = responseRow.Id,
        };
        // A single call carries the response, the message, the node, the preview rows and the
        // links from those previews to the node.
        var rows = await CallAsync<RecordResponseArguments, RecordedTurnRows>(
                "sessions.RecordModelResponse",
                new(
                    owner.Id,
                    Dto<ModelResponseRowDto>(responseRow),
                    Dto<ChatMessageRowDto>(messageRow),
                    Dto<HistoryNodeRowDto>(node),
                    HistoryPreviews(capturedPreviews),
                    HistoryLinks(node.Id, capturedPreviews)),
                cancellationToken).ConfigureAwait(false);

        // The response is rebuilt from the stored response row but paired with the local
        // messageRow. The previews are described from the captured copies, not from the store's
        // reply.
        return new(
            SessionRowCodec.ReadResponse(Row<ModelResponseRow>(rows.Response), messageRow, owner),
            SessionRowCodec.ReadTurn(Row<HistoryNodeRow>(rows.Node)) with
            {
                Previews = SessionRowCodec.Describe(capturedPreviews),
            });
    }

}
