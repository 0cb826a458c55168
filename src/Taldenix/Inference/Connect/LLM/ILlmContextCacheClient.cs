/*
 * Contract for managing explicit context caches: create one from a request, then get, extend or
 * delete it through its LlmExplicitCacheReference, or list caches one page at a time. Create, get
 * and expiry updates return the cache record, while delete returns its own result type.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmContextCacheClient
{
    Task<LlmContextCache> CreateAsync(
        LlmContextCacheCreate request,
        CancellationToken cancellationToken = default);

    Task<LlmContextCache> GetAsync(
        LlmExplicitCacheReference reference,
        CancellationToken cancellationToken = default);

    Task<LlmContextCachePage> ListAsync(
        LlmContextCacheList request,
        CancellationToken cancellationToken = default);

    Task<LlmContextCache> UpdateExpiryAsync(
        LlmExplicitCacheReference reference,
        DateTimeOffset expiresAt,
        CancellationToken cancellationToken = default);

    Task<LlmContextCacheDeleteResult> DeleteAsync(
        LlmExplicitCacheReference reference,
        CancellationToken cancellationToken = default);
}
