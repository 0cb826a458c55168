/*
 * Declares how provider-neutral context-cache requests reach a backend: an adapter checks
 * connections, cache references, create requests and chat suffixes, then prepares an operation
 * object. That operation performs create, get, list, expiry update and delete. Each of those calls
 * takes a GeminiCacheBindings.Admission and a fence callback that receives a cancellation token.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

using Taldenix.Inference.Common.LLM;

internal interface ILlmContextCacheAdapter
{
    void ValidateCacheConnection(LlmConnection connection);

    void ValidateCacheReference(
        LlmConnection connection,
        LlmExplicitCacheReference reference);

    void ValidateCacheCreate(
        LlmConnection connection,
        LlmContextCacheCreate request);

    void ValidateCachedSuffix(LlmChatRequest request);

    /// <summary>
    /// Cache calls can only go through the operation this returns, so it must complete first; the
    /// operation's Connection property exposes a connection alongside those calls.
    /// </summary>
    Task<ILlmContextCacheOperation> PrepareCacheOperationAsync(
        LlmConnection connection,
        Action<CancellationToken> fence,
        CancellationToken token);
}

internal interface ILlmContextCacheOperation
{
    LlmConnection Connection { get; }

    Task<LlmContextCache> CreateAsync(
        LlmContextCacheCreate request,
        GeminiCacheBindings.Admission admission,
        Action<CancellationToken> fence,
        CancellationToken token);

    Task<LlmContextCache> GetAsync(
        LlmExplicitCacheReference reference,
        GeminiCacheBindings.Admission admission,
        Action<CancellationToken> fence,
        CancellationToken token);

    Task<LlmContextCachePage> ListAsync(
        LlmContextCacheList request,
        GeminiCacheBindings.Admission admission,
        Action<CancellationToken> fence,
        CancellationToken token);

    Task<LlmContextCache> UpdateExpiryAsync(
        LlmExplicitCacheReference reference,
        DateTimeOffset expiry,
        GeminiCacheBindings.Admission admission,
        Action<CancellationToken> fence,
        CancellationToken token);

    /// <summary>
    /// authorizeAlreadyAbsent is handed the reference and answers yes or no, so the caller, not the
    /// operation, decides whether that reference may be treated as already absent.
    /// </summary>
    Task<LlmContextCacheDeleteResult> DeleteAsync(
        LlmExplicitCacheReference reference,
        Func<LlmExplicitCacheReference, bool> authorizeAlreadyAbsent,
        GeminiCacheBindings.Admission admission,
        Action<CancellationToken> fence,
        CancellationToken token);
}
