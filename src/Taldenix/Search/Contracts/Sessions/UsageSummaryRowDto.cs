using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Aggregated token usage over the selected session scope, together with how much
/// of that history the agents actually measured. Session totals and an exact
/// account quota are different measurements; consumers must not conflate them.
/// </summary>
public sealed record UsageSummaryRowDto : TranscriptRowDto
{
    /// <summary>
    /// Names the owner of the summarized usage; it is a separate value from any session id.
    /// </summary>
    public required Guid OwnerId { get; init; }

    /// <summary>
    /// Null means not reported, which is distinct from a measured zero.
    /// </summary>
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? TotalTokens { get; init; }
    /// <summary>
    /// Known totals sum only the measured part of the history; with Coverage below 100 they
    /// undercount the scope.
    /// </summary>
    public long? KnownInputTokens { get; init; }

    public long? KnownOutputTokens { get; init; }

    public long? KnownTotalTokens { get; init; }

    public long? CachedInputTokens { get; init; }
    public long? CacheWriteInputTokens { get; init; }

    public long? ReasoningOutputTokens { get; init; }

    /// <summary>0–100: the share of the selected history word-weight used to compute these totals.</summary>
    public required int Coverage { get; init; }

    /// <summary>True when some selected history had no measured token data.</summary>
    public required bool HasUnmeasuredHistory { get; init; }
}
