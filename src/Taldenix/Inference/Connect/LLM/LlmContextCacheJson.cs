/*
 * Immutable records carrying provider context-cache usage counts, cache listing pages, deletion
 * outcomes, unavailability reasons and create mutations, each keeping raw provider detail in an
 * optional PresenceBox alongside the typed fields.
 */
namespace Taldenix.Inference.Connect.LLM;

/// <summary>Provider-cache usage, page, and mutation wire shapes.</summary>
public sealed record LlmContextCacheUsage(long? InputTokens, long? TotalTokens, PresenceBox<object?>? ProviderData);
public sealed record LlmContextCacheList(IReadOnlyList<LlmContextCache> Caches, string? NextPageToken, PresenceBox<object?>? ProviderData);
/// <summary>
/// CachePage itself may be null, so a page can carry only LatestCreateTime.
/// </summary>
public sealed record LlmContextCachePage(LlmContextCacheList? CachePage, DateTimeOffset? LatestCreateTime);
public sealed record LlmContextCacheDeleteResult(bool Deleted, LlmContextCacheUnavailableReason? Reason);
public sealed record LlmContextCacheUnavailableReason(string Code, string? Message, string? SourceModel, PresenceBox<object?>? ProviderData);
/// <summary>
/// Ties the original create request to its outcome: an unavailable reason, source model and
/// in-memory correlation, each optional.
/// </summary>
public sealed record LlmContextCacheMutation(
    LlmContextCacheCreate Create,
    LlmContextCacheUnavailableReason? UnavailableReason,
    string? SourceModel,
    LlmContextCacheCreateCorrelation? CreateCorrelation,
    PresenceBox<object?>? ProviderData);
