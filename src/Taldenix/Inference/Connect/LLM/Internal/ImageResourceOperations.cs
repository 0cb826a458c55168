/*
 * Writes an image's bytes into a session-scoped resource allocation, commits it with session
 * selection requested, and accepts the receipt only if its reference, session, byte count, content
 * type and selection match what was sent. Between steps, Ensure rechecks cancellation and the
 * caller's fence, and confirms that the access object still reports the workspace and session read
 * at the start. Any failure becomes an operation or canceled exception that records the phase
 * reached, the commit and selection outcomes, the bytes written and the resources known to be
 * generated. An opened writer is disposed on success and failure alike, and a dispose failure is
 * folded into the error. ActualCleanup walks nested cleanup-phase failures down to the first cause
 * from another phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ImageResourceOperations
{
    /// <summary>
    /// The locals below live outside the try so that the catch block and Wrap can report exactly
    /// how far the operation got when something throws.
    /// </summary>
    internal static async Task<InferenceResourceCommitResult?> CommitAsync(
        IInferenceResourceAccess resources,
        string fileName,
        string? contentType,
        ReadOnlyMemory<byte> bytes,
        Action<CancellationToken>? fence = null,
        Action<InferenceResourceCommitResult>? onCommitted = null,
        CancellationToken token = default)
    {
        string? workspaceId = null;
        string? sessionId = null;
        IInferenceResourceWriteHandle? writer = null;
        InferenceResourceReference? reference = null;
        Exception? failure = null;
        InferenceResourceOperationPhase phase = InferenceResourceOperationPhase.OpenWrite;
        var opened = InferenceResourceCommitOutcome.NotAttempted;
        // Bytes transferred: 0 before the write, null while the write is in flight (a failed write
        // leaves the amount unknown), then the full length.
        long? written = 0;
        var selectionOutcome = InferenceResourceCommitOutcome.NotAttempted;
        InferenceResourceSelectionVersion? selectionVersion = null;
        InferenceResourceCommitResult? result = null;
        // Resources the boundary reported as generated before a failure; they are attached to the
        // thrown error unless a result was already produced.
        IReadOnlyList<InferenceResourceCommitResult> retained = Array.Empty<InferenceResourceCommitResult>();
        try
        {
            // The ids are read with the fence checked around each read, and Ensure then requires
            // both to be non-empty before anything is allocated.
            Fence(fence, token);
            workspaceId = resources.WorkspaceId;
            Fence(fence, token);
            sessionId = resources.SessionId;
            Ensure();
            writer = await resources.OpenWriteAsync(
                new InferenceResourceCreate(sessionId, fileName, contentType, bytes.Length), token)
                .ConfigureAwait(false);
            Ensure();
            if (writer is null)
            {
                throw Invalid();
            }
            reference = writer.Reference;
            Ensure();
            // A null reference, a missing id or another workspace are all rejected here with the
            // same protocol failure.
            if (reference is null
                || reference.WorkspaceId != workspaceId
                || string.IsNullOrEmpty(reference.Id))
            {
                throw new InferenceException(
                    InferenceFailureCode.ProtocolFailure,
                    "Resource access returned an allocation for a different workspace.");
            }
            var content = writer.Content;
            Ensure();
            if (content is null || !content.CanWrite)
            {
                throw Invalid();
            }
            Ensure();
            phase = InferenceResourceOperationPhase.Write;
            written = null;
            await content.WriteAsync(bytes, token).ConfigureAwait(false);
            written = bytes.Length;
            Ensure();
            phase = InferenceResourceOperationPhase.Commit;
            // From here on the commit may have taken effect even if the call throws, so the
            // outcomes become Unknown rather than NotAttempted.
            opened = InferenceResourceCommitOutcome.Unknown;
            selectionOutcome = InferenceResourceCommitOutcome.Unknown;
            var committed = await writer.CommitAsync(
                written.Value,
                new InferenceResourceCommitOptions { SelectForSession = true },
                token).ConfigureAwait(false);
            // The resource counts as committed only if its reference equals the allocation; the
            // selection counts only if it names this workspace and session, has a non-negative
            // revision and contains the new reference.
            if (committed?.Resource?.Reference == reference)
            {
                opened = InferenceResourceCommitOutcome.Committed;
                var selection = committed.Selection;
                if (selection is not null
                    && selection.WorkspaceId == workspaceId
                    && selection.SessionId == sessionId
                    && selection.Revision >= 0
                    && selection.SelectedResources.Contains(reference))
                {
                    selectionOutcome = InferenceResourceCommitOutcome.Committed;
                    selectionVersion = new InferenceResourceSelectionVersion(
                        selection.WorkspaceId, selection.SessionId, selection.Revision);
                }
            }
            var descriptor = committed?.Resource;
            // Descriptor fields left null are accepted, while set ones must match. An unconfirmed
            // selection rejects the receipt even after a successful commit, and the Committed
            // outcome recorded above is carried into the error.
            if (descriptor is null
                || descriptor.Reference != reference
                || (descriptor.SessionId is not null && descriptor.SessionId != sessionId)
                || (descriptor.Bytes is not null && descriptor.Bytes != written)
                || ImageContentTypes.ContentTypesConflict(descriptor.ContentType, contentType)
                || selectionOutcome != InferenceResourceCommitOutcome.Committed)
            {
                throw Invalid();
            }
            // The selection is rebuilt with the checked ids; the null-forgiving operators hold
            // because a confirmed selection outcome required a non-null receipt and selection.
            var normalized = new InferenceResourceSelection(
                workspaceId,
                sessionId,
                committed!.Selection!.Revision,
                committed.Selection.SelectedResources);
            if (normalized.SelectedResources.Any(item => string.IsNullOrEmpty(item.Id)))
            {
                throw Invalid();
            }
            result = new InferenceResourceCommitResult(descriptor, normalized);
            // The callback runs before the last Ensure, so it may see a result that a later scope
            // change still turns into a failure; that failure then carries this result as its
            // generated resource.
            onCommitted?.Invoke(result);
            Ensure();
        }
        catch (Exception error)
        {
            // Exceptions already shaped by the boundary pass through unchanged, and anything else
            // is wrapped with the phase reached.
            failure = error is InferenceResourceOperationException or InferenceResourceOperationCanceledException
                ? error
                : Wrap(error, phase);
            if (error is InferenceResourceOperationException operation
                && operation.Failure is { } operationFailure)
            {
                retained = operationFailure.GeneratedResources;
                // The boundary's own report replaces the local outcomes only while no result
                // exists; once a result is produced, the local Committed outcomes stand.
                if (result is null)
                {
                    opened = operationFailure.CommitOutcome;
                    selectionOutcome = operationFailure.SelectionOutcome;
                    selectionVersion = operationFailure.SelectionVersion;
                    written = operationFailure.BytesTransferred;
                }
            }
            else if (error is InferenceResourceOperationCanceledException canceled
                && canceled.Failure is { } canceledFailure)
            {
                retained = canceledFailure.GeneratedResources;
                if (result is null)
                {
                    opened = canceledFailure.CommitOutcome;
                    selectionOutcome = canceledFailure.SelectionOutcome;
                    selectionVersion = canceledFailure.SelectionVersion;
                    written = canceledFailure.BytesTransferred;
                }
            }
        }
        if (failure is not null)
        {
            failure = AddRetained(failure, result, retained);
        }
        // Disposal also runs after a failure. A dispose error is made a cleanup failure, and
        // together with an earlier failure both are raised in an AggregateException.
        if (writer is not null)
        {
            try
            {
                await writer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                var disposeFailure = AddRetained(
                    LlmResourcePreparation.AsCleanupFailure(
                        LlmResourcePreparation.IsCleanupFailure(error)
                            ? error
                            : Wrap(error, InferenceResourceOperationPhase.Cleanup),
                        reference,
                        writer),
                    result, retained);
                failure = failure is null
                    ? disposeFailure
                    : new AggregateException(failure, disposeFailure);
            }
        }
        if (failure is not null)
        {
            ExceptionDispatchInfo.Throw(failure);
        }
        // A final scope check after disposal; if it fails, the last phase is reported and the
        // produced result is attached as the generated resource.
        try
        {
            Ensure();
        }
        catch (Exception error)
        {
            ExceptionDispatchInfo.Throw(Wrap(error, phase));
        }
        return result;

        // Throws on cancellation or a fence failure, on empty ids, or if the access object now
        // reports a different workspace or session; the fence runs again after each read.
        void Ensure()
        {
            Fence(fence, token);
            if (string.IsNullOrEmpty(workspaceId)
                || string.IsNullOrEmpty(sessionId))
            {
                throw Invalid();
            }
            var currentWorkspaceId = resources.WorkspaceId;
            Fence(fence, token);
            if (currentWorkspaceId != workspaceId)
            {
                throw Invalid();
            }
            var currentSessionId = resources.SessionId;
            Fence(fence, token);
            if (currentSessionId != sessionId)
            {
                throw Invalid();
            }
        }

        // Builds the failure record from the locals as they are at call time. A canceled error
        // becomes a canceled exception that keeps its token, while others keep an
        // InferenceException's code or fall back to ExecutionFailed. The raw error survives only
        // inside FailureEvidence.
        Exception Wrap(Exception error, InferenceResourceOperationPhase actualPhase)
        {
            var failure = new InferenceResourceOperationFailure(
                actualPhase,
                reference,
                opened,
                written)
            {
                SelectionOutcome = selectionOutcome,
                SelectionVersion = selectionVersion,
            };
            // A produced result replaces whatever the boundary reported as generated.
            var safe = result is null
                ? retained
                : new[] { result };
            failure = failure with { GeneratedResources = safe };
            return error is OperationCanceledException canceled
                ? (Exception)new InferenceResourceOperationCanceledException(
                    failure,
                    canceled.CancellationToken,
                    new FailureEvidence(error))
                : new InferenceResourceOperationException(
                    error is InferenceException inference ? inference.Code : InferenceFailureCode.ExecutionFailed,
                    "The image resource operation failed.",
                    failure,
                    new FailureEvidence(error));
        }
    }

    /// <summary>
    /// Applies the same rule as Wrap: the produced result, if any, otherwise the retained list, is
    /// attached to the error.
    /// </summary>
    static Exception AddRetained(
        Exception error,
        InferenceResourceCommitResult? result,
        System.Collections.Generic.IReadOnlyList<InferenceResourceCommitResult> retained)
    {
        var safe = result is null
            ? retained
            : new[] { result };
        return LlmResourcePreparation.WithGeneratedResources(error, safe);
    }

    /// <summary>
    /// Passes the error through CleanupCause and, while its inner exception (unwrapped from
    /// FailureEvidence) is itself a cleanup-phase operation failure, descends into that one.
    /// </summary>
    internal static Exception ActualCleanup(Exception error)
    {
        while (true)
        {
            error = LlmResourcePreparation.CleanupCause(error);
            var cause = error.InnerException as FailureEvidence is { } evidence
                ? evidence.Original
                : error.InnerException;
            if (cause is InferenceResourceOperationException
                    { Failure.Phase: InferenceResourceOperationPhase.Cleanup }
                || cause is InferenceResourceOperationCanceledException
                    { Failure.Phase: InferenceResourceOperationPhase.Cleanup })
            {
                error = cause;
                continue;
            }
            break;
        }
        return error;
    }

    static void Fence(Action<CancellationToken>? fence, CancellationToken token)
    {
        // Cancellation is checked first, so the fence never runs on a token that is already
        // canceled.
        token.ThrowIfCancellationRequested();
        fence?.Invoke(token);
    }

    static InferenceException Invalid() => new(
        InferenceFailureCode.ProtocolFailure,
        "The image resource scope or receipt does not match the admitted artifact.");

    /// <summary>
    /// Keeps the raw error in Original while exposing only safeCause (null by default) as
    /// InnerException.
    /// </summary>
    internal sealed class FailureEvidence(Exception original, Exception? safeCause = null)
        : Exception(
            "The image resource boundary reported a failure.",
            safeCause)
    {
        internal Exception Original { get; } = original;
    }
}
