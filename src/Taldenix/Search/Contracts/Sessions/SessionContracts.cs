/*
 * Defines four immutable row records that derive from TranscriptRowDto: worker turns, links from a
 * response to previews, usage operations and usage receipts. Every property is init-only, so
 * values are fixed once an object initializer or with-expression has run, and records compare by
 * value. String properties start as empty strings rather than null.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record WorkerTurnRowDto : TranscriptRowDto
{
    public Guid ResponseId { get; init; }

    public Guid WorkerId { get; init; }

    public long Number { get; init; }

    public string Prompt { get; init; } = string.Empty;

    public long Created { get; init; }

    /// <summary>
    /// Started and Ended are nullable, so an unset time stays distinct from zero, unlike Created.
    /// </summary>
    public long? Started { get; init; }

    public long? Ended { get; init; }

    public long ActiveTicks { get; init; }

    public string Outcome { get; init; } = string.Empty;

    public string CompletionDigest { get; init; } = string.Empty;
}

public sealed record WorkerTurnPreviewLinkRowDto : TranscriptRowDto
{
    public Guid ResponseId { get; init; }

    public int Position { get; init; }

    public Guid PreviewId { get; init; }
}

public sealed record UsageOperationRowDto : TranscriptRowDto
{
    public Guid OwnerId { get; init; }

    public Guid Id { get; init; }

    /// <summary>
    /// Both links are nullable, so an operation may carry neither a parent run nor an execution
    /// context.
    /// </summary>
    public Guid? ParentRunId { get; init; }

    /// <summary>
    /// Purpose is a plain int, so no named values are checked here.
    /// </summary>
    public int Purpose { get; init; }

    public Guid? ExecutionContextId { get; init; }

    public string Route { get; init; } = string.Empty;

    public bool Native { get; init; }

    public bool Settled { get; init; }

    public bool Complete { get; init; }

    public bool Conflict { get; init; }

    public long CreatedTicks { get; init; }

    public long UpdatedTicks { get; init; }
}

public sealed record UsageReceiptRowDto : TranscriptRowDto
{
    public Guid OwnerId { get; init; }

    public Guid OperationId { get; init; }

    public string RequestId { get; init; } = string.Empty;

    public string Route { get; init; } = string.Empty;

    /// <summary>
    /// Each count is nullable so an absent count differs from zero, and TotalTokens is stored as
    /// given, not summed from the other counts.
    /// </summary>
    public long? InputTokens { get; init; }

    public long? OutputTokens { get; init; }

    public long? TotalTokens { get; init; }

    public long? CachedInputTokens { get; init; }

    public long? CacheWriteInputTokens { get; init; }

    public long? ReasoningOutputTokens { get; init; }

    public int State { get; init; }

    public long CreatedTicks { get; init; }

    public long UpdatedTicks { get; init; }
}
