/*
 * Immutable transcript row for one queued prompt, with owner, sequence and integer state.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record PromptQueueRowDto : TranscriptRowDto
{
    public Guid PromptId { get; init; }

    public Guid OwnerId { get; init; }

    public long Sequence { get; init; }

    public int State { get; init; }

    /// <summary>
    /// Null when the row records no claim.
    /// </summary>
    public Guid? ClaimId { get; init; }
}
