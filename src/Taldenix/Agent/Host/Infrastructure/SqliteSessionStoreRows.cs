/*
 * Plain settable row classes for usage operations, usage receipts, worker turns and
 * turn-to-preview links; they hold data and no logic.
 */
namespace Taldenix.Agent.Host.Infrastructure;
public sealed class UsageOperationRow
{
    public Guid OwnerId { get; set; }
    public Guid Id { get; set; }
    public Guid? ParentRunId { get; set; }
    public Core.Session.UsagePurpose Purpose { get; set; }
    public Guid? ExecutionContextId { get; set; }
    /// <summary>
    /// Route is required, so every initializer must set it; Settled, Complete and Conflict are
    /// separate flags.
    /// </summary>
    public required string Route { get; set; }
    public bool Native { get; set; }
    public bool Settled { get; set; }
    public bool Complete { get; set; }
    public bool Conflict { get; set; }
    /// <summary>
    /// Times are stored as long tick counts.
    /// </summary>
    public long CreatedTicks { get; set; }
    public long UpdatedTicks { get; set; }
}
public sealed class UsageReceiptRow
{
    public Guid OwnerId { get; set; }
    public Guid OperationId { get; set; }
    public required string RequestId { get; set; }
    public required string Route { get; set; }
    /// <summary>
    /// Each token count is nullable, so a receipt can record some counts and leave others absent.
    /// </summary>
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? TotalTokens { get; set; }
    public long? CachedInputTokens { get; set; }
    public long? CacheWriteInputTokens { get; set; }
    public long? ReasoningOutputTokens { get; set; }
    public Core.Session.UsageReceiptState State { get; set; }
    public long CreatedTicks { get; set; }
    public long UpdatedTicks { get; set; }
}

public sealed class WorkerTurnRow
{
    public Guid ResponseId { get; set; }
    public Guid WorkerId { get; set; }
    public long Number { get; set; }
    public required string Prompt { get; set; }
    public long Created { get; set; }
    /// <summary>
    /// Started, Ended, Outcome and CompletionDigest are nullable, so a turn row can exist before
    /// these values are filled in.
    /// </summary>
    public long? Started { get; set; }
    public long? Ended { get; set; }
    public long ActiveTicks { get; set; }
    public string? Outcome { get; set; }
    public string? CompletionDigest { get; set; }
}

public sealed class WorkerTurnPreviewLinkRow
{
    public Guid ResponseId { get; set; }
    public int Position { get; set; }
    public Guid PreviewId { get; set; }
}
