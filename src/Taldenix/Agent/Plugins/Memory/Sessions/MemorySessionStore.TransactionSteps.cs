/*
 * Transaction steps that the session store runs inside a SessionTransaction: closing a human
 * question and queuing its answer or dismissal, settling an uncertain queued prompt, editing a
 * pending user prompt, recording usage receipts and tool projections, and accepting a conversation
 * message. The two queue-editing steps change rows held by the QueueView and then call
 * queue.Advance. The read helpers map stored rows to records using dictionaries keyed by id that
 * the caller builds. A row whose id is missing from a dictionary throws KeyNotFoundException.
 * Message acceptance runs in a fixed order: it reads conversation state into the transaction,
 * sends the message, then writes.
 */
namespace Taldenix.Agent.Plugins.Memory.Sessions;

using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Search.Contracts.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Checks run in a set order: closed question, then unavailable session, then invalid outcome.
    /// Only then is the outcome applied. Because of this order, resending the same outcome for an
    /// already closed question returns AlreadyAccepted rather than an error, even if the session
    /// has since become unavailable.
    /// </summary>
    private HumanQuestionResult ResolveHumanQuestion(
        QueueView queue, SessionTransaction tx, HumanQuestionRow row, ConversationOwner owner,
        HumanQuestionOutcome outcome, DateTimeOffset now, TimeSpan? relatedQuestionTimeout,
        Guid? runningRunId, string pluginId)
    {
        if (row.State != HumanQuestionState.Open)
        {
            // A closed question is idempotent only for an identical outcome. A different outcome
            // gets Closed with the stored question unchanged.
            return SessionRowCodec.SameHumanOutcome(row, outcome)
                ? new HumanQuestionResult(ConversationCommandStatus.AlreadyAccepted, SessionRowCodec.ReadHumanQuestion(row), null)
                : new HumanQuestionResult(
                    ConversationCommandStatus.Closed,
                    SessionRowCodec.ReadHumanQuestion(row),
                    "The question is already closed.");
        }
        if (!Available(tx, owner.Id))
        {
            return new HumanQuestionResult(
                ConversationCommandStatus.Unavailable,
                SessionRowCodec.ReadHumanQuestion(row),
                "The question's session is no longer available.");
        }
        if (SessionRowCodec.InvalidHumanOutcome(outcome) is { } problem)
        {
            return new HumanQuestionResult(
                ConversationCommandStatus.Invalid,
                SessionRowCodec.ReadHumanQuestion(row),
                problem);
        }
        SessionRowCodec.ApplyHumanOutcome(row, outcome, now);
        // The activity sequence is taken once and stamped on whichever queue entry is appended
        // below, so the answer or dismissal is ordered with the session's other activity.
        var sequence = NextActivity(tx, owner.Id);
        // The related conversation question's deadline is reset only when it is still open and no
        // other open human question points at it. For example, with two open human questions both
        // linked to the same related question, resolving the first leaves the deadline alone
        // because the second is still open.
        if (row.RelatedQuestionId is { } relatedId
            && tx.Get<ConversationMessageRow>(relatedId) is { QuestionState: ConversationQuestionState.Open } related
            && !tx.All<HumanQuestionRow>().Any(other => other.Id != row.Id
                && other.State is HumanQuestionState.Open
                && other.RelatedQuestionId == relatedId))
        {
            // With a five-minute timeout the deadline becomes now plus five minutes in UTC ticks.
            // A null timeout clears the deadline.
            related.Deadline = relatedQuestionTimeout is { } timeout ? now.Add(timeout).UtcTicks : null;
        }
        // An answered question always queues a tool return carrying the model text. Any other
        // outcome queues a dismissal only when a run id is supplied, and that dismissal targets
        // that run. With no run id, nothing is queued.
        if (outcome.State is HumanQuestionState.Answered)
        {
            queue.Append(
                row.Id,
                ToolReturns.Format(row.Id, row.InvocationId, outcome.ModelText),
                new InputOrigin(InputOriginKind.ToolReturn, null, pluginId, null, null, null)
                {
                    HumanQuestionId = row.Id,
                    InvocationId = row.InvocationId,
                },
                null).ActivitySequence = sequence;
        }
        else if (runningRunId is { } runId)
        {
            queue.Append(
                row.Id,
                ToolReturns.FormatDismissal(row.Id, row.InvocationId),
                new InputOrigin(InputOriginKind.HumanDismissal, null, pluginId, null, null, null)
                {
                    HumanQuestionId = row.Id,
                    InvocationId = row.InvocationId,
                    TargetRunId = runId,
                },
                null).ActivitySequence = sequence;
        }
        return new HumanQuestionResult(ConversationCommandStatus.Accepted, SessionRowCodec.ReadHumanQuestion(row), null);
    }

    /// <summary>
    /// Pairs a prepared preview with the input's attachment position and returns the DTO form of
    /// the link row.
    /// </summary>
    private PendingPreviewLinkRowDto PreviewLink(InputDeliveryRow row, PreparedAttachmentPreview preview)
    {
        return Dto<PendingPreviewLinkRowDto>(new PendingPreviewLinkRow
        {
            InputId = row.Id,
            Position = preview.Position,
            PreviewId = preview.Preview.Id,
        });
    }

    // Uncertain acceptance is resolved explicitly; a plain retry retains its attempt history.
    // Settling a prompt (Consumed or Discarded) returns its attachment bytes immediately.
    private bool Resolve(
        SessionTransaction tx, QueueView queue, Guid promptId, PromptResolution resolution, AttachmentOmission omission)
    {
        var input = queue.RequiredInput(promptId);
        // Only an item currently in the Uncertain state can be reconciled. Any other state is
        // reported as a concurrency conflict.
        if (queue.QueuedOf(promptId) is not { State: PromptState.Uncertain } queued)
        {
            throw new SessionStoreConcurrencyException("Only an uncertain queued input can be reconciled.");
        }
        var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
        // The attempt is matched by the queued item's claim id. It must still have Unknown
        // acceptance, otherwise the stored history contradicts the queue.
        var attemptIndex = attempts.FindIndex(attempt => attempt.ClaimId == queued.ClaimId);
        if (attemptIndex < 0 || attempts[attemptIndex].Acceptance != InputAcceptance.Unknown)
        {
            throw new InvalidDataException("The uncertain queue item has no matching submission attempt.");
        }
        switch (resolution)
        {
            case PromptResolution.ConfirmAccepted:
                attempts[attemptIndex] = attempts[attemptIndex] with { Acceptance = InputAcceptance.Accepted };
                queue.Remove(queued);
                // Accepted items leave the queue, but their bytes are released only when the
                // attempt already has an outcome. Without an outcome the bytes stay.
                if (attempts[attemptIndex].Outcome is not null)
                {
                    queue.ReleaseBytes(input, omission);
                }
                input.Diagnostic = "Acceptance explicitly confirmed; consumption is recorded separately.";
                break;
            // A confirmed rejection marks the attempt and sends the item back to Pending so it can
            // be submitted again.
            case PromptResolution.ConfirmRejected:
                attempts[attemptIndex] = attempts[attemptIndex] with { Acceptance = InputAcceptance.Rejected };
                SessionRowCodec.ReturnToPending(queued);
                input.Diagnostic = "Rejection explicitly confirmed; input is pending.";
                break;
            // Retry leaves the attempt's acceptance as Unknown, so the old attempt stays in the
            // history beside the new one.
            case PromptResolution.Retry:
                SessionRowCodec.ReturnToPending(queued);
                input.Diagnostic = "Retry explicitly requested despite unknown prior acceptance; prior attempts are retained.";
                break;
            case PromptResolution.Discard:
                input.Discarded = true;
                queue.Remove(queued);
                queue.ReleaseBytes(input, omission);
                input.Diagnostic = "Input explicitly discarded; previous external effects are not undone.";
                break;
        }
        // The attempts list is written back in every branch. For Retry the content is unchanged.
        input.Attempts = JsonSerializer.Serialize(attempts);
        queue.Advance();
        return true;
    }

    private bool UpdatePrompt(
        SessionTransaction tx, QueueView queue, Guid promptId, string? text,
        IReadOnlyList<int> keptAttachments)
    {
        // Only a pending prompt that came from a user can be edited. Anything else returns false
        // and changes no rows.
        if (queue.QueuedOf(promptId) is not { State: PromptState.Pending } queued
            || queue.Inputs.GetValueOrDefault(promptId) is not { Kind: InputOriginKind.User } input)
        {
            return false;
        }
        var attachments = queue.AttachmentsOf(promptId);
        // Indices are checked before any row is deleted, so a bad index throws with the prompt's
        // attachments and links intact.
        if (keptAttachments.Any(index => index < 0 || index >= attachments.Length))
        {
            throw new ArgumentOutOfRangeException(nameof(keptAttachments), "A kept attachment index names no attachment of the prompt.");
        }
        // Existing preview links are captured before deletion so kept attachments can take their
        // previews with them.
        var links = tx.All<PendingPreviewLinkRow>().Where(link => link.InputId == promptId).ToArray();
        input.Text = text;
        foreach (var attachment in attachments)
        {
            tx.Delete(attachment);
        }
        foreach (var link in links)
        {
            tx.Delete(link);
        }
        var kept = new HashSet<Guid>();
        // Kept attachments are renumbered from zero in the order given. For example, with
        // keptAttachments [2, 0], old attachment 2 becomes index 0 and old attachment 0 becomes
        // index 1. A preview link at position 2 is reinserted at position 0.
        for (var index = 0; index < keptAttachments.Count; index++)
        {
            var attachment = attachments[keptAttachments[index]];
            tx.Insert(new InputAttachmentRow
            {
                InputId = promptId,
                Index = index,
                Kind = attachment.Kind,
                FileName = attachment.FileName,
                Data = attachment.Data,
            });
            if (links.FirstOrDefault(link => link.Position == attachment.Index) is { } link)
            {
                tx.Insert(new PendingPreviewLinkRow { InputId = promptId, Position = index, PreviewId = link.PreviewId });
                kept.Add(link.PreviewId);
            }
        }
        // Previews whose attachments were dropped are released. Previews carried over by a kept
        // attachment are not.
        tx.ReleasePreviews(
            links.Select(link => link.PreviewId).Where(id => !kept.Contains(id)));
        queue.Advance();
        return true;
    }

    private StoredQueuedPrompt QueuedPrompt(
        Dictionary<Guid, InputDeliveryRow> inputs, ILookup<Guid, InputAttachmentRow> attachments, PromptQueueRow row)
    {
        // The lookup yields an empty sequence for a prompt with no attachments. Attachments are
        // sorted by their stored Index before reading.
        return new StoredQueuedPrompt(
            SessionRowCodec.ReadInput(inputs[row.PromptId], attachments[row.PromptId].OrderBy(item => item.Index).ToArray()),
            row.State,
            row.ClaimId);
    }

    private StoredToolResult ToolResult(
        Dictionary<Guid, ToolResultPayloadRow> payloads, ConversationOwner owner, ToolResultRow row)
    {
        // The payload is fetched by the row's payload id and decoded together with the owner.
        return SessionRowCodec.ReadToolResult(row, payloads[row.PayloadId].Payload, owner);
    }

    private async Task<StoredToolProjection> ReadProjectionFromTransaction(
        SessionTransaction tx, ToolProjectionDestination destination, ToolProjectionRow saved,
        ToolResultProjection projection, CancellationToken token)
    {
        // A caller-provided destination is transaction-confirmed before a foreign key is used.
        if ((await tx.CallAsync<IdArguments, ContextResult>("sessions.ReadContext", new(destination.ExecutionContextId), token).ConfigureAwait(false)).Context?.Context is { } context)
        {
            // The context is validated against the destination only when the read finds one. A
            // missing context skips this check.
            SessionRowCodec.ValidateToolProjectionContext(Row<ExecutionContextRow>(context), destination);
        }
        // The saved row is sent with the media captured from the projection. The row returned by
        // the call, not the one passed in, becomes the result.
        var recorded = Row<ToolProjectionRow>(await tx.CallAsync<RecordProjectionArguments, ToolProjectionRowDto>("sessions.RecordToolProjection", new(Dto<ToolProjectionRowDto>(saved), [.. SessionRowCodec.CaptureProjectionMedia(saved, projection).Select(Dto<ContextMediaRowDto>)]), token).ConfigureAwait(false));
        return SessionRowCodec.ReadToolProjection(recorded);
    }

    private (string Route, bool Settled)? RecordUsage(
        SessionTransaction tx, ConversationOwner owner, Guid operationId, string requestId, LlmUsage usage)
    {
        // A usage receipt requires an existing operation for this owner. Otherwise
        // KeyNotFoundException is thrown with the shared message.
        var operation = tx.Get<UsageOperationRow>(owner.Id, operationId)
            ?? throw new KeyNotFoundException(UsageOperationMissing);
        var receipt = tx.Get<UsageReceiptRow>(owner.Id, operationId, requestId);
        var (recorded, changed) = SessionRowCodec.RecordUsageRow(operation, receipt, requestId, usage, timeProvider.GetUtcNow());
        // A new receipt row is inserted only when none exists for this owner, operation and
        // request id.
        if (receipt is null)
        {
            tx.Insert(recorded);
        }
        // Null means the usage changed nothing, so a repeated report of the same request yields no
        // route to act on.
        if (!changed)
        {
            return null;
        }
        return (operation.Route, operation.Settled);
    }

    private StoredResponse Response(
        Dictionary<Guid, ChatMessageRow> messages, ConversationOwner owner, ModelResponseRow row)
    {
        // The chat message is looked up by the response's message id, then decoded with the owner.
        return SessionRowCodec.ReadResponse(row, messages[row.MessageId], owner);
    }

    private async Task<ConversationMessageResult> AcceptConversationMessage(
        SessionTransaction tx, ConversationMessageRequest request, ConversationCommandSource source,
        string captured, string pluginId, DateTimeOffset now, TimeSpan? questionTimeout, CancellationToken token)
    {
        // Reads conversation state for both sender and recipient, including the replied-to
        // message, before the send logic runs against it.
        await tx.ReadAsync(
            "conversation",
            new ConversationReadArguments(
                request.ReplyTo,
                null,
                null,
                source.Owner.Id,
                source.RunId,
                source.InvocationId,
                [source.Owner.Id, request.Recipient.Id]),
            token).ConfigureAwait(false);
        var result = SendConversationMessage(tx, request, source, captured, pluginId, now, questionTimeout);
        // The write is issued only after SendConversationMessage returns, so a throw from the send
        // skips it.
        await tx.WriteAsync("AcceptConversationMessage", Array.Empty<Guid>(), token).ConfigureAwait(false);
        return result;
    }
}
