/*
 * Sealed records that carry requests and replies for tool results, tool projections, prompt
 * originals and context media; being records, they compare by value, and lists are exposed as
 * read-only.
 */
namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// RunId is nullable, so callers may pass no run at all.
/// </summary>
public sealed record ToolResultsArguments(Guid OwnerId, Guid? RunId);
public sealed record ToolResultRows(IReadOnlyList<ToolResultRowDto> Results, IReadOnlyList<ToolResultPayloadRowDto> Payloads);
public sealed record ToolResultArguments(Guid OwnerId, Guid ResultId);
/// <summary>
/// Pairs a string invocation id with its Guid result id.
/// </summary>
public sealed record ToolResultIdDto(string InvocationId, Guid ResultId);
public sealed record ToolResultIdList(IReadOnlyList<ToolResultIdDto> Results);
public sealed record RecordProjectionArguments(ToolProjectionRowDto Projection, IReadOnlyList<ContextMediaRowDto> Media);
public sealed record ProjectionList(IReadOnlyList<ToolProjectionRowDto> Projections);
public sealed record SaveOriginalsArguments(Guid OwnerId, IReadOnlyList<ContextPromptOriginalRowDto> Originals);
public sealed record OriginalList(IReadOnlyList<ContextPromptOriginalRowDto> Originals);
public sealed record MediaList(IReadOnlyList<ContextMediaRowDto> Media);
