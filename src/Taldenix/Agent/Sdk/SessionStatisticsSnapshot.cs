namespace Taldenix.Agent.Sdk;

/// <summary>Represents the latest agent statistics available to user interfaces.</summary>
public sealed record SessionStatisticsSnapshot(
    int TotalMessages,
    int ToolCalls,
    TokenUsageSummary Tokens,
    ContextUsageSnapshot Context)
{
    /// <summary>Gets an unavailable agent statistics snapshot.</summary>
    public static SessionStatisticsSnapshot Unavailable { get; } = new(0, 0, TokenUsageSummary.Unavailable, ContextUsageSnapshot.Unavailable);
}
