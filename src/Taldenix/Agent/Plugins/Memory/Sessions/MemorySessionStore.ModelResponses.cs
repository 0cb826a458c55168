using System.Collections.Concurrent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.ExecutionContexts.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    public async Task<IReadOnlyList<StoredResponse>> ReadModelResponsesAsync(
        ConversationOwner owner,
        Guid? contextId = null,
        CancellationToken cancellationToken = default)
    {
        var rows = await CallAsync<OwnerContextArguments, ResponseList>(
            "sessions.ReadModelResponses",
            new OwnerContextArguments(owner.Id, contextId),
            cancellationToken).ConfigureAwait(false);
        return Array.AsReadOnly(rows.Responses.Select(row =>
        {
            var execution = SessionRowCodec.Decode<
                ResponseExecutionIdentity>(row.Execution);
            return new StoredResponse(
                row.Id,
                execution,
                SessionRowCodec.DecodePortable(row.Message),
                row.Text,
                row.PlainText,
                row.OriginKind,
                null,
                row.CreatedAt,
                PortableTranscriptEditBoundary
                    .ProvidedModelEditableCodeUnits);
        }).ToArray());
    }

    public async Task<RecordedResponse> RecordModelResponseAsync(
        ConversationOwner owner,
        ResponseExecutionIdentity execution,
        InferencePayload message,
        string text,
        IReadOnlyList<PreparedAttachmentPreview> previews,
        Guid? responseId,
        string? plainText,
        CancellationToken cancellationToken = default)
    {
        // Without a supplied response identifier a new one is generated, and plain text falls back
        // to the full text when none is given.
        var result = await CallAsync<RecordResponseArguments,
            RecordedResponseDto>("sessions.RecordModelResponse",
            new RecordResponseArguments(
                owner.Id,
                new ModelResponseRowDto
                {
                    Id = responseId ?? Guid.NewGuid(),
                    OwnerId = owner.Id,
                    Execution = SessionRowCodec.Encode(execution),
                    Message = SessionRowCodec.EncodePortable(message),
                    Text = text,
                    PlainText = plainText ?? text,
                },
                HistoryPreviews(previews)),
            cancellationToken).ConfigureAwait(false);
        // A null response from the service means the conversation does not exist.
        if (result.Response is null)
        {
            throw new KeyNotFoundException(
                "The conversation does not exist.");
        }
        // The stored response echoes the caller's message object instead of decoding the encoded
        // copy that was sent.
        return new RecordedResponse(
            new StoredResponse(
                result.Response.Id,
                SessionRowCodec.Decode<ResponseExecutionIdentity>(
                    result.Response.Execution),
                message,
                text,
                result.Response.PlainText,
                result.Response.OriginKind,
                null,
                result.Response.CreatedAt),
            result.Previews.Select(row =>
                SessionRowCodec.ReadPreview(Dto(row))).ToArray());
    }
}
