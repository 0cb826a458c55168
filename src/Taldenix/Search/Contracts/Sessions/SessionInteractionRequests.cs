namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Represents record response operation arguments.
/// </summary>
/// <param name="OwnerId">Identifier for the owner.</param>
/// <param name="Response">Response value.</param>
/// <param name="Message">Message value.</param>
/// <param name="Node">Node value.</param>
/// <param name="Previews">Previews value.</param>
/// <param name="Links">Links value.</param>
public sealed record RecordResponseArguments(
    Guid OwnerId,
    ModelResponseRowDto Response,
    ChatMessageRowDto Message,
    HistoryNodeRowDto Node,
    IReadOnlyList<PreviewRecordRowDto> Previews,
    IReadOnlyList<HistoryPreviewLinkRowDto> Links);

/// <summary>
/// Represents recorded turn rows.
/// </summary>
/// <param name="Response">Response value.</param>
/// <param name="Node">Node value.</param>
public sealed record RecordedTurnRows(ModelResponseRowDto Response, HistoryNodeRowDto Node);

/// <summary>
/// Represents responses operation arguments.
/// </summary>
/// <param name="OwnerId">Identifier for the owner.</param>
/// <param name="ContextId">Identifier for the context.</param>
public sealed record ResponsesArguments(Guid OwnerId, Guid? ContextId);

/// <summary>
/// Represents response rows.
/// </summary>
/// <param name="Responses">Responses value.</param>
/// <param name="Messages">Messages value.</param>
public sealed record ResponseRows(
    IReadOnlyList<ModelResponseRowDto> Responses,
    IReadOnlyList<ChatMessageRowDto> Messages);

/// <summary>
/// Represents record tool result operation arguments.
/// </summary>
/// <param name="OwnerId">Identifier for the owner.</param>
/// <param name="Result">Result value.</param>
/// <param name="Payload">Payload value.</param>
/// <param name="Node">Node value.</param>
/// <param name="Previews">Previews value.</param>
/// <param name="Links">Links value.</param>
public sealed record RecordToolResultArguments(
    Guid OwnerId,
    ToolResultRowDto Result,
    ToolResultPayloadRowDto Payload,
    HistoryNodeRowDto Node,
    IReadOnlyList<PreviewRecordRowDto> Previews,
    IReadOnlyList<HistoryPreviewLinkRowDto> Links);

/// <summary>
/// Represents recorded tool result rows.
/// </summary>
/// <param name="Existing">Indicates whether existing.</param>
/// <param name="Result">Result value.</param>
/// <param name="Payload">Payload value.</param>
/// <param name="Node">Node value.</param>
/// <param name="Previews">Previews value.</param>
public sealed record RecordedToolResultRows(
    bool Existing,
    ToolResultRowDto Result,
    ToolResultPayloadRowDto Payload,
    HistoryNodeRowDto Node,
    IReadOnlyList<PreviewDescriptorDto> Previews);
