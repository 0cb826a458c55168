/*
 * Writes one audio payload into an inference resource, commits it as the session's selection, and
 * checks the receipt against what was sent. ReadScopeAsync captures the workspace, session and
 * revision that later steps validate against. CommitAsync opens a Writer, writes, commits, always
 * disposes, then runs the fence and returns the observed commit. The Writer rechecks scope between
 * steps and tracks the phase, byte count and commit and selection outcomes it has seen, so each
 * failure is rethrown as a resource operation exception carrying that state. A failure to dispose
 * the handle is both passed to the recordCleanup callback and thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class SpeechResourceWriter
{
    /// <summary>
    /// Exceptions already typed as resource operation failures pass through untouched. Anything
    /// else is wrapped with the ReadSelection phase and no reference, commit outcome or byte count,
    /// and a cancellation keeps its own token.
    /// </summary>
    internal static async Task<InferenceResourceSelectionVersion> ReadScopeAsync(
        IInferenceResourceAccess access,
        Action fence,
        CancellationToken token)
    {
        try
        {
            InferenceResourceSelection selection =
                await LlmResourcePreparation.ReadSelectionAsync(access, fence, token)
                                            .ConfigureAwait(false);
            return new InferenceResourceSelectionVersion(
                selection.WorkspaceId,
                selection.SessionId,
                selection.Revision);
        }
        catch (Exception error) when (
            error is not InferenceResourceOperationException and
            not InferenceResourceOperationCanceledException)
        {
            InferenceResourceOperationFailure failure = new(
                InferenceResourceOperationPhase.ReadSelection,
                null,
                default,
                null);
            Exception wrapped = error is OperationCanceledException canceled
                ? new InferenceResourceOperationCanceledException(
                    failure,
                    canceled.CancellationToken,
                    error)
                : new InferenceResourceOperationException(
                    InferenceFailureCode.ExecutionFailed,
                    "The speech resource scope could not be read.",
                    failure,
                    error);
            throw wrapped;
        }
    }

    /// <summary>
    /// The writer is disposed whether or not writing and commit succeed. If both the write or
    /// commit and the disposal fail, the caller gets an AggregateException holding both, in that
    /// order.
    /// </summary>
    internal static async Task<InferenceResourceCommitResult> CommitAsync(
        IInferenceResourceAccess access,
        InferenceResourceSelectionVersion scope,
        ReadOnlyMemory<byte> audio,
        string contentType,
        Action fence,
        Action<Exception> recordCleanup,
        CancellationToken token)
    {
        Writer writer = await OpenAsync(
                access,
                scope,
                contentType,
                audio.Length,
                fence,
                recordCleanup,
                token)
            .ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            await writer.WriteAsync(audio, token).ConfigureAwait(false);
            await writer.CommitAsync(token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
        }
        try
        {
            await writer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        if (failure is not null)
        {
            // The failure is rethrown without resetting its captured stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // The fence runs only after a successful commit and disposal. A failure here is wrapped
        // with the writer's Commit phase and observed commit, so the caller can see that a
        // resource was already committed.
        writer.Fence(token);
        // This is non-null because the writer's CommitAsync returns normally only after setting
        // it.
        return writer.ObservedCommit!;
    }

    /// <summary>
    /// Returns an open writer that the caller must dispose. On open failure the writer disposes
    /// itself, and the original is rethrown, or an AggregateException of the original and cleanup
    /// failures if disposal also throws.
    /// </summary>
    internal static async Task<Writer> OpenAsync(
        IInferenceResourceAccess access,
        InferenceResourceSelectionVersion scope,
        string contentType,
        long? expectedBytes,
        Action fence,
        Action<Exception> recordCleanup,
        CancellationToken token)
    {
        Writer writer = new(access, scope, contentType, fence, recordCleanup);
        try
        {
            await writer.OpenAsync(expectedBytes, token).ConfigureAwait(false);
            return writer;
        }
        catch (Exception original)
        {
            try
            {
                await writer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupFailure)
            {
                throw new AggregateException(original, cleanupFailure);
            }
            throw;
        }
    }

    private static InferenceException Invalid() =>
        new(
            InferenceFailureCode.ProtocolFailure,
            "The speech resource receipt does not match the admitted artifact.");

    /// <summary>
    /// This is a single-use session over one write handle, called as OpenAsync, then WriteAsync one
    /// or more times, then CommitAsync. Each step rechecks scope and routes errors through Failure,
    /// which folds the writer's current state into the thrown exception.
    /// </summary>
    internal sealed class Writer : IAsyncDisposable
    {
        private readonly InferenceResourceSelectionVersion scope;
        private readonly string? contentType;
        private readonly Action fence;
        private readonly Action<Exception> recordCleanup;
        private IInferenceResourceAccess? _access;
        private IInferenceResourceWriteHandle? _handle;
        private System.IO.Stream? _content;
        private InferenceResourceReference? _reference;
        private InferenceResourceSelectionVersion? _version;
        /// <summary>
        /// This phase is stamped on wrapped failures and advanced at the start of each step, so an
        /// error reports the step it happened in.
        /// </summary>
        private InferenceResourceOperationPhase _phase = InferenceResourceOperationPhase.OpenWrite;
        private InferenceResourceCommitOutcome _commit;
        private InferenceResourceCommitOutcome _selection;
        /// <summary>
        /// Holds the bytes written so far. It is null while a stream write is in flight, since a
        /// failed write may have sent part of the buffer.
        /// </summary>
        private long? _bytes = 0;
        /// <summary>
        /// Disposal runs as one cached task, so repeated DisposeAsync calls share a single cleanup.
        /// </summary>
        private Task? _disposed;

        public Writer(
            IInferenceResourceAccess access,
            InferenceResourceSelectionVersion scope,
            string contentType,
            Action fence,
            Action<Exception> recordCleanup)
        {
            this.scope = scope;
            this.contentType = contentType;
            this.fence = fence;
            this.recordCleanup = recordCleanup;
            _access = access;
        }

        /// <summary>
        /// This stays null until a confirmed selection or a typed failure sets it.
        /// </summary>
        internal InferenceResourceSelectionVersion SelectionVersion => _version!;
        internal InferenceResourceCommitResult? ObservedCommit { get; private set; }

        internal async Task OpenAsync(long? expectedBytes, CancellationToken token)
        {
            try
            {
                // Validation runs again before and after the awaited open and after each handle
                // member is read.
                CheckScope(token);
                _handle = await _access!.OpenWriteAsync(
                        new InferenceResourceCreate(
                            SessionId: scope.SessionId,
                            FileName: null,
                            ContentType: contentType,
                            ExpectedBytes: expectedBytes),
                        token)
                    .ConfigureAwait(false);
                CheckScope(token);
                // A null handle, a reference from another workspace or with an empty id, or a
                // missing or read-only stream is treated as a protocol mismatch.
                if (_handle is null)
                {
                    throw Invalid();
                }
                _reference = _handle.Reference;
                CheckScope(token);
                if (_reference is null || _reference.WorkspaceId != scope.WorkspaceId ||
                    string.IsNullOrEmpty(_reference.Id))
                {
                    throw Invalid();
                }
                _content = _handle.Content;
                CheckScope(token);
                if (_content is null || !_content.CanWrite)
                {
                    throw Invalid();
                }
                CheckScope(token);
            }
            catch (Exception error)
            {
                // Once _handle is set, it stays on the writer after a failure, so DisposeAsync can
                // release it.
                throw Failure(error);
            }
        }

        internal async Task WriteAsync(ReadOnlyMemory<byte> audio, CancellationToken token)
        {
            try
            {
                CheckScope(token);
                _phase = InferenceResourceOperationPhase.Write;
                // Example: with 1,000 bytes already written and a 500-byte buffer, _bytes is null
                // during the write and 1,500 after. The checked sum turns an overflow into an
                // exception that is wrapped like any other.
                long before = _bytes!.Value;
                _bytes = null;
                await _content!.WriteAsync(audio, token).ConfigureAwait(false);
                _bytes = checked(before + audio.Length);
                CheckScope(token);
            }
            catch (Exception error)
            {
                throw Failure(error);
            }
        }

        /// <summary>
        /// The written byte count is committed with session selection requested, and the receipt is
        /// accepted only if it names this writer's reference and every reported detail agrees with
        /// what was sent.
        /// </summary>
        internal async Task<InferenceResourceDescriptor> CommitAsync(CancellationToken token)
        {
            try
            {
                CheckScope(token);
                _phase = InferenceResourceOperationPhase.Commit;
                // Both outcomes are reset to Unknown before the call, so a failure during the
                // handle commit claims neither.
                _commit = _selection = InferenceResourceCommitOutcome.Unknown;
                InferenceResourceCommitResult? result = await _handle!.CommitAsync(
                        _bytes!.Value,
                        new InferenceResourceCommitOptions { SelectForSession = true },
                        token)
                    .ConfigureAwait(false);
                // The commit outcome is recorded as soon as the returned reference matches, before
                // the receipt checks, so a rejected receipt still reports a committed resource.
                if (result?.Resource?.Reference == _reference)
                {
                    _commit = InferenceResourceCommitOutcome.Committed;
                    InferenceResourceSelection? observed = result.Selection;
                    // The selection counts only when it is in this scope's workspace and session,
                    // has a non-negative revision and lists the new reference, and only then is
                    // _version recorded.
                    if (observed is not null &&
                        observed.WorkspaceId == scope.WorkspaceId &&
                        observed.SessionId == scope.SessionId &&
                        observed.Revision >= 0 &&
                        observed.SelectedResources.Contains(_reference))
                    {
                        _selection = InferenceResourceCommitOutcome.Committed;
                        _version = new InferenceResourceSelectionVersion(
                            observed.WorkspaceId,
                            observed.SessionId,
                            observed.Revision);
                    }
                }
                InferenceResourceDescriptor? receipt = result?.Resource;
                // Optional receipt fields are checked only when present. For 1,500 bytes written,
                // Bytes of 1,500 or null passes and 1,400 fails, and ContentType is compared only
                // when both sides have one.
                if (receipt is null || receipt.Reference != _reference ||
                    (receipt.SessionId is not null && receipt.SessionId != scope.SessionId) ||
                    (receipt.Bytes is not null && receipt.Bytes != _bytes) ||
                    (contentType is not null && receipt.ContentType is not null &&
                     receipt.ContentType != contentType) ||
                    _selection != InferenceResourceCommitOutcome.Committed)
                {
                    throw Invalid();
                }
                // Selection is non-null here because the selection outcome is Committed. It is
                // copied into a new instance before being kept.
                InferenceResourceSelection selection = new(
                    result!.Selection!.WorkspaceId,
                    result.Selection.SessionId,
                    result.Selection.Revision,
                    result.Selection.SelectedResources);
                // Every selected resource must have an id, not only the new one.
                if (selection.SelectedResources.Any(item => string.IsNullOrEmpty(item.Id)))
                {
                    throw Invalid();
                }
                ObservedCommit = new InferenceResourceCommitResult(receipt, selection);
                // A scope failure from here on is reported with ObservedCommit in its generated
                // resources.
                CheckScope(token);
                return receipt;
            }
            catch (Exception error)
            {
                throw Failure(error);
            }
        }

        /// <summary>
        /// Runs the caller's fence and then honours cancellation, wrapping either failure with the
        /// writer's state.
        /// </summary>
        internal void Fence(CancellationToken token)
        {
            try
            {
                fence();
                token.ThrowIfCancellationRequested();
            }
            catch (Exception error)
            {
                throw Failure(error);
            }
        }

        private void CheckScope(CancellationToken token)
        {
            LlmResourcePreparation.ValidateScope(_access, scope, fence, token);
        }

        /// <summary>
        /// Errors that already carry a failure record are not wrapped again: their outcomes,
        /// version and byte count replace the writer's own, and the observed commit is attached.
        /// Every other error is wrapped with the current phase.
        /// </summary>
        private Exception Failure(Exception error)
        {
            if ((error is InferenceResourceOperationException typed
                    ? typed.Failure
                    : error is InferenceResourceOperationCanceledException cancelled
                        ? cancelled.Failure
                        : null) is { } failure)
            {
                _commit = failure.CommitOutcome;
                _selection = failure.SelectionOutcome;
                _version = failure.SelectionVersion;
                _bytes = failure.BytesTransferred;
                return LlmResourcePreparation.WithGeneratedResources(
                    error,
                    ObservedCommit is null ? [] : [ObservedCommit]);
            }
            return Wrap(error, _phase);
        }

        public ValueTask DisposeAsync()
        {
            // Disposal starts once, and later calls await the same task, including a faulted one.
            return new ValueTask(_disposed ??= DisposeCoreAsync());
        }

        private async Task DisposeCoreAsync()
        {
            // The fields are cleared before awaiting, so the handle, stream and access cannot be
            // used once disposal starts. When open failed before a handle was obtained, there is
            // nothing to release.
            IInferenceResourceWriteHandle? handle = _handle;
            _handle = null;
            _content = null;
            _access = null;
            if (handle is null)
            {
                return;
            }

            try
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Errors already marked as cleanup failures are kept, and others are wrapped with
                // the Cleanup phase, before being tagged with the reference and handle.
                Exception failure = LlmResourcePreparation.AsCleanupFailure(
                    LlmResourcePreparation.IsCleanupFailure(error)
                        ? error
                        : Wrap(error, InferenceResourceOperationPhase.Cleanup),
                    _reference,
                    handle);
                // The failure is recorded before it is thrown, so it is reported even where
                // CommitAsync or OpenAsync fold it into an AggregateException.
                recordCleanup(failure);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Snapshots the reference, outcomes, byte count, version and observed commit into a
        /// failure record. The phase is passed in so cleanup errors are stamped Cleanup rather than
        /// the last operation's phase.
        /// </summary>
        private Exception Wrap(Exception error, InferenceResourceOperationPhase actualPhase)
        {
            InferenceResourceOperationFailure failure =
                new(actualPhase, _reference, _commit, _bytes)
                {
                    SelectionOutcome = _selection,
                    SelectionVersion = _version,
                    GeneratedResources = ObservedCommit is null ? [] : [ObservedCommit],
                };
            return error is OperationCanceledException cancelled
                ? new InferenceResourceOperationCanceledException(
                    failure,
                    cancelled.CancellationToken,
                    error)
                : new InferenceResourceOperationException(
                    InferenceFailureCode.ExecutionFailed,
                    "The speech artifact could not be published.",
                    failure,
                    error);
        }
    }
}
