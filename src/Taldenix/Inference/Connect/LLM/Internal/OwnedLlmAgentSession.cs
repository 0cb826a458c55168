/*
 * Wraps an agent session so that every call and stream runs under a lease from a shared operation
 * lifetime, and disposal starts retirement only once. Each member enters a lease under the gate,
 * which throws ObjectDisposedException once disposal has begun, and forwards to the inner session
 * with the lease's token instead of the caller's. DisposeAsync records a retirement source, then
 * RetireAsync hands ReleaseAsync to the lifetime's RetireAsync, which disposes the inner session,
 * then invokes the retired callback and completes the source. Repeated disposal calls return that
 * same task.
 */
using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class OwnedLlmAgentSession : ILlmAgentSession
{
    /// <summary>
    /// Set to null once the inner session is disposed; the null-forgiving uses depend on calls
    /// reaching it only through a lease taken before retirement began.
    /// </summary>
    private ILlmAgentSession? _session;
    private readonly LlmOperationLifetime _lifetime = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// Non-null from the first DisposeAsync onward, which is both the disposed flag checked by
    /// Enter and the task returned to every disposer.
    /// </summary>
    private TaskCompletionSource? _retirement;
    private Action<OwnedLlmAgentSession>? _retired;

    internal OwnedLlmAgentSession(
        ILlmAgentSession session,
        Action<OwnedLlmAgentSession> retired)
    {
        _session = session;
        _retired = retired;
        // Identity values are copied at construction so they stay readable after the inner session
        // is released.
        ThreadId = session.ThreadId;
        SessionId = session.SessionId;
        CompactionResponsibility = session.CompactionResponsibility;
    }

    public string ThreadId { get; }
    public string SessionId { get; }
    public LlmCompactionResponsibility CompactionResponsibility { get; }

    /// <summary>
    /// Forwarding members pass a delegate rather than calling directly, so the wrapper can
    /// substitute the lease token for the caller's token.
    /// </summary>
    public Task<LlmAgentCompactedEvent> CompactNowAsync(
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            static (session, token) => session.CompactNowAsync(token),
            cancellationToken);

    public Task<LlmAgentCapabilities> GetCapabilitiesAsync(
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            static (session, token) => session.GetCapabilitiesAsync(token),
            cancellationToken);

    public Task<LlmRequestAccounting> MeasureContextAsync(
        LlmAgentContext proposedContext,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.MeasureContextAsync(proposedContext, token),
            cancellationToken);

    public Task<LlmAgentContextStatus> GetContextStatusAsync(
        LlmAgentTurnRequest? prospectiveTurn = null,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.GetContextStatusAsync(prospectiveTurn, token),
            cancellationToken);

    public Task<LlmAgentContext> CaptureContextAsync(
        LlmAgentContextCaptureOptions? options = null,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.CaptureContextAsync(options, token),
            cancellationToken);

    public Task ReplaceContextAsync(
        LlmAgentContext context,
        long expectedRevision,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.ReplaceContextAsync(
                context,
                expectedRevision,
                token),
            cancellationToken);

    /// <summary>
    /// Streams go through the lifetime's StreamAsync, which receives Enter as a callback, so a
    /// lease is taken for the enumeration and not just for creating the enumerable.
    /// </summary>
    public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(
        LlmAgentTurnContinuation continuation,
        CancellationToken cancellationToken = default) =>
        StreamAsync(
            (session, token) => session.ContinueTurnAsync(continuation, token),
            cancellationToken);

    public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(
        LlmAgentTurnRequest request,
        CancellationToken cancellationToken = default) =>
        StreamAsync(
            (session, token) => session.RunTurnAsync(request, token),
            cancellationToken);

    public Task SteerAsync(
        string turnId,
        IReadOnlyList<LlmAgentContent> input,
        IReadOnlyList<LlmMessageAttachment>? attachments,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.SteerAsync(turnId, input, attachments, token),
            cancellationToken);

    public Task InterruptAsync(
        string turnId,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.InterruptAsync(turnId, token),
            cancellationToken);

    public IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
        CancellationToken cancellationToken = default) =>
        StreamAsync(
            static (session, token) => session.ObserveAsync(token),
            cancellationToken);

    public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.GetResourcesAsync(token),
            cancellationToken);

    public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
        string resourceId,
        string? cursor,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.ReadResourceOutputAsync(
                resourceId,
                cursor,
                token),
            cancellationToken);

    public Task<LlmAgentResourceStopStatus> StopResourceAsync(
        string resourceId,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(
            (session, token) => session.StopResourceAsync(resourceId, token),
            cancellationToken);

    private async Task<T> InvokeAsync<T>(
        Func<ILlmAgentSession, CancellationToken, Task<T>> invoke,
        CancellationToken caller)
    {
        // The lease is released when this method returns, after the awaited call has finished.
        using var operation = Enter(caller);
        var result = await invoke(
            _session!,
            operation.Token).ConfigureAwait(false);
        // If the lease token was cancelled while the call ran, the result is discarded and
        // cancellation is thrown even though the inner session completed.
        operation.Token.ThrowIfCancellationRequested();
        return result;
    }

    private async Task InvokeAsync(
        Func<ILlmAgentSession, CancellationToken, Task> invoke,
        CancellationToken caller)
    {
        using var operation = Enter(caller);
        await invoke(_session!, operation.Token).ConfigureAwait(false);
        operation.Token.ThrowIfCancellationRequested();
    }

    private IAsyncEnumerable<LlmAgentEvent> StreamAsync(
        Func<ILlmAgentSession, CancellationToken, IAsyncEnumerable<LlmAgentEvent>> stream,
        CancellationToken caller) =>
        _lifetime.StreamAsync(
            token => stream(_session!, token),
            caller,
            Enter);

    private LlmOperationLifetime.Lease Enter(CancellationToken caller)
    {
        // Checking retirement and entering the lease under one lock means no lease can start after
        // DisposeAsync has set _retirement.
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_retirement is not null, this);
            return _lifetime.Enter(caller);
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        using (_gate.EnterScope())
        {
            // Later disposers share the first disposal's task, including any failure it ends with.
            if (_retirement is not null) return new(_retirement.Task);
            // RunContinuationsAsynchronously keeps awaiting disposers' continuations from running
            // inline on the thread that completes retirement.
            _retirement = completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Retirement runs outside the gate and is not awaited here; its outcome reaches callers
        // only through the completion task.
        _ = RetireAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task RetireAsync(TaskCompletionSource completion)
    {
        try
        {
            await _lifetime.RetireAsync(ReleaseAsync).ConfigureAwait(false);
            try
            {
                // The callback is cleared in finally even when it throws, and that exception is
                // then passed to disposers through the catch below.
                _retired?.Invoke(this);
            }
            finally
            {
                _retired = null;
            }

            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // Failures from the lifetime's retirement, from disposing the inner session, or from
            // the callback all surface as a faulted disposal task.
            completion.TrySetException(exception);
        }
    }

    private async Task ReleaseAsync()
    {
        await _session!.DisposeAsync().ConfigureAwait(false);
        _session = null;
    }
}
