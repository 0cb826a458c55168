
/*
 * Immutable argument and result records: fork-source reads with optional ids, three import records
 * that each carry an OperationId, and an export result whose long Length matches the long Offset
 * used to read it.
 */
namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Every id here is nullable, so callers may supply any subset.
/// </summary>
public sealed record ForkSourceReadArguments(
    Guid? SessionId,
    Guid? CheckpointId,
    Guid? ReplacementId,
    Guid? ContextId,
    Guid? TurnId,
    Guid? PrefixNodeId);

public sealed record ForkSourceRows(
    IReadOnlyList<TranscriptRowDto> Rows,
    IReadOnlyList<ContextChainDto> Contexts,
    bool TurnOnPath,
    bool PrefixOnPath,
    Guid? HeadNodeId);

public sealed record ImportBeginArguments(
    Guid OperationId,
    string? AttachmentsFolder);

public sealed record ImportRowsArguments(
    Guid OperationId,
    IReadOnlyList<TranscriptRowDto> Rows);

public sealed record ImportCompleteArguments(
    Guid OperationId,
    IReadOnlyList<UsageSummaryRowDto> Summaries);

public sealed record ExportResult(
    Guid ExportId,
    long Length);

public sealed record ExportReadArguments(
    Guid ExportId,
    long Offset);
