/*
 * Records carry the arguments for reading a window of turns and the resulting rows: nodes, tool
 * results, payloads, previews, human and peer question states, and a count.
 */
namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// BeforeTurnId is nullable, and Limit and FromSequence get no range check here.
/// </summary>
public sealed record TurnWindowArguments(
    System.Guid OwnerId,
    int Limit,
    System.Guid? BeforeTurnId,
    int FromSequence);

public sealed record HumanQuestionStateDto(
    System.Guid RunId,
    string InvocationId,
    int State,
    string? AnswerDisplay);

/// <summary>
/// Unlike the human variant, both QuestionState and Reply are nullable.
/// </summary>
public sealed record PeerQuestionStateDto(
    System.Guid RunId,
    string InvocationId,
    int? QuestionState,
    string? Reply);

public sealed record TurnWindow(
    System.Collections.Generic.IReadOnlyList<HistoryNodeRowDto> Nodes,
    System.Collections.Generic.IReadOnlyList<ToolResultRowDto> Results,
    System.Collections.Generic.IReadOnlyList<ToolResultPayloadRowDto> Payloads,
    System.Collections.Generic.IReadOnlyList<PreviewDescriptorDto> Previews,
    System.Collections.Generic.IReadOnlyList<HumanQuestionStateDto> HumanQuestions,
    System.Collections.Generic.IReadOnlyList<PeerQuestionStateDto> PeerQuestions,
    long Count);
