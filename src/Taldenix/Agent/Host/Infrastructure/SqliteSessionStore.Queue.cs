/*
 * Keeps a per-conversation prompt queue in the database through EF Core, together with the preview
 * records that queued inputs reference. The public enqueue methods each build an InputOrigin and
 * pass it to EnqueueCoreAsync. EnqueueCoreAsync writes a delivery row, a Pending queue row,
 * attachment rows and pending preview links in one queue transaction. TryClaimAsync moves a
 * Pending row to Claimed and appends an attempt to the delivery's JSON attempt list.
 * ResolveClaimsAsync then settles the attempt as accepted, rejected or unknown, and
 * ReconcileInputAsync later closes unknown attempts. Enqueue, claim, resolve and discard steps
 * bump the session's QueueRevision, which TryClaimAsync compares with the caller's expected
 * revision before it claims anything.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Drops the pending preview links of the given inputs, then deletes each linked preview that
    /// no other link still references. Because inputIds is an IQueryable, it is composed into both
    /// queries as a subquery rather than loaded into memory.
    /// </summary>
    private static async Task ReleasePendingPreviewsAsync(
        AgentDbContext data,
        IQueryable<Guid> inputIds,
        CancellationToken cancellationToken)
    {
        // The preview ids are read before the links are deleted, because afterwards nothing would
        // show which previews these inputs held.
        var previews = await data.PendingPreviewLinks
            .Where(link => inputIds.Contains(link.InputId))
            .Select(link => link.PreviewId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // With no links there is nothing to delete, so both delete round trips are skipped.
        if (previews.Count == 0)
        {
            return;
        }

        // ExecuteDeleteAsync runs straight against the database and bypasses the change tracker,
        // so the links are gone when the reference checks below run.
        await data.PendingPreviewLinks
            .Where(link => inputIds.Contains(link.InputId))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        // A preview can also be held by another input or by a history node, so only the ids that
        // no longer have any link are deleted.
        await DeleteUnlinkedPreviewsAsync(data, previews, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the history links of the given nodes and returns the preview ids they pointed at. It
    /// deletes no preview record itself, so a caller passes the returned ids to
    /// DeleteUnlinkedPreviewsAsync. With no links it returns an empty list and issues no delete.
    /// </summary>
    private static async Task<List<Guid>> UnlinkHistoryPreviewsAsync(
        AgentDbContext data,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken cancellationToken)
    {
        var previews = await data.HistoryPreviewLinks
            .Where(link => nodeIds.Contains(link.NodeId))
            .Select(link => link.PreviewId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (previews.Count > 0)
        {
            await data.HistoryPreviewLinks
                .Where(link => nodeIds.Contains(link.NodeId))
                .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }

        return previews;
    }

    /// <summary>
    /// Deletes a preview record only when neither link table references it. For example, if preview
    /// P was linked to inputs A and B and only A's link was removed, B's link keeps P alive. An id
    /// listed twice is checked twice, and the second delete matches no row.
    /// </summary>
    private static async Task DeleteUnlinkedPreviewsAsync(
        AgentDbContext data,
        List<Guid> previewIds,
        CancellationToken cancellationToken)
    {
        foreach (var previewId in previewIds)
        {
            var id = previewId;
            // The || short-circuits, so the history table is queried only when no pending link was
            // found.
            var references = await data.PendingPreviewLinks.AnyAsync(
                link => link.PreviewId == id, cancellationToken).ConfigureAwait(false)
                || await data.HistoryPreviewLinks.AnyAsync(
                    link => link.PreviewId == id, cancellationToken).ConfigureAwait(false);
            if (references)
            {
                continue;
            }

            // This is reached only when both reference checks were false.
            await data.PreviewRecords.Where(row => row.Id == id)
                .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Forwards the optional previews so they are linked to the new input in the same transaction.
    /// </summary>
    public Task<StoredQueueChange<StoredPromptInput>> EnqueueAsync(
        ConversationOwner owner,
        PromptInput input,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        CancellationToken cancellationToken = default)
    {
        // A user's message carries no feature, sender or invocation in its origin.
        return EnqueueCoreAsync(owner, input, new InputOrigin(
            InputOriginKind.User, null, null, null, null, null), cancellationToken, previews);
    }

    /// <summary>
    /// Records the input as coming from an application feature, with the feature id and the
    /// optional sending owner stored in the origin.
    /// </summary>
    public Task<StoredQueueChange<StoredPromptInput>> EnqueueFromFeatureAsync(
        ConversationOwner owner,
        string featureId,
        PromptInput input,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        ConversationOwner? sender = null,
        CancellationToken cancellationToken = default)
    {
        // A blank feature id is rejected before any database work starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        return EnqueueCoreAsync(owner, input, new InputOrigin(
            InputOriginKind.Application, null, featureId, null, null, sender),
            cancellationToken, previews);
    }

    /// <summary>
    /// Enqueues plain application text with no attachments and no previews.
    /// </summary>
    public Task<StoredQueueChange<StoredPromptInput>> EnqueueFromApplicationAsync(
        ConversationOwner owner,
        string text,
        CancellationToken cancellationToken = default)
    {
        // Blank text is rejected here, while EnqueueCoreAsync itself only rejects null text.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return EnqueueCoreAsync(
            owner,
            new PromptInput(text, Array.Empty<Taldenix.Agent.Sdk.Inference.LlmAttachment>()),
            new InputOrigin(InputOriginKind.Application, null, null, null, null, null),
            cancellationToken);
    }

    /// <summary>
    /// Enqueues a tool result as a ToolReturn input, setting the invocation id on the origin with a
    /// with-expression.
    /// </summary>
    public Task<StoredQueueChange<StoredPromptInput>> EnqueueToolReturnAsync(
        ConversationOwner owner,
        string invocationId,
        string text,
        CancellationToken cancellationToken = default)
    {
        // Both the invocation id and the result text must be non-blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return EnqueueCoreAsync(
            owner,
            new PromptInput(text, Array.Empty<Taldenix.Agent.Sdk.Inference.LlmAttachment>()),
            new InputOrigin(
                InputOriginKind.ToolReturn, null, null, null, null, null) with
            {
                InvocationId = invocationId,
            },
            cancellationToken);
    }

    /// <summary>
    /// Validates the input and builds the attachment rows before the queue transaction opens, so
    /// malformed input throws without touching the database. Inside the transaction it refuses
    /// archived conversations, appends the delivery and queue rows, stamps the activity sequence
    /// and attaches attachments and previews to the new row.
    /// </summary>
    private Task<StoredQueueChange<StoredPromptInput>> EnqueueCoreAsync(
        ConversationOwner owner,
        PromptInput input,
        InputOrigin origin,
        CancellationToken cancellationToken,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Text);
        ArgumentNullException.ThrowIfNull(input.Attachments);
        cancellationToken.ThrowIfCancellationRequested();
        // The previews are captured outside the transaction delegate, together with the number of
        // attachments on the input.
        var prepared = SessionRowCodec.CapturePreviews(previews, input.Attachments.Count);
        // The index is the attachment's position in the input list and is stored as its slot
        // number, which UpdatePendingAsync later uses to select attachments to keep.
        var attachments = input.Attachments.Select((attachment, index) =>
        {
            ArgumentNullException.ThrowIfNull(attachment);
            ArgumentException.ThrowIfNullOrWhiteSpace(attachment.FileName);
            // An attachment kind outside the known set is reported against the input parameter.
            if (!attachment.Kind.IsKnown)
            {
                throw new ArgumentException(
                    "Unknown attachment kind.", nameof(input));
            }

            // The attachment bytes are materialized into an array for the row.
            return new InputAttachmentRow
            {
                Index = index,
                Kind = SessionRowCodec.AttachmentKindNumber(attachment.Kind),
                FileName = attachment.FileName,
                Data = attachment.Data.ToArray(),
            };
        }).ToArray();
        // The final ToArray forces the lazy Select to run here, so every attachment validation
        // error is thrown now and not inside the transaction.
        return QueueTransactionAsync(owner, async (data, session) =>
        {
            // The check runs inside the transaction, against the session row as it stands at write
            // time.
            if (!await CanScheduleAsync(data, session, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "Cannot enqueue user input for an archived conversation.");
            }

            var inputId = Guid.NewGuid();
            // This advances the session's prompt sequence and queue revision and adds both the
            // delivery and the queue row to the context.
            var row = AppendQueuedInput(data, session, inputId, input.Text, origin);
            row.Provenance = SessionRowCodec.WriteProvenance(input.Provenance);
            // The activity sequence is looked up for the session's own id, not for the owner value
            // the caller passed.
            row.ActivitySequence = await NextActivityAsync(
                data,
                new ConversationOwner(session.Id),
                cancellationToken).ConfigureAwait(false);
            // The attachment rows can take their foreign key only now that the delivery row and
            // its id exist.
            foreach (var attachment in attachments)
            {
                attachment.InputId = row.Id;
            }

            data.InputAttachments.AddRange(attachments);
            // The preview is linked as PENDING WORK in the same atomic
            // write as the attachment bytes above: a crash between two
            // transactions can never persist one without the other. The
            // link row owns the reference, so cancelling the input - or
            // clearing/dequeuing it - releases the preview deterministically.
            AddPendingPreviews(data, row.Id, prepared);
            // The returned input is built from the new row and the in-memory attachment rows,
            // without reading them back.
            return SessionRowCodec.ReadInput(row, attachments);
        }, cancellationToken);
    }

    /// <summary>
    /// Stages a new delivery row and its Pending queue row under the next prompt sequence. For
    /// example, with NextPromptSequence 7 and QueueRevision 12, both rows get sequence 7 and the
    /// session is left at 8 and 13. Nothing is saved here: the rows are only added to the context,
    /// so saving is left to the enclosing transaction.
    /// </summary>
    private static InputDeliveryRow AppendQueuedInput(
        AgentDbContext data,
        IInputQueueOwner session,
        Guid inputId,
        string text,
        InputOrigin origin,
        string? diagnostic = null)
    {
        var sequence = session.NextPromptSequence;
        // checked arithmetic throws OverflowException at the type's maximum instead of wrapping to
        // a negative sequence.
        session.NextPromptSequence = checked(sequence + 1);
        session.QueueRevision = checked(session.QueueRevision + 1);
        // The origin is stored as JSON, with its kind also copied into its own column so that
        // queries can filter by kind without parsing the JSON.
        var row = new InputDeliveryRow
        {
            Id = inputId,
            OwnerId = session.Id,
            Sequence = sequence,
            Text = text,
            Origin = System.Text.Json.JsonSerializer.Serialize(origin),
            Kind = origin.Kind,
            Diagnostic = diagnostic,
        };
        data.InputDeliveries.Add(row);
        // The queue row shares the delivery's id and sequence, which is how the readers join the
        // two tables and order them.
        data.PromptQueue.Add(new PromptQueueRow
            { PromptId = row.Id, OwnerId = session.Id, Sequence = sequence, State = PromptState.Pending });
        return row;
    }

    /// <summary>
    /// Opens its own context and read transaction, resolves the owner's queue session and builds
    /// the snapshot inside that transaction.
    /// </summary>
    public async Task<StoredPromptQueueSnapshot> ReadQueueAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await BeginReadAsync(
            data, cancellationToken).ConfigureAwait(false);
        var session = await QueueOwnerAsync(
            data, owner, cancellationToken).ConfigureAwait(false);
        var snapshot = await ReadQueueAsync(
            data, session, cancellationToken).ConfigureAwait(false);
        // Committing ends the read transaction; this path makes no writes.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    // The queue rows that still wait for, or hold, a claim.
    private static readonly PromptState[] _pendingStates = [PromptState.Pending, PromptState.Claimed];

    /// <summary>
    /// Builds a snapshot of the Pending and Claimed rows in sequence order, with each row's full
    /// input and claim id, plus whether the session is paused and whether an open human question
    /// exists.
    /// </summary>
    private static async Task<StoredPromptQueueSnapshot> ReadQueueAsync(
        AgentDbContext data, IInputQueueOwner session, CancellationToken cancellationToken)
    {
        // The rows and the revision are read on the caller's context, so the snapshot's revision
        // matches its contents.
        var queued = await data.PromptQueue.AsNoTracking()
            .Where(row => row.OwnerId == session.Id && _pendingStates.Contains(row.State))
            .OrderBy(row => row.Sequence)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var ids = queued.Select(row => row.PromptId).ToArray();
        // A queue row whose delivery is absent from this dictionary makes the indexer below throw
        // KeyNotFoundException.
        var deliveries = await data.InputDeliveries.AsNoTracking().Where(row => ids.Contains(row.Id))
            .ToDictionaryAsync(row => row.Id, cancellationToken).ConfigureAwait(false);
        var items = new List<StoredQueuedPrompt>();
        // Each item's input is read one after another on the same context, in queue order.
        foreach (var row in queued)
        {
            items.Add(new StoredQueuedPrompt(
                await ReadInputAsync(data, deliveries[row.PromptId], cancellationToken).ConfigureAwait(false),
                row.State, row.ClaimId));
        }
        // SingleAsync throws if the session row is missing.
        var status = await data.Sessions.Where(row => row.Id == session.Id).Select(row => row.Status)
            .SingleAsync(cancellationToken).ConfigureAwait(false);
        // An open human question holds back every input but the user's own and tool returns.
        var questionHeld = await data.HumanQuestions.AnyAsync(
            row => row.SessionId == session.Id && row.State == HumanQuestionState.Open, cancellationToken)
            .ConfigureAwait(false);
        // The paused flag comes from the stored status, while the revision comes from the session
        // object that the caller resolved.
        return new StoredPromptQueueSnapshot(
            status == SessionStatus.Paused, session.QueueRevision, items.AsReadOnly(), questionHeld);
    }

    /// <summary>
    /// Lists the Pending and Claimed prompts as light summaries: text, an attachment flag and
    /// preview descriptors, but no attachment bytes. An unknown owner or an archived session yields
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WaitingPrompt>> ReadWaitingPromptsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        PromptQueueRow[] rows;
        // The existence check runs before any transaction, so an unknown owner returns without
        // opening one.
        if (!await data.Sessions.AnyAsync(
                s => s.Id == owner.Id, cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        await using var transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var session = await QueueOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // The cast assumes the queue owner resolved to a SessionRow; any other implementation
        // throws InvalidCastException here.
        if (((SessionRow)session).Archived)
        {
            return [];
        }

        rows = await data.PromptQueue
            .Where(row => row.OwnerId == owner.Id && _pendingStates.Contains(row.State))
            .OrderBy(row => row.Sequence)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var ids = rows.Select(row => row.PromptId).ToArray();
        var inputs = await data.InputDeliveries.AsNoTracking().Where(row => ids.Contains(row.Id))
            .ToDictionaryAsync(row => row.Id, row => (InputDeliveryRow?)row, cancellationToken).ConfigureAwait(false);
        // Only the distinct input ids that have at least one attachment row are loaded, which is
        // enough to set the attachment flag without reading any bytes.
        var withAttachments = (await data.InputAttachments.AsNoTracking().Where(row => ids.Contains(row.InputId))
            .Select(row => row.InputId).Distinct().ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
        var previews = await PendingDescriptorsAsync(data, ids, cancellationToken).ConfigureAwait(false);
        var result = new List<WaitingPrompt>();
        foreach (var queueRow in rows)
        {
            var promptId = queueRow.PromptId;
            // A queue row without a delivery is skipped here, whereas the snapshot reader throws
            // for the same case.
            if (!inputs.TryGetValue(promptId, out var candidate))
            {
                continue;
            }
            if (candidate is null)
            {
                throw new InvalidDataException("Queue row references a missing input.");
            }
            // Waiting prompts are read without attachment bytes.
            result.Add(new WaitingPrompt(promptId, candidate.Text, withAttachments.Contains(promptId),
                [.. previews[promptId]]));
        }
        // The transaction is committed only on the full path; the archived early return disposes
        // it uncommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Reads one stored input by id, for any owner, and yields null when no delivery row has that
    /// id.
    /// </summary>
    public async Task<StoredPromptInput> ReadInputAsync(
        Guid inputId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(inputId);
        // One consistent snapshot: on a backend with real read
        // transactions this can never bind the attachments/previews
        // of one revision under a delivery row of another; SQLite's
        // writer transaction makes the same guarantee process-global.
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(
            cancellationToken).ConfigureAwait(false);
        var row = await data.InputDeliveries.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == inputId, cancellationToken)
            .ConfigureAwait(false);
        // Attachments and previews are read on the same context and transaction as the delivery
        // row.
        StoredPromptInput? input = row is null
            ? null
            : await ReadInputAsync(data, row, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return input;
    }
    /// <summary>
    /// Claims a queued prompt for a run only if the caller saw the current queue revision. A stale
    /// revision yields an empty claim list, not an error. When neither id is given, the claim takes
    /// the pending unclaimed prompt with the lowest sequence. A prompt id and a turn id must come
    /// together or not at all.
    /// </summary>
    public Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> TryClaimAsync(
        ConversationOwner owner, long expectedQueueRevision, Guid runId,
        Guid? promptId = null, string? llmTurnId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(runId);
        // The prompt id is validated only when one is given.
        if (promptId is { } id)
        {
            SessionRowCodec.ValidateId(id);
        }
        if (llmTurnId is not null)
        {
            // A turn id that is present must not be empty or whitespace.
            ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);
        }
        // This inequality rejects a call that gives only one of the two: for example, a prompt id
        // with no turn id throws.
        if ((llmTurnId is null) != (promptId is null))
        {
            throw new ArgumentException(
                "Steering must identify both the queued input and the actual target turn.",
                nameof(promptId));
        }
        return QueueTransactionAsync<IReadOnlyList<StoredPromptClaim>>(owner, async (data, session) =>
        {
            // The comparison is made inside the queue transaction, against the stored revision.
            // Because each claim bumps the revision, a caller that retries with the old value gets
            // the empty list.
            if (session.QueueRevision != expectedQueueRevision)
            {
                return Array.Empty<StoredPromptClaim>();
            }

            // With no prompt id, the claim takes the lowest-sequence Pending row that has no claim
            // id.
            var steering = promptId is not null;

            // Collect before writing, as for the other multi-row updates.
            var candidate = steering
                ? await data.PromptQueue
                    .Where(row => row.PromptId == promptId!.Value
                        && row.State == PromptState.Pending)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false)
                : await data.PromptQueue
                    .Where(row => row.OwnerId == session.Id
                        && row.ClaimId == null
                        && row.State == PromptState.Pending)
                    .OrderBy(row => row.Sequence).Take(1).ToArrayAsync(cancellationToken)
                    .ConfigureAwait(false);
            var claims = new List<StoredPromptClaim>();
            // The steering query filters only by prompt id and state, not by owner, so
            // RequiredInputAsync is what rejects another owner's prompt, with
            // InvalidDataException.
            foreach (var row in candidate)
            {
                // Each claim is an attempt on the input; its id marks the queue row it holds.
                var input = await RequiredInputAsync(data, owner, row.PromptId, cancellationToken)
                    .ConfigureAwait(false);
                var claimId = Guid.NewGuid();
                // The new attempt is appended to the decoded list and serialized back. Without
                // steering, its turn id is the empty string.
                var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
                attempts.Add(new InputSubmissionAttempt(claimId, runId, llmTurnId ?? string.Empty, InputAcceptance.Claimed));
                input.Attempts = System.Text.Json.JsonSerializer.Serialize(attempts);
                row.State = PromptState.Claimed;
                row.ClaimId = claimId;
                claims.Add(new StoredPromptClaim(
                    await ReadInputAsync(data, input, cancellationToken).ConfigureAwait(false),
                    claimId, runId, llmTurnId ?? string.Empty));
                // The revision is bumped once per row claimed. For example, an expected revision
                // of 5 leaves the session at 6 after a single claim.
                session.QueueRevision = checked(session.QueueRevision + 1);
            }
            // An empty list is also returned when nothing was Pending to claim.
            return claims;
        }, cancellationToken);
    }

    /// <summary>
    /// Settles a batch of claims in two passes. The first pass loads and checks every claim and
    /// mutates nothing, so an invalid claim anywhere in the batch throws before any row is touched.
    /// The second pass applies the resolution.
    /// </summary>
    public Task<StoredPromptQueueSnapshot> ResolveClaimsAsync(
        ConversationOwner owner, IReadOnlyList<StoredPromptClaim> claims,
        InputAcceptance acceptance, string? llmTurnId = null, string? reason = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Claimed is the state a claim starts in, so it cannot be given as a resolution; enum
        // values outside the defined set are rejected too.
        if (!Enum.IsDefined(acceptance) || acceptance == InputAcceptance.Claimed)
        {
            throw new ArgumentException(
                "A resolution must be accepted, rejected or unknown.", nameof(acceptance));
        }
        // A runtime turn id may be supplied only together with Accepted.
        if (llmTurnId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);
            if (acceptance != InputAcceptance.Accepted)
            {
                throw new ArgumentException(
                    "Only an acknowledged turn can supply its runtime identity.", nameof(llmTurnId));
            }
        }
        return UpdateQueueAsync(owner, async (data, session) =>
        {
            var changed = false;
            var seen = new HashSet<Guid>();
            // Resolve every row and its stored attempt list FIRST.
            var resolved = new List<(
                InputDeliveryRow Delivery,
                List<InputSubmissionAttempt> Attempts,
                int Index,
                PromptQueueRow? Queue)>();
            foreach (var claim in claims)
            {
                ArgumentNullException.ThrowIfNull(claim);
                SessionRowCodec.ValidateId(claim.Input.Id);
                SessionRowCodec.ValidateId(claim.ClaimId);
                // HashSet.Add returns false for a repeat, which rejects a batch that names the
                // same input twice.
                if (!seen.Add(claim.Input.Id))
                {
                    throw new ArgumentException(
                        "A batch cannot name an input twice.", nameof(claims));
                }
                var input = await RequiredInputAsync(data, owner, claim.Input.Id, cancellationToken)
                    .ConfigureAwait(false);
                var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(input.Attempts);
                // The attempt must match both the claim id and the run id.
                var index = attempts.FindIndex(
                    id => id.ClaimId == claim.ClaimId && id.RunId == claim.RunId);
                if (index < 0)
                {
                    throw new SessionStoreConcurrencyException(
                        "The claim does not belong to this input.");
                }
                var attempt = attempts[index];
                // A non-empty turn id reserved at claim time must equal the acknowledged one. An
                // empty reserved id, from a non-steering claim, accepts any turn id.
                if (llmTurnId is not null && attempt.LlmTurnId is { Length: > 0 } reserved
                    && reserved != llmTurnId)
                {
                    throw new SessionStoreConcurrencyException(
                        "The acknowledgement identifies a different runtime turn.");
                }
                PromptQueueRow? queue = null;
                // When the attempt already has the requested acceptance, the call is a repeat and
                // the queue row is not checked.
                if (attempt.Acceptance != acceptance)
                {
                    queue = await data.PromptQueue.SingleOrDefaultAsync(
                        row => row.PromptId == input.Id, cancellationToken).ConfigureAwait(false);
                    // A real transition needs the queue row still Claimed under this claim and the
                    // attempt still Claimed. For example, accepting an attempt that was already
                    // rejected throws here.
                    if (queue?.ClaimId != claim.ClaimId
                        || queue.State != PromptState.Claimed
                        || attempt.Acceptance != InputAcceptance.Claimed)
                    {
                        throw new SessionStoreConcurrencyException(
                            "The input is no longer awaiting this claim's acknowledgement.");
                    }
                }
                resolved.Add((input, attempts, index, queue));
            }

            foreach (var (delivery, attempts, index, queue) in resolved)
            {
                var attempt = attempts[index];
                // A repeated resolution changes only the stored turn id, and only when a different
                // one is supplied.
                if (attempt.Acceptance == acceptance)
                {
                    if (llmTurnId is null || attempt.LlmTurnId == llmTurnId)
                    {
                        continue;
                    }
                    attempts[index] = attempt with { LlmTurnId = llmTurnId };
                    delivery.Attempts = System.Text.Json.JsonSerializer.Serialize(attempts);
                    changed = true;
                    continue;
                }
                // The attempt keeps its earlier turn id when none is supplied.
                attempts[index] = attempt with
                { Acceptance = acceptance, LlmTurnId = llmTurnId ?? attempt.LlmTurnId };
                if (acceptance == InputAcceptance.Accepted)
                {
                    // Acceptance removes the queue row, so the input leaves the queue while its
                    // delivery row stays.
                    if (queue is not null)
                    {
                        data.PromptQueue.Remove(queue);
                    }
                }
                else if (acceptance == InputAcceptance.Rejected)
                {
                    // The reason is trimmed into the diagnostic; a blank reason uses the shared
                    // refusal text.
                    SettleUnsent(
                        data,
                        delivery,
                        queue,
                        string.IsNullOrWhiteSpace(reason)
                            ? RefusedDiagnostic
                            : $"The runtime refused this prompt: {reason.Trim()} It is not sent again.");
                }
                else
                {
                    // An Unknown attempt is the state that ReconcileInputAsync later looks for.
                    SettleUnsent(data, delivery, queue, UncertainDiagnostic);
                }
                delivery.Attempts = System.Text.Json.JsonSerializer.Serialize(attempts);
                changed = true;
            }
            // The revision is bumped once per batch, however many claims changed.
            if (changed)
            {
                session.QueueRevision = checked(session.QueueRevision + 1);
            }
            return changed;
        }, cancellationToken);
    }

    /// <summary>
    /// Closes an input whose delivery was left uncertain, either moving it back for editing or
    /// discarding it. The input's bytes are released according to the omission.
    /// </summary>
    public Task<StoredPromptQueueSnapshot> ReconcileInputAsync(
        ConversationOwner owner,
        Guid promptId,
        PromptResolution resolution,
        AttachmentOmission omission,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(promptId);
        ArgumentNullException.ThrowIfNull(omission);
        if (!Enum.IsDefined(resolution))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution));
        }
        return UpdateQueueAsync(owner, async (data, session) =>
        {
            // This throws if the owner has no delivery with this id; the queue row may be null.
            var (delivery, queue) = await UnsubmittedAsync(data, owner, promptId, cancellationToken)
                .ConfigureAwait(false);
            var attempts = SessionRowCodec.Decode<List<InputSubmissionAttempt>>(delivery.Attempts);
            // Only an attempt whose delivery is still uncertain can be reconciled. Without one, the
            // call reports no change.
            var edit = attempts.FindIndex(attempt => attempt.Acceptance == InputAcceptance.Unknown);
            if (edit < 0)
            {
                return false;
            }
            // Any resolution other than Edited gets the discard diagnostic.
            var diagnostic = resolution is PromptResolution.Edited
                ? "Moved back to the composer for editing."
                : "Pending input explicitly discarded.";
            // The revision is bumped and the queue row settled only if the input is still queued.
            if (queue is not null)
            {
                session.QueueRevision = checked(session.QueueRevision + 1);
                SettleUnsent(data, delivery, queue, diagnostic);
            }
            // The delivery is marked discarded even when it had already left the queue.
            delivery.Discarded = true;
            delivery.Diagnostic = diagnostic;
            await ReleaseInputBytesAsync(data, delivery, omission, cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Discards every Pending and Claimed row of the owner.
    /// </summary>
    public Task<StoredPromptQueueSnapshot> ClearPendingAsync(
        ConversationOwner owner, AttachmentOmission omission,
        CancellationToken cancellationToken = default) =>
        DiscardPendingAsync(owner, null, omission, cancellationToken);

    /// <summary>
    /// Discards one Pending or Claimed row; an id not in those states leaves the queue unchanged.
    /// </summary>
    public Task<StoredPromptQueueSnapshot> RemovePendingAsync(
        ConversationOwner owner, Guid promptId, AttachmentOmission omission,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(promptId);
        return DiscardPendingAsync(owner, promptId, omission, cancellationToken);
    }

    /// <summary>
    /// Rewrites the text of a still-Pending prompt and keeps only the chosen attachment slots. The
    /// result is false when the prompt is claimed or gone.
    /// </summary>
    public Task<StoredQueueChange<bool>> UpdatePendingAsync(
        ConversationOwner owner, Guid promptId, string text,
        IReadOnlyList<int> keptAttachments,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(promptId);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(keptAttachments);
        // Distinct drops repeated slots, so a count mismatch means some slot was named twice.
        if (keptAttachments.Distinct().Count() != keptAttachments.Count)
        {
            throw new ArgumentException("An attachment can be kept only once.", nameof(keptAttachments));
        }

        return QueueTransactionAsync<bool>(owner, async (data, session) =>
        {
            var (row, queue) = await UnsubmittedAsync(data, owner, promptId, cancellationToken)
                .ConfigureAwait(false);
            // Only a prompt that no run has claimed yet can be edited.
            if (queue is not { State: PromptState.Pending })
            {
                return false;
            }
            // The rows are loaded untracked and in slot order, so they can be re-added as new rows
            // after the bulk delete.
            var attachments = await data.InputAttachments.AsNoTracking().Where(item => item.InputId == row.Id)
                .OrderBy(item => item.Index).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Reject every invalid slot before any durable mutation.
            foreach (var index in keptAttachments)
            {
                // The unsigned cast turns a negative index into a huge value, so one comparison
                // rejects both negative and too-large slots.
                if ((uint)index >= (uint)attachments.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(keptAttachments));
                }
            }
            row.Text = text;
            // ExecuteDeleteAsync removes every attachment row at once in the database, and the
            // kept ones are then re-added.
            await data.InputAttachments.Where(item => item.InputId == row.Id)
                .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
            // The kept rows keep their stored order, not the order of keptAttachments, and are
            // renumbered from zero. For example, with three attachments and kept slots [2, 0], old
            // slots 0 and 2 become slots 0 and 1.
            data.InputAttachments.AddRange(attachments.Where(item => keptAttachments.Contains(item.Index))
                .Select((item, index) => new InputAttachmentRow
                {
                    InputId = item.InputId, Index = index, Kind = item.Kind, FileName = item.FileName, Data = item.Data,
                }));
            return true;
        }, cancellationToken);
    }
    /// <summary>
    /// A null prompt id discards every Pending and Claimed row of the owner, and an id discards
    /// just that row. The queue rows are removed, while their delivery rows stay, marked discarded,
    /// with their bytes released according to the omission.
    /// </summary>
    private Task<StoredPromptQueueSnapshot> DiscardPendingAsync(
        ConversationOwner owner, Guid? promptId, AttachmentOmission omission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(omission);
        return UpdateQueueAsync(owner, async (data, session) =>
        {
            List<PromptQueueRow> removed;
            if (promptId is null)
            {
                removed = await data.PromptQueue.Where(row => row.OwnerId == owner.Id
                    && _pendingStates.Contains(row.State)).ToListAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // SingleOrDefaultAsync throws if more than one row matches.
                var row = await data.PromptQueue.SingleOrDefaultAsync(
                    row => row.OwnerId == owner.Id && row.PromptId == promptId
                        && _pendingStates.Contains(row.State), cancellationToken).ConfigureAwait(false);
                removed = row is null ? [] : [row];
            }
            // When nothing matched, the call reports no change and the revision stays as it was.
            if (removed.Count == 0)
            {
                return false;
            }
            foreach (var row in removed)
            {
                data.PromptQueue.Remove(row);
            }
            // The removed rows' prompt ids are embedded in the query, so only their delivery rows
            // are loaded.
            foreach (var input in await data.InputDeliveries.Where(input =>
                removed.Select(row => row.PromptId).Contains(input.Id)).ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                input.Discarded = true;
                input.Diagnostic = "Pending input explicitly discarded.";
                await ReleaseInputBytesAsync(data, input, omission, cancellationToken).ConfigureAwait(false);
            }
            // The revision is bumped once per call, however many rows were removed.
            session.QueueRevision = checked(session.QueueRevision + 1);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// The owner filter means another owner's input counts as missing and raises the same
    /// InvalidDataException.
    /// </summary>
    private static async Task<InputDeliveryRow> RequiredInputAsync(AgentDbContext data, ConversationOwner owner, Guid promptId, CancellationToken cancellationToken)
        => await data.InputDeliveries.SingleOrDefaultAsync(row => row.OwnerId == owner.Id && row.Id == promptId, cancellationToken)
            ?? throw new InvalidDataException("The queued item has no durable input record.");

    // A queued input of this owner together with its queue row, which is null once the row left
    // the queue.
    private static async Task<(InputDeliveryRow Delivery, PromptQueueRow? Queue)> UnsubmittedAsync(
        AgentDbContext data, ConversationOwner owner, Guid promptId, CancellationToken cancellationToken) =>
        (await RequiredInputAsync(data, owner, promptId, cancellationToken).ConfigureAwait(false),
            await data.PromptQueue.SingleOrDefaultAsync(row => row.PromptId == promptId, cancellationToken)
                .ConfigureAwait(false));
}
