/*
 * Groups the rows of a transcript read into eight read-only lists plus one nullable long.
 */
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Record equality compares these lists by reference, so equal contents in separate list instances
/// do not make two results equal.
/// </summary>
public sealed record TranscriptRows(
    IReadOnlyList<HistoryNodeRowDto> Nodes,
    long? Next,
    IReadOnlyList<ModelResponseRowDto> Responses,
    IReadOnlyList<ChatMessageRowDto> Messages,
    IReadOnlyList<ToolResultRowDto> Results,
    IReadOnlyList<ToolResultPayloadRowDto> Payloads,
    IReadOnlyList<PreviewDescriptorDto> Previews,
    IReadOnlyList<HumanQuestionStateDto> HumanQuestions,
    IReadOnlyList<PeerQuestionStateDto> PeerQuestions);
