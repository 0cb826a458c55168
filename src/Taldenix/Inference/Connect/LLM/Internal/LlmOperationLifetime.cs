/*
 * Counts in-flight operations through leases, so that retirement can refuse new work, cancel
 * running work, wait for every lease to be disposed and then run an optional release callback.
 * Enter hands out a Lease and raises _active; disposing the lease calls Leave, which completes
 * _drained once retirement has begun and the count reaches zero. StreamAsync runs a source
 * sequence on a background producer that feeds a bounded channel the caller reads from. Cleanup
 * failures recorded by producers are rethrown when retirement completes. Repeated RetireAsync
 * calls return the first call's task.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class LlmOperationLifetime : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Every read and write of _active, _retired and _streamCleanupFailures happens under this
    /// lock.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Cancelled when retirement starts; lease tokens come from it, so running operations see the
    /// shutdown.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// RunContinuationsAsynchronously matters because TrySetResult is called while _gate is held,
    /// and the drain continuation must not run inline there.
    /// </summary>
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<Exception> _streamCleanupFailures = [];
    /// <summary>
    /// Non-null once retirement has begun; its task is also what later RetireAsync calls return.
    /// </summary>
    private TaskCompletionSource? _retired;
    private int _active;

    /// <summary>
    /// The lease is built before _active++, so if creating its linked token source throws, the
    /// count is not left raised.
    /// </summary>
    internal Lease Enter(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_retired is not null, this);
        var lease = new Lease(this, _stop.Token, cancellationToken);
        _active++;
        return lease;
    }

    internal void ThrowIfStopping()
    {
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_retired is not null, this);
    }

    /// <summary>
    /// The finally block cancels abort, which stops a producer whose lease token is linked to
    /// abort, as Enter's is. Without this, a consumer that stops enumerating early could leave the
    /// producer blocked on a full channel.
    /// </summary>
    internal async IAsyncEnumerable<T> StreamAsync<T>(
        Func<CancellationToken, IAsyncEnumerable<T>> source,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Func<CancellationToken, Lease>? admit = null)
    {
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // When the reader falls 32 items behind, the producer waits in WriteAsync instead of
        // buffering without limit.
        var events = Channel.CreateBounded<T>(new BoundedChannelOptions(32)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        // The producer owns this lease and disposes it. If admission throws, no producer is
        // started.
        var operation = (admit ?? Enter)(abort.Token);
        var stop = _stop.Token;
        var producer = ProduceStreamAsync(source, events.Writer, operation);
        // Clears the locals so the iterator's state no longer holds the delegates while the stream
        // runs.
        source = null!;
        admit = null;
        Exception? preferredFailure = null;

        try
        {
            while (preferredFailure is null)
            {
                bool available;
                try
                {
                    // Stop and retirement are checked only after waking, so retirement is noticed
                    // when the channel changes state, such as the producer completing it with its
                    // own failure.
                    available = await events.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    stop.ThrowIfCancellationRequested();
                    ThrowIfStopping();
                }
                catch (Exception failure)
                {
                    preferredFailure = failure;
                    break;
                }

                if (!available)
                    break;

                while (events.Reader.TryRead(out var location))
                {
                    try
                    {
                        // Checked for each buffered item, so nothing is yielded after cancellation
                        // or retirement even if it was already queued.
                        cancellationToken.ThrowIfCancellationRequested();
                        stop.ThrowIfCancellationRequested();
                        ThrowIfStopping();
                    }
                    catch (Exception failure)
                    {
                        preferredFailure = failure;
                        break;
                    }

                    yield return location;
                }
            }
        }
        finally
        {
            Exception? delayedFailure = null;
            try
            {
                await abort.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception cancelFailure)
            {
                delayedFailure = cancelFailure;
            }

            // A producer failure surfaces only if the consumer already failed or cleanup failed.
            // For example, if the consumer stops after three items, the producer's
            // OperationCanceledException from abort is dropped and disposal completes quietly.
            var (failureAfterException, cleanupFailed) = await producer.ConfigureAwait(false);
            var failure = preferredFailure is not null || cleanupFailed
                ? failureAfterException
                : null;
            failure = CombineFailures(CombineFailures(preferredFailure, failure), delayedFailure);
            if (failure is not null)
                ExceptionDispatchInfo.Throw(failure);
        }
    }

    private Task<(Exception? Failure, bool CleanupFailed)> ProduceStreamAsync<T>(
        Func<CancellationToken, IAsyncEnumerable<T>> source, ChannelWriter<T> events, Lease operation)
    {
        // Task.Run starts enumeration on the thread pool instead of inline on the consumer's
        // context.
        return Task.Run(() => ProduceStreamCoreAsync(source, events, operation));
    }

    private async Task<(Exception? Failure, bool CleanupFailed)> ProduceStreamCoreAsync<T>(
        Func<CancellationToken, IAsyncEnumerable<T>> source, ChannelWriter<T> events, Lease operation)
    {
        using (operation)
        {
            IAsyncEnumerator<T>? enumerator = null;
            Exception? failure = null;
            bool expectedCancellation = false;
            bool cleanupFailed = false;
            try
            {
                operation.Token.ThrowIfCancellationRequested();
                ThrowIfStopping();
                enumerator = source(operation.Token).GetAsyncEnumerator(operation.Token);
                source = null!;
                while (await enumerator.MoveNextAsync().ConfigureAwait(false))
                {
                    operation.Token.ThrowIfCancellationRequested();
                    ThrowIfStopping();
                    await events.WriteAsync(enumerator.Current, operation.Token).ConfigureAwait(false);
                }
                operation.Token.ThrowIfCancellationRequested();
                ThrowIfStopping();
            }
            catch (Exception exception)
            {
                failure = exception;
                // Cleanup failures, including those nested in flattened aggregates, are kept so
                // that RetireAsync can report them later.
                cleanupFailed = LlmResourcePreparation.IsCleanupFailure(exception);
                if (cleanupFailed)
                    lock (_gate)
                        _streamCleanupFailures.AddRange(
                            ((exception as AggregateException)?.Flatten().InnerExceptions ??
                            new ReadOnlyCollection<Exception>([exception]))
                            .Where(LlmResourcePreparation.IsCleanupFailure));
                // Cancellation counts as expected only if this lease's own token was cancelled; an
                // OperationCanceledException from some other token is still returned as a failure.
                expectedCancellation = !cleanupFailed && exception is OperationCanceledException &&
                                       operation.Token.IsCancellationRequested;
            }

            if (enumerator is not null)
            {
                // A disposal failure always counts as a cleanup failure and cancels any earlier
                // judgement that the stop was expected.
                try { await enumerator.DisposeAsync().ConfigureAwait(false); }
                catch (Exception disposalFailure)
                {
                    lock (_gate) _streamCleanupFailures.Add(disposalFailure);
                    failure = CombineFailures(failure, disposalFailure);
                    expectedCancellation = false;
                    cleanupFailed = true;
                }
            }
            source = null!;
            // Completing with the failure lets the reader observe it after the items already
            // buffered.
            events.TryComplete(failure);
            return (expectedCancellation ? null : failure, cleanupFailed);
        }
    }

    /// <summary>
    /// Null sides drop out and the same instance is not doubled; for example, (e, null) gives e,
    /// and (a, b) gives an AggregateException holding a then b.
    /// </summary>
    private static Exception? CombineFailures(Exception? first, Exception? second)
        => (first, second) switch
        {
            (null, _) => second,
            (_, null) => first,
            _ when ReferenceEquals(first, second) => first,
            _ => new AggregateException(first, second)
        };
    internal Task RetireAsync(Func<Task>? release = null)
    {
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_retired is not null) return _retired.Task;
            // Publishing _retired here makes later Enter and ThrowIfStopping calls throw. If no
            // leases are open, draining is already complete.
            _retired = completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_active == 0) _drained.TrySetResult();
        }
        // Runs outside the lock; its outcome surfaces only through completion's task.
        _ = CompleteRetirementAsync(completion, release);
        return completion.Task;
    }

    public ValueTask DisposeAsync() => new(RetireAsync());

    public void Dispose() => RetireAsync().GetAwaiter().GetResult();

    private async Task CompleteRetirementAsync(TaskCompletionSource completion, Func<Task>? release)
    {
        try
        {
            // Cancelling _stop wakes the lease holders so they leave, while the drain runs at the
            // same time.
            var both = Task.WhenAll(_stop.CancelAsync(), DrainAndReleaseAsync(release));
            try
            {
                await both.ConfigureAwait(false);
            }
            catch
            {
                // When both tasks fail, the full aggregate is thrown; a plain rethrow would keep
                // only the first inner exception.
                if (both.Exception is { InnerExceptions.Count: > 1 } aggregate)
                    throw aggregate;
                throw;
            }
            // Disposed only after draining, once no lease still depends on the token source.
            _stop.Dispose();
            completion.TrySetResult();
        }
        catch (Exception failure)
        {
            _stop.Dispose();
            completion.TrySetException(failure);
        }
    }

    private async Task DrainAndReleaseAsync(Func<Task>? release)
    {
        // The release callback runs only after every lease has been disposed.
        await _drained.Task.ConfigureAwait(false);
        Exception? failure = null;
        try { if (release is not null) await release().ConfigureAwait(false); }
        catch (Exception releaseFailure) { failure = releaseFailure; }
        Exception[] cleanup;
        lock (_gate) cleanup = [.. _streamCleanupFailures];
        if (cleanup is [])
        {
            if (failure is not null) ExceptionDispatchInfo.Throw(failure);
            return;
        }
        Exception[] all = failure is null ? cleanup : [.. cleanup, failure];
        // Flattening and reference-distinct filtering merge nested aggregates and repeated
        // instances; a single survivor is rethrown with its original stack trace.
        var distinct = new AggregateException(all)
            .Flatten().InnerExceptions.Distinct<Exception>(ReferenceEqualityComparer.Instance).ToArray();
        if (distinct is [var one]) ExceptionDispatchInfo.Throw(one);
        throw new AggregateException(distinct);
    }

    private void Leave()
    {
        lock (_gate)
        {
            _active--;
            // Before retirement, reaching zero does not complete _drained; RetireAsync completes
            // it instead if the count is already zero.
            if (_retired is not null && _active == 0) _drained.TrySetResult();
        }
    }

    /// <summary>
    /// Represents one unit of admitted work; until it is disposed, retirement cannot finish
    /// draining.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private LlmOperationLifetime? _owner;
        private readonly CancellationTokenSource? _linked;
        internal Lease(LlmOperationLifetime owner, CancellationToken stop, CancellationToken caller)
        {
            _owner = owner;
            // A linked source is created only when the caller token can be cancelled; otherwise
            // the stop token is used directly.
            if (caller.CanBeCanceled)
                _linked = CancellationTokenSource.CreateLinkedTokenSource(stop, caller);
            Token = _linked?.Token ?? stop;
        }
        internal CancellationToken Token { get; }
        public void Dispose()
        {
            // The exchange makes Dispose idempotent across threads, so each lease decrements
            // _active once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            _linked?.Dispose();
            owner.Leave();
        }
    }
}
