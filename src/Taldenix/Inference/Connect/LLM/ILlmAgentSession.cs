/*
 * Contract for a live agent session, identified by a thread id and an optional session id. Turns
 * are run or continued as async event streams, a running turn is steered or interrupted by its
 * turn id, and ObserveAsync gives a further event stream. Context can be measured, captured,
 * replaced against an expected revision, compacted on demand or inspected; resources can be
 * listed, read by cursor and stopped. The session is async-disposable, so whoever obtains one
 * disposes it with await using or DisposeAsync.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentSession : IAsyncDisposable
{
    Task<LlmRequestAccounting> MeasureContextAsync(
        LlmAgentContext proposedContext,
        CancellationToken cancellationToken = default);


    string ThreadId { get; }
    string? SessionId { get; }

    Task<LlmAgentCapabilities> GetCapabilitiesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports, using one of LlmCompactionResponsibility's two values, whether the provider or the
    /// host owns compaction for this session.
    /// </summary>
    LlmCompactionResponsibility CompactionResponsibility { get; }

    Task<LlmAgentCompactedEvent> CompactNowAsync(
        CancellationToken cancellationToken = default);

    Task<LlmAgentContextStatus> GetContextStatusAsync(
        LlmAgentTurnRequest? prospectiveTurn = null,
        CancellationToken cancellationToken = default);

    Task<LlmAgentContext> CaptureContextAsync(
        LlmAgentContextCaptureOptions? options = null,
        CancellationToken cancellationToken = default);

    Task ReplaceContextAsync(
        LlmAgentContext context,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(
        LlmAgentTurnContinuation continuation,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(
        LlmAgentTurnRequest request,
        CancellationToken cancellationToken = default);

    Task SteerAsync(
        string turnId,
        IReadOnlyList<LlmAgentContent> input,
        IReadOnlyList<LlmMessageAttachment> attachments,
        CancellationToken cancellationToken = default);

    Task InterruptAsync(
        string turnId,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(
        CancellationToken cancellationToken = default);

    Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
        string resourceId,
        string? cursor,
        CancellationToken cancellationToken = default);

    Task<LlmAgentResourceStopStatus> StopResourceAsync(
        string resourceId,
        CancellationToken cancellationToken = default);
}
