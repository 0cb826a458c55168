/*
 * Three sealed row records share the TranscriptRowDto base, and each refers to its execution
 * context through ExecutionContextId. Records compare by value, and their init-only properties are
 * fixed once constructed.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record ContextCheckpointRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public Guid ExecutionContextId { get; init; }
    public long StoreVersion { get; init; }
    public Guid ContextDeltaId { get; init; }
    /// <summary>
    /// Nullable, so a checkpoint row can carry no head node.
    /// </summary>
    public Guid? HeadNodeId { get; init; }
}

public sealed record NativeContextCheckpointRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public Guid ExecutionContextId { get; init; }
    public long StoreVersion { get; init; }
    public string Configuration { get; init; } = string.Empty;
    public int ConfigurationFormatVersion { get; init; }
    public string NativeHandle { get; init; } = string.Empty;
    public string BoundaryId { get; init; } = string.Empty;
    public Guid? HeadNodeId { get; init; }
    /// <summary>
    /// Unlike ContextCheckpointRowDto, where the delta id is required, this one is optional.
    /// </summary>
    public Guid? ContextDeltaId { get; init; }
}

public sealed record ContextReplacementRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public string PreContinuationMigrationProposal { get; init; } = string.Empty;
    public Guid ExecutionContextId { get; init; }
    public Guid OriginalCheckpointId { get; init; }
    /// <summary>
    /// Nullable, while OriginalCheckpointId is a required non-null Guid.
    /// </summary>
    public Guid? AcceptedCheckpointId { get; init; }
    public long SelectionRevision { get; init; }
    public string Configuration { get; init; } = string.Empty;
    public int ConfigurationFormatVersion { get; init; }
    public string Proposal { get; init; } = string.Empty;
    public string ProposalFormatKind { get; init; } = string.Empty;
    public int ProposalFormatVersion { get; init; }
    /// <summary>
    /// Held as a plain int, not as an enum type.
    /// </summary>
    public int State { get; init; }
}
