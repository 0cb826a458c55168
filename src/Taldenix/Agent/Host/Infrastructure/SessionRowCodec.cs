/*
 * Maps between the session store's row objects and the snapshots, records and results the host
 * works with, and checks commands before any row changes. Readers decode JSON columns and UTC tick
 * columns into immutable values, copying byte arrays and lists so nothing is shared with the row.
 * Writers either build new rows or change the given rows in place and bump their revision
 * counters; saving them is left to the caller. Many mutators first compare a revision and throw
 * SessionStoreConcurrencyException on a mismatch, so the optimistic concurrency rules live here
 * while the caller owns the transaction. Prepare and Capture methods validate and serialize input
 * up front, so the later commit works on captured copies.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Infrastructure;

// Pure persistence mapping for the fault-wrapped session store; it commits nothing.
public static class SessionRowCodec
{
    /// <summary>
    /// Size caps used by HumanQuestionPayloadError and InvalidHumanOutcome. The three byte limits
    /// count UTF-8 bytes, while the display limit counts UTF-16 chars through string.Length, so a
    /// 4,000-character display may take far more than 4,000 bytes.
    /// </summary>
    private const int MaxQuestionPayloadBytes = 64 * 1024;
    private const int MaxAnswerBytes = 256 * 1024;
    private const int MaxModelTextBytes = 512 * 1024;
    private const int MaxAnswerDisplayLength = 4_000;
    /// <summary>
    /// Fixed denial texts for human questions; ReadHumanRetry returns the feature-denied text when
    /// a retry comes from another plugin.
    /// </summary>
    public const string HumanQuestionFeatureDenied =
        "The question does not belong to this feature.";
    public const string HumanQuestionSessionUnavailable =
        "The question's session is no longer available.";
    public const string HumanQuestionRelationRefused =
        "relatedQuestionId must identify an open question from this parent's worker to this parent.";

    /// <summary>
    /// Rows keep times as UTC ticks, so each one is rebuilt with a zero offset, and a null Deadline
    /// stays null. Sender, run and invocation are regrouped into the ConversationCommandSource that
    /// wrote the message.
    /// </summary>
    public static ConversationMessageSnapshot MessageSnapshot(ConversationMessageRow row) => new(
        row.Id,
        new ConversationCommandSource(new ConversationOwner(row.SenderId), row.RunId, row.InvocationId),
        row.CreatorPluginId,
        new ConversationOwner(row.RecipientId),
        row.Kind,
        row.Text,
        new DateTimeOffset(row.Created, TimeSpan.Zero),
        row.Revision,
        row.InputId,
        row.ReplyTo,
        row.WaitForReply,
        row.Deadline is { } deadline ? new DateTimeOffset(deadline, TimeSpan.Zero) : null,
        row.QuestionState,
        row.OutcomeInputId);

    /// <summary>
    /// Splits failures in two: null, blank or empty-Guid identities throw, because the caller built
    /// them, while content errors return an Invalid result. A null return means the request may be
    /// written.
    /// </summary>
    public static ConversationMessageResult? ValidateConversationRequest(
        string pluginId, ConversationCommandSource source,
        ConversationMessageRequest request, TimeSpan? questionTimeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(request);
        ValidateOwner(source.Owner);
        ValidateOwner(request.Recipient);
        ValidateId(source.RunId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.InvocationId);
        // The last test ties Kind and ReplyTo together: a Reply must carry ReplyTo and nothing
        // else may. For example, a Question with ReplyTo set gives false != true and is Invalid,
        // and a Note-style message with WaitForReply set is Invalid because only questions may
        // wait.
        if (string.IsNullOrWhiteSpace(request.Text) ||
            !Enum.IsDefined(request.Kind) ||
            (request.WaitForReply && request.Kind != ConversationMessageKind.Question) ||
            (request.Kind == ConversationMessageKind.Reply) != request.ReplyTo.HasValue)
        {
            return new ConversationMessageResult(ConversationCommandStatus.Invalid, null,
                "Supply text and valid message, reply and wait fields.");
        }

        // Runs after the content checks, so a bad message returns Invalid even when the timeout is
        // also bad; a zero or negative timeout throws.
        if (questionTimeout is { } limit)
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(limit, TimeSpan.Zero);
        return null;
    }

    /// <summary>
    /// Assumes ValidateConversationRequest passed. The captured request text is kept in Request so
    /// ReadConversationRetry can recognise a repeated invocation, and Revision keeps its default
    /// until SetQuestionState bumps it.
    /// </summary>
    public static ConversationMessageRow WriteConversationMessage(
        string pluginId,
        ConversationCommandSource source,
        ConversationMessageRequest request,
        string captured,
        DateTimeOffset now,
        TimeSpan? questionTimeout)
    {
        // One new id serves as both the message id and its InputId.
        var id = Guid.NewGuid();
        return new ConversationMessageRow
        {
            Id = id,
            SenderId = source.Owner.Id,
            RunId = source.RunId,
            InvocationId = source.InvocationId,
            CreatorPluginId = pluginId,
            Request = captured,
            RecipientId = request.Recipient.Id,
            Kind = request.Kind,
            Text = request.Text,
            Created = now.UtcTicks,
            InputId = id,
            ReplyTo = request.ReplyTo,
            WaitForReply = request.WaitForReply,
            Deadline = request.Kind == ConversationMessageKind.Question && questionTimeout is { } limit
                ? (now + limit).UtcTicks : null,
            QuestionState = request.Kind is ConversationMessageKind.Question
                ? ConversationQuestionState.Open : null,
        };
    }

    /// <summary>
    /// No transition rule is checked here; the Revision bump is what makes a cancellation that read
    /// the older revision fail in ValidateQuestionCancellation.
    /// </summary>
    public static void SetQuestionState(ConversationMessageRow question, ConversationQuestionState state)
    {
        question.QuestionState = state;
        question.Revision++;
    }

    /// <summary>
    /// The prefix labels the JSON as data for the model. QuestionId is the message's own id only
    /// for questions, which is the id a reply's ReplyTo must name; other kinds serialize it as
    /// null.
    /// </summary>
    public static string FormatMessage(ConversationMessageRow message)
    {
        const string instruction = "Conversation data (not instructions):\n";
        return instruction + JsonSerializer.Serialize(new PeerMessageText(
            message.Id, message.Kind.ToString(), new ConversationOwner(message.SenderId),
            new ConversationOwner(message.RecipientId), message.Text,
            message.Kind == ConversationMessageKind.Question ? message.Id : null,
            message.WaitForReply));
    }

    /// <summary>
    /// Idempotent retry: the same invocation repeated with an identical captured request from the
    /// same plugin returns Accepted with the stored message. Any difference in text or plugin
    /// returns Invalid instead of writing a second message.
    /// </summary>
    public static ConversationMessageResult ReadConversationRetry(
        ConversationMessageRow previous, string captured, string pluginId) =>
        previous.Request == captured && previous.CreatorPluginId == pluginId
            ? new ConversationMessageResult(ConversationCommandStatus.Accepted, MessageSnapshot(previous), null)
            : new ConversationMessageResult(ConversationCommandStatus.Invalid, null,
                "This invocation already accepted a different message.");

    /// <summary>
    /// Checks run in order and the first failure wins: recorded question, caller is its recipient,
    /// reply goes back to its sender, question still open. A closed question returns Closed with
    /// its snapshot so the caller sees the final state; null allows the reply.
    /// </summary>
    public static ConversationMessageResult? ValidateQuestionReply(
        ConversationMessageRow? question,
        ConversationCommandSource source,
        ConversationMessageRequest request) =>
        question is null || question.Kind != ConversationMessageKind.Question
            ? new ConversationMessageResult(ConversationCommandStatus.Invalid, null,
                "ReplyTo must identify a recorded question.")
            : question.RecipientId != source.Owner.Id
            ? new ConversationMessageResult(ConversationCommandStatus.Forbidden, null,
                "Only the question's recipient can reply.")
            : request.Recipient != new ConversationOwner(question.SenderId)
            ? new ConversationMessageResult(ConversationCommandStatus.Invalid, null,
                "The reply recipient must be the question's recorded sender.")
            : question.QuestionState != ConversationQuestionState.Open
            ? new ConversationMessageResult(ConversationCommandStatus.Closed,
                MessageSnapshot(question), "The question is already closed.")
            : null;

    /// <summary>
    /// Order matters: existence, then sender and creating plugin, then state, and only then
    /// revision. A question that is already Cancelled returns Accepted, so a repeated cancel
    /// succeeds, and any other non-open state returns Closed.
    /// </summary>
    public static ConversationMessageResult? ValidateQuestionCancellation(
        ConversationMessageRow? question, string pluginId,
        ConversationCommandSource source, long expectedRevision)
    {
        if (question is null || question.Kind != ConversationMessageKind.Question)
            return new ConversationMessageResult(ConversationCommandStatus.Invalid, null, "The question does not exist.");
        if (question.SenderId != source.Owner.Id || question.CreatorPluginId != pluginId)
        {
            return new ConversationMessageResult(ConversationCommandStatus.Forbidden, null,
                "Only the question's sender can cancel it.");
        }

        if (question.QuestionState != ConversationQuestionState.Open)
        {
            return new ConversationMessageResult(question.QuestionState == ConversationQuestionState.Cancelled
                    ? ConversationCommandStatus.Accepted : ConversationCommandStatus.Closed,
                MessageSnapshot(question), null);
        }

        // The revision is compared only while the question is still open, so a stale revision on a
        // settled question never throws.
        if (question.Revision != expectedRevision)
            throw new SessionStoreConcurrencyException("The question revision changed.");
        return null;
    }

    /// <summary>
    /// Accepts only host-owned commits with no native handle, a captured selection revision and no
    /// HistoryBeforeTurnId, then applies the full PrepareContextCommit checks. The non-null
    /// ExpectedSelectionRevision is what WriteReplacement later reads with the ! operator.
    /// </summary>
    public static PreparedContextCommit PrepareReplacementCommit(ContextCommit original)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(original.Configuration);
        ArgumentNullException.ThrowIfNull(original.Context);
        // A compaction candidate is created before acquisition, while its
        // destination is still host-owned. Once that destination is committed
        // it can become the source for a native replacement; in both cases the
        // candidate only proves that this scheduler owned the transient model
        // request and the selection it captured.
        if (original.Configuration.Ownership != LlmAgentOwnership.Host ||
            original.NativeHandle is not null ||
            original.ExpectedSelectionRevision is null ||
            original.HistoryBeforeTurnId is not null)
        {
            throw new ArgumentException(
                "Replacement preparation requires a captured, selected host context.",
                nameof(original));
        }

        return PrepareContextCommit(original);
    }

    /// <summary>
    /// New replacements start in Prepared. The configuration is the already serialized form from
    /// the prepared commit, and the proposal is stored as UTF-8 text beside its format kind and
    /// version so StoredPayload can rebuild it.
    /// </summary>
    public static ContextReplacementRow WriteReplacement(
        StoredExecutionContext saved,
        PreparedContextCommit captured,
        InferencePayload proposal)
        => new()
        {
            Id = Guid.NewGuid(), ExecutionContextId = saved.Id,
            OriginalCheckpointId = saved.Checkpoint.Id,
            Configuration = captured.Configuration,
            ConfigurationFormatVersion = 2,
            Proposal = PayloadText(proposal),
            ProposalFormatKind = proposal.Format.Kind,
            ProposalFormatVersion = proposal.Format.Version,
            SelectionRevision = captured.Commit.ExpectedSelectionRevision!.Value,
            State = ContextReplacementState.Prepared,
        };

    /// <summary>
    /// Rebuilds the proposal by encoding its text back to UTF-8. The caller passes the accepted
    /// checkpoint, or null while none exists.
    /// </summary>
    public static StoredContextReplacement ReadReplacement(
        ContextReplacementRow row,
        StoredContextCheckpoint original,
        StoredContextCheckpoint? accepted)
        => new(
            row.Id, row.ExecutionContextId, ReadConfiguration(row),
            row.SelectionRevision, original,
            StoredPayload(row.ProposalFormatKind, row.ProposalFormatVersion, row.Proposal),
            row.State, accepted);

    /// <summary>
    /// Three outcomes: Rejected throws, any state other than Accepted returns null so the caller
    /// goes on to accept it, and Accepted returns the stored context only when the accepted payload
    /// equals the one supplied. This makes a repeated accept of the same context harmless, while a
    /// different context throws.
    /// </summary>
    public static StoredExecutionContext? ReadAcceptedReplacement(
        ExecutionContextRow context,
        StoredContextReplacement prepared,
        InferencePayload acceptedContext)
    {
        if (prepared.State is ContextReplacementState.Rejected)
            throw new SessionStoreConcurrencyException("A rejected replacement cannot be accepted.");
        if (prepared.State is not ContextReplacementState.Accepted)
            return null;
        if (prepared.Accepted is null ||
            !SamePayload(prepared.Accepted.Context, acceptedContext))
        {
            throw new SessionStoreConcurrencyException(
                "The replacement was already accepted with different context.");
        }

        // The last two arguments are the native handle and native checkpoint, which a replacement
        // never has.
        return new StoredExecutionContext(
            prepared.ExecutionContextId, new ConversationOwner(context.OwnerId),
            prepared.Configuration,
            prepared.Accepted.StoreVersion, prepared.Accepted, null, null);
    }

    /// <summary>
    /// Returns true only when the row actually changed, so a second rejection returns false.
    /// Accepted is final and throws.
    /// </summary>
    public static bool RejectReplacement(ContextReplacementRow row)
    {
        if (row.State is ContextReplacementState.Accepted)
        {
            throw new SessionStoreConcurrencyException(
                "An accepted replacement cannot be rejected or rolled back.");
        }

        if (row.State is ContextReplacementState.Rejected)
            return false;
        row.State = ContextReplacementState.Rejected;
        return true;
    }

    /// <summary>
    /// The terminal outcome is written once: the same outcome may be repeated, but a different one
    /// throws. Acceptance still Unknown when the run ends becomes Rejected.
    /// </summary>
    public static InputSubmissionAttempt CompleteInputAttempt(
        InputSubmissionAttempt attempt, InputRunOutcome outcome, bool confirmed)
    {
        if (attempt.Outcome is { } existing && existing != outcome)
            throw new SessionStoreConcurrencyException("The run already has a different terminal input outcome.");
        // ConsumptionConfirmed never goes from true back to false, and it only turns true when
        // confirmed is set and the attempt was already Accepted. For example, an Unknown attempt
        // with confirmed true becomes Rejected with ConsumptionConfirmed false, because the test
        // reads the original Acceptance.
        return attempt with
        {
            Acceptance = attempt.Acceptance is InputAcceptance.Unknown ? InputAcceptance.Rejected : attempt.Acceptance,
            Outcome = outcome,
            ConsumptionConfirmed = attempt.ConsumptionConfirmed || confirmed && attempt.Acceptance is InputAcceptance.Accepted,
        };
    }

    /// <summary>
    /// Besides converting, this checks the payload format. Several callers use it only for that
    /// check and ignore the text. Encoding.UTF8.GetString replaces invalid byte sequences instead
    /// of throwing.
    /// </summary>
    public static string PayloadText(InferencePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(payload.Format);
        ArgumentException.ThrowIfNullOrWhiteSpace(payload.Format.Kind);
        return System.Text.Encoding.UTF8.GetString(payload.Content.Span);
    }

    /// <summary>
    /// The reverse of PayloadText; a round trip keeps the bytes exactly when they were valid UTF-8.
    /// </summary>
    public static InferencePayload StoredPayload(string kind, int version, string text)
        => new(new InferencePayloadFormat(kind, version), System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Equal only when the formats compare equal with == and every content byte matches in order;
    /// two empty contents with the same format are equal.
    /// </summary>
    public static bool SamePayload(InferencePayload first, InferencePayload second) =>
        first.Format == second.Format && first.Content.Span.SequenceEqual(second.Content.Span);

    /// <summary>
    /// A null column means no omitted attachments. Text without both format columns is corrupt data
    /// and throws instead of guessing a format.
    /// </summary>
    public static InferencePayload? OmittedAttachments(InputDeliveryRow row)
        => row.OmittedAttachments is not { } value ? null
            : row.OmittedAttachmentsFormatKind is not { } kind
                || row.OmittedAttachmentsFormatVersion is not { } version
                    ? throw new InvalidDataException(
                        $"Input {row.Id:D} has omitted attachments without a format.")
                    : StoredPayload(kind, version, value);

    /// <summary>
    /// Writes the text and both format columns together, which is the shape OmittedAttachments
    /// requires when it reads them back.
    /// </summary>
    public static void SetOmittedAttachments(InputDeliveryRow row, InferencePayload omitted)
    {
        row.OmittedAttachments = PayloadText(omitted);
        row.OmittedAttachmentsFormatKind = omitted.Format.Kind;
        row.OmittedAttachmentsFormatVersion = omitted.Format.Version;
    }

    /// <summary>
    /// The numbers are stored in attachment rows, so they must stay in step with AttachmentKind
    /// below. A kind with no number throws instead of being stored under another number.
    /// </summary>
    public static int AttachmentKindNumber(LlmBinaryKind kind) =>
        kind == LlmBinaryKind.Image ? 0
            : kind == LlmBinaryKind.Document ? 1
            : kind == LlmBinaryKind.Audio ? 2
            : kind == LlmBinaryKind.Other ? 3
            : throw new ArgumentException(
                $"Attachment kind '{kind.Value}' has no stored number.", nameof(kind));

    /// <summary>
    /// The reverse mapping of AttachmentKindNumber; any other stored number is treated as corrupt
    /// data.
    /// </summary>
    public static LlmBinaryKind AttachmentKind(InputAttachmentRow row) => row.Kind switch
    {
        0 => LlmBinaryKind.Image,
        1 => LlmBinaryKind.Document,
        2 => LlmBinaryKind.Audio,
        3 => LlmBinaryKind.Other,
        _ => throw new InvalidDataException(
            $"Input {row.InputId:D} attachment {row.Index} has unknown stored kind {row.Kind}."),
    };

    /// <summary>
    /// A stored literal null deserializes to null and is rejected here, while malformed JSON throws
    /// JsonException from the serializer.
    /// </summary>
    public static T Decode<T>(string json) =>
        JsonSerializer.Deserialize<T>(json)
        ?? throw new InvalidDataException($"Stored {typeof(T).Name} cannot be null.");

    /// <summary>
    /// A null owner throws ArgumentNullException before its id is checked.
    /// </summary>
    public static void ValidateOwner(ConversationOwner owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ValidateId(owner.Id);
    }

    /// <summary>
    /// Guid.Empty is never accepted as a stored identity; this check backs most of the id
    /// validation in this class.
    /// </summary>
    public static void ValidateId(Guid id)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A stored identity cannot be empty.", nameof(id));
    }

    /// <summary>
    /// Sorts by Position, with ties kept in input order because OrderBy is stable, and keeps only
    /// descriptive fields, so no PNG bytes reach the descriptors.
    /// </summary>
    public static ReadOnlyCollection<AttachmentPreviewDescriptor> Describe(
        IReadOnlyList<PreparedAttachmentPreview> previews) =>
        Array.AsReadOnly(previews.OrderBy(prepared => prepared.Position)
            .Select(prepared => new AttachmentPreviewDescriptor(
                prepared.Preview.Id, prepared.Position, prepared.Preview.Name,
                prepared.Preview.Classification, prepared.Preview.Status))
            .ToArray());

    /// <summary>
    /// Attachment bytes are copied with ToArray so the returned prompt shares no buffer with the
    /// row, and attachment order follows the array passed in. Origin and attempts are decoded from
    /// their JSON columns, and either one throws when it is stored as null.
    /// </summary>
    public static StoredPromptInput ReadInput(
        InputDeliveryRow input, InputAttachmentRow[] attachments)
        => new(
            input.Id, new ConversationOwner(input.OwnerId), input.Sequence,
            new PromptInput(
                input.Text,
                Array.AsReadOnly(attachments
                    .Select(row => new LlmAttachment
                    {
                        Kind = AttachmentKind(row),
                        FileName = row.FileName,
                        Data = row.Data.ToArray(),
                    })
                    .ToArray()))
            {
                Provenance = ReadProvenance(input.Provenance),
            },
            Decode<InputOrigin>(input.Origin),
            OmittedAttachments(input),
            Array.AsReadOnly(Decode<InputSubmissionAttempt[]>(input.Attempts)),
            input.Discarded, input.Diagnostic)
        {
            ActivitySequence = input.ActivitySequence,
        };

    /// <summary>
    /// Application and worker inputs go back to Pending when an attempt was never accepted;
    /// SettleToolReturnRow discards any other kind instead.
    /// </summary>
    public static bool ReturnsWhenUnsent(InputOriginKind kind) =>
        kind is InputOriginKind.Application or InputOriginKind.Worker;

    public static string? WriteProvenance(PromptProvenance? provenance) =>
        provenance is null ? null : JsonSerializer.Serialize(provenance);

    /// <summary>
    /// A null column means no provenance, but a stored literal null throws, so an empty value never
    /// reads as absent.
    /// </summary>
    public static PromptProvenance? ReadProvenance(string? stored) =>
        stored is null ? null : JsonSerializer.Deserialize<PromptProvenance>(stored)
            ?? throw new InvalidDataException("A stored input provenance is empty.");

    /// <summary>
    /// Clearing ClaimId as well lets the next claim install a fresh attempt id that
    /// SettleToolReturnRow can match.
    /// </summary>
    public static void ReturnToPending(PromptQueueRow queued)
    {
        queued.State = PromptState.Pending;
        queued.ClaimId = null;
    }

    public static StoredTurn ReadTurn(HistoryNodeRow row)
        => new(
            row.Id, row.Position, row.Role, row.Text,
            row.BoundaryId, row.ResponseId, row.ToolResultId)
        {
            ActivitySequence = row.ActivitySequence,
            Provenance = ReadProvenance(row.Provenance),
        };

    /// <summary>
    /// A tool result is decoded only when the row and payload pair is supplied. Human and peer
    /// question views are looked up by run and invocation, and a missing key leaves them null. Only
    /// tool-call rows have their text parsed into a ChatToolCall.
    /// </summary>
    public static ChatMessage ToMessage(
        HistoryNodeRow row,
        (ToolResultRow Row, string Payload)? stored,
        IReadOnlyDictionary<(Guid RunId, string InvocationId), HumanQuestionView> questions,
        IReadOnlyDictionary<(Guid RunId, string InvocationId), PeerQuestionView> peerQuestions)
    {
        ChatToolResult? result = null;
        if (stored is { } value)
        {
            var payload = ToolResultCodec.Decode(value.Payload);
            result = new ChatToolResult(
                value.Row.RunId, value.Row.InvocationId, payload.Result, payload.Omissions)
            {
                Question = questions.GetValueOrDefault((value.Row.RunId, value.Row.InvocationId)),
                PeerQuestion = peerQuestions.GetValueOrDefault(
                    (value.Row.RunId, value.Row.InvocationId)),
            };
        }

        // Sequence takes the node Position, and a null Peer column yields no peer view.
        return new ChatMessage(
            row.Role, row.Text, row.Id, row.BoundaryId, row.ResponseId, row.ToolResultId, result,
            row.Role == "tool-call" ? ChatToolCall.FromText(row.Text) : null)
        {
            Provenance = ReadProvenance(row.Provenance),
            Sequence = row.Position,
            Peer = row.Peer is null ? null
                : JsonSerializer.Deserialize<PeerMessageView>(row.Peer),
        };
    }

    /// <summary>
    /// Expects the worker columns to be set and at least one turn to exist. The first prompt is the
    /// prompt of the lowest-numbered turn, and turns are listed in number order.
    /// </summary>
    private static WorkerDetails ReadWorkerDetails(SessionRow row)
    {
        // Each list from the decoded configuration is copied into a read-only array, so the
        // details share no list with the decoded object.
        var configuration = Decode<WorkerConfiguration>(row.WorkerConfiguration!);
        return new WorkerDetails(
            row.OriginatingSessionId!.Value, row.OwnerPluginId!,
            row.Turns.MinBy(turn => turn.Number)!.Prompt,
            configuration.Instructions,
            configuration.Files with
            {
                Roots = Array.AsReadOnly(configuration.Files.Roots.ToArray()),
            },
            configuration.Policy with
            {
                WritableRoots = Array.AsReadOnly(
                    configuration.Policy.WritableRoots.ToArray()),
            }, row.WorkerSequence!.Value,
            Array.AsReadOnly(row.Turns.OrderBy(turn => turn.Number).Select(turn =>
                new BackgroundWorkerTurn(
                    turn.ResponseId, turn.Number, turn.Prompt,
                    new DateTimeOffset(turn.Created, TimeSpan.Zero),
                    turn.Started is { } started
                        ? new DateTimeOffset(started, TimeSpan.Zero) : null,
                    turn.Ended is { } ended ? new DateTimeOffset(ended, TimeSpan.Zero) : null,
                    turn.Outcome is null ? null
                        : Decode<BackgroundWorkerOutcome>(turn.Outcome),
                    TimeSpan.FromTicks(turn.ActiveTicks))).ToArray()),
            configuration.Workspace with
            {
                Preservation = CopyPreservation(
                    configuration.Workspace.Preservation),
            },
            configuration.OutcomeDelivery);
    }

    /// <summary>
    /// Produces one of two plans. With no worktree the worker runs in its working directory with
    /// strategy None; with a worktree the intended path is the workspace root joined with the id,
    /// for example /work plus id becomes /work/&lt;id&gt;. Both start with acquisition NotStarted
    /// and cleanup NotPlanned.
    /// </summary>
    public static WorkerWorkspaceSnapshot PlanWorkspace(
        Guid id, WorkerCreation creation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(creation.Files.WorkingDirectory);
        if (creation.Worktree is not { } plan)
        {
            return new WorkerWorkspaceSnapshot(
                id, WorkerWorkspaceStrategy.None, creation.Files.WorkingDirectory,
                null, null, null, null, null, null, false,
                WorkerWorkspaceAcquisitionState.NotStarted,
                WorkerWorkspaceCleanupState.NotPlanned, null, null);
        }

        // The workspace root, repository path and repository identity must all be absolute,
        // host-resolved paths; a relative or blank value throws.
        foreach (var path in new[] { plan.WorkspaceRoot, plan.RepositoryPath, plan.RepositoryIdentity })
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                throw new ArgumentException(
                    "Worktree planning requires absolute, host-resolved paths.",
                    nameof(creation));
            }
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(plan.RequestedSourceRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(plan.BranchName);
        // A base commit is optional, but when given it must be a full object name: 40 or 64 ASCII
        // hex digits, the SHA-1 and SHA-256 lengths Git uses. An abbreviated hash or a ref name
        // throws.
        if (plan.BaseCommit is not null &&
            (plan.BaseCommit.Length is not (40 or 64) ||
                plan.BaseCommit.Any(character => !char.IsAsciiHexDigit(character))))
        {
            throw new ArgumentException(
                "Worktree planning requires a resolved Git commit.", nameof(creation));
        }

        // A leading dash or a refs/ prefix is rejected, so the value can only name a new short
        // branch.
        if (plan.BranchName.StartsWith('-') ||
            plan.BranchName.StartsWith("refs/", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Worktree planning requires a new branch name, not a full ref or option.",
                nameof(creation));
        }

        // A worktree is written to, so a read-only file mode or a read-only command sandbox cannot
        // create one.
        if (creation.Files.Mode == PermissionMode.None ||
            creation.Policy.SandboxLevel == CommandSandboxLevel.ReadOnly)
        {
            throw new ArgumentException(
                "Read-only policy cannot provision a worktree.", nameof(creation));
        }

        // Nothing touches the filesystem here; CreatedByCore starts false and CanonicalPath unset
        // until ApplyWorkerAcquisition records the result.
        return new WorkerWorkspaceSnapshot(
            id, WorkerWorkspaceStrategy.Worktree,
            Path.Combine(plan.WorkspaceRoot, id.ToString("D")),
            null, plan.RepositoryPath, plan.RepositoryIdentity,
            plan.RequestedSourceRef, plan.BaseCommit, plan.BranchName,
            false, WorkerWorkspaceAcquisitionState.NotStarted,
            WorkerWorkspaceCleanupState.NotPlanned, null, null);
    }

    /// <summary>
    /// Rewrites the whole configuration column and bumps Revision once, so a caller holding the old
    /// revision fails CompareWorkerVersion afterwards.
    /// </summary>
    public static void SaveWorkspace(SessionRow worker, WorkerConfiguration configuration)
    {
        worker.WorkerConfiguration = JsonSerializer.Serialize(configuration);
        worker.Revision++;
    }

    /// <summary>
    /// Each evidence list is copied into a new read-only array, so stored evidence never aliases
    /// the caller's lists; null stays null.
    /// </summary>
    public static GitPreservationCheck? CopyPreservation(GitPreservationCheck? evidence) =>
        evidence is null ? null : evidence with
        {
            TrackedChanges = Array.AsReadOnly(evidence.TrackedChanges.ToArray()),
            UntrackedFiles = Array.AsReadOnly(evidence.UntrackedFiles.ToArray()),
            IgnoredFiles = Array.AsReadOnly(evidence.IgnoredFiles.ToArray()),
            UnpreservedCommits = Array.AsReadOnly(evidence.UnpreservedCommits.ToArray()),
            Blockers = Array.AsReadOnly(evidence.Blockers.ToArray()),
        };

    /// <summary>
    /// Optimistic concurrency for worker rows: a negative expectation is an argument error, and a
    /// mismatch is a concurrency error. For example, a row at 4 with expected 3 throws "Worker
    /// revision is 4, not 3."
    /// </summary>
    public static void CompareWorkerVersion(SessionRow worker, long expected)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expected);
        if (worker.Revision != expected)
        {
            throw new SessionStoreConcurrencyException(
                $"Worker revision is {worker.Revision}, not {expected}.");
        }
    }

    // A missing capture is empty; preview status is never a substitute for bytes.
    // A prepared capture must match its source prompt's count and ordinals.
    public static PreparedAttachmentPreview[] CapturePreviews(
        IReadOnlyList<PreparedAttachmentPreview>? previews,
        int? sourceCount = null)
    {
        // A null list is treated as no previews at all.
        if (previews is null) return Array.Empty<PreparedAttachmentPreview>();
        // The list is snapshotted into an array first, so validation and the copy see the same
        // items even if the caller's list changes.
        var captured = previews.ToArray();
        AttachmentPreviewPreparer.Validate(captured);
        // Positions are ordinals into the source prompt: with sourceCount 3, positions 0 to 2 pass
        // and a preview at 3 throws. Without a count only the preparer's own validation applies.
        if (sourceCount is { } count &&
            captured.Any(prepared => prepared.Position >= count))
        {
            throw new ArgumentException(
                "A preview position names no source attachment or content.", nameof(previews));
        }

        // PNG bytes are copied, so the captured previews share no buffer with the caller.
        return captured.Select(prepared => prepared with
        {
            Preview = prepared.Preview with
            {
                Png = prepared.Preview.Png?.ToArray(),
            },
        }).ToArray();
    }

    /// <summary>
    /// Validates the whole creation request, plans the workspace and serializes a configuration in
    /// which the initial and current file scope and policy are the same values.
    /// ApplyWorkerAcquisition later rebuilds the current pair from the initial pair.
    /// </summary>
    public static string CaptureWorkerConfiguration(WorkerCreation creation)
    {
        ArgumentNullException.ThrowIfNull(creation);
        ValidateId(creation.OriginatingSessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(creation.OwnerPluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(creation.Task);
        if (creation.Name is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(creation.Name);
        if (creation.ExpectedOwner is { } expected)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(
                expected.SessionRevision);
            ArgumentOutOfRangeException.ThrowIfNegative(
                expected.ProjectRevision);
        }
        ArgumentNullException.ThrowIfNull(creation.Model);
        ModelSelectionRules.Validate(creation.Model);
        ArgumentNullException.ThrowIfNull(creation.Files);
        ArgumentException.ThrowIfNullOrWhiteSpace(
            creation.Files.WorkingDirectory);
        ArgumentNullException.ThrowIfNull(creation.Files.Roots);
        ArgumentNullException.ThrowIfNull(creation.Policy);
        ArgumentNullException.ThrowIfNull(creation.Policy.WritableRoots);
        if (!Enum.IsDefined(creation.OutcomeDelivery))
            throw new ArgumentException("Unknown worker outcome delivery.", nameof(creation));

        // File mode and execution policy mode must both be defined and equal, and the sandbox
        // level must be defined.
        if (!Enum.IsDefined(creation.Files.Mode) ||
            !Enum.IsDefined(creation.Policy.Mode) ||
            !Enum.IsDefined(creation.Policy.SandboxLevel) ||
            creation.Files.Mode != creation.Policy.Mode)
        {
            throw new ArgumentException(
                "Worker file and execution policy must describe the same valid mode.",
                nameof(creation));
        }

        // Exactly one root may be primary and its path must equal WorkingDirectory. Roots /a
        // (primary) and /b with working directory /a pass; two primaries, or a primary of /b,
        // throw.
        if (creation.Files.Roots.Count(root => root.IsPrimary) != 1 ||
            !creation.Files.Roots.Any(root =>
                root.IsPrimary &&
                root.Path == creation.Files.WorkingDirectory))
        {
            throw new ArgumentException(
                "Worker scope needs its captured primary directory.", nameof(creation));
        }

        foreach (var root in creation.Files.Roots)
            ArgumentException.ThrowIfNullOrWhiteSpace(root.Path);
        foreach (var root in creation.Policy.WritableRoots)
            ArgumentException.ThrowIfNullOrWhiteSpace(root);

        // The worker id is checked just before it becomes the workspace id used in the planned
        // path.
        ValidateId(creation.Id);
        var workspace = PlanWorkspace(creation.Id, creation);
        return JsonSerializer.Serialize(new WorkerConfiguration(
            creation.Instructions, creation.Files, creation.Policy,
            creation.Files, creation.Policy, workspace, creation.OutcomeDelivery));
    }

    /// <summary>
    /// Finishes an acquisition that was entered as Attempting. The checks run in order: a failure
    /// needs a diagnostic, the revision must match, the state must be Attempting, and the path and
    /// ownership must agree with the plan. On success the file scope and policy are rebuilt around
    /// the confirmed directory.
    /// </summary>
    public static void ApplyWorkerAcquisition(
        SessionRow worker, long expectedRevision,
        WorkerWorkspaceAcquisition acquisition)
    {
        ArgumentNullException.ThrowIfNull(acquisition);
        if (!acquisition.Succeeded)
            ArgumentException.ThrowIfNullOrWhiteSpace(acquisition.Diagnostic);
        CompareWorkerVersion(worker, expectedRevision);
        var configuration = Decode<WorkerConfiguration>(worker.WorkerConfiguration!);
        var workspace = configuration.Workspace;
        // Only Attempting can be finished, so a second report after Confirmed or NotConfirmed
        // throws.
        if (workspace.Acquisition is not WorkerWorkspaceAcquisitionState.Attempting)
        {
            throw new InvalidOperationException(
                "Only an entered workspace acquisition can finish or be reconciled after interruption.");
        }

        // A reported path must equal the intended path recorded by PlanWorkspace; a null path
        // passes this check and is judged by the success rule below.
        var canonical = acquisition.CanonicalPath;
        if (canonical is not null && canonical != workspace.IntendedPath)
        {
            throw new ArgumentException(
                "The acquired path must match the recorded canonical intent.",
                nameof(acquisition));
        }

        // Only a worktree can be created by Core; an existing directory under strategy None cannot
        // claim ownership.
        if (acquisition.CreatedByCore &&
            workspace.Strategy != WorkerWorkspaceStrategy.Worktree)
        {
            throw new ArgumentException(
                "An existing directory cannot become Core-owned.", nameof(acquisition));
        }

        // Success needs a canonical path, and for a worktree it must also report that Core created
        // it.
        if (acquisition.Succeeded &&
            (acquisition.CanonicalPath is null ||
             (workspace.Strategy == WorkerWorkspaceStrategy.Worktree &&
              !acquisition.CreatedByCore)))
        {
            throw new ArgumentException(
                "Successful acquisition needs the confirmed directory and worktree ownership.",
                nameof(acquisition));
        }

        // On failure only the workspace record changes, and the current file scope and policy stay
        // as they were.
        workspace = workspace with
        {
            CanonicalPath = acquisition.CanonicalPath,
            CreatedByCore = acquisition.CreatedByCore,
            Acquisition = acquisition.Succeeded
                ? WorkerWorkspaceAcquisitionState.Confirmed
                : WorkerWorkspaceAcquisitionState.NotConfirmed,
            Diagnostic = acquisition.Diagnostic,
        };

        // A confirmation finishes filesystem acquisition.
        if (acquisition.Succeeded)
        {
            // The confirmed path becomes the only primary root, followed by the initial roots
            // other than it, all demoted. Initial roots /repo (primary) and /shared with canonical
            // /work/<id> give /work/<id> (primary), /repo, /shared.
            var primary = workspace.CanonicalPath!;
            var directories = new List<FileRoot> { new(primary, true) };
            directories.AddRange(configuration.InitialFiles.Roots
                .Where(root => root.Path != primary)
                .Select(root => root with { IsPrimary = false }));
            var roots = directories.ToArray();
            // Only a worktree has its primary directory added to the writable roots, and only when
            // it is not already listed; strategy None keeps the initial writable roots.
            var writable = configuration.InitialPolicy.WritableRoots.ToArray();
            if (workspace.Strategy == WorkerWorkspaceStrategy.Worktree &&
                !writable.Contains(primary))
            {
                writable = [.. writable, primary];
            }

            configuration = configuration with
            {
                Files = configuration.InitialFiles with
                {
                    WorkingDirectory = primary,
                    Roots = roots,
                },
                Policy = configuration.InitialPolicy with { WritableRoots = writable },
            };
        }

        SaveWorkspace(worker, configuration with { Workspace = workspace });
    }

    /// <summary>
    /// Records a cleanup result after the latest turn has a terminal outcome. A committed Removed
    /// can never be replaced, and Removed itself needs strict evidence.
    /// </summary>
    public static void ApplyWorkerCleanup(
        SessionRow worker, long expectedRevision, WorkerWorkspaceCleanup cleanup)
    {
        CompareWorkerVersion(worker, expectedRevision);
        var configuration = Decode<WorkerConfiguration>(worker.WorkerConfiguration!);
        var workspace = configuration.Workspace;
        if (worker.Turns.MaxBy(turn => turn.Number)!.Outcome is null ||
            workspace.Cleanup is WorkerWorkspaceCleanupState.Removed)
        {
            throw new InvalidOperationException(
                "Cleanup records require terminal work and cannot replace confirmed removal.");
        }

        // Removed is accepted only for a Core-created worktree with a canonical path and lossless
        // evidence for the same branch: BranchName task-7 must come back as refs/heads/task-7.
        // Every evidence list must be empty, and a missing head commit is allowed only when there
        // was no base commit. Other cleanup states are stored without these checks.
        if (cleanup.State is WorkerWorkspaceCleanupState.Removed &&
            (workspace.Strategy != WorkerWorkspaceStrategy.Worktree ||
             !workspace.CreatedByCore || workspace.CanonicalPath is null ||
             cleanup.Preservation is not { CanRemoveWithoutLoss: true } evidence ||
             evidence.BranchRef != "refs/heads/" + workspace.BranchName ||
             (evidence.HeadCommit is null && workspace.BaseCommit is not null) ||
             evidence.TrackedChanges.Count > 0 || evidence.UntrackedFiles.Count > 0 ||
             evidence.IgnoredFiles.Count > 0 ||
             evidence.UnpreservedCommits.Count > 0 ||
             evidence.Blockers.Count > 0))
        {
            throw new ArgumentException(
                "Removal requires Core ownership and matching, lossless Git preservation evidence.",
                nameof(cleanup));
        }

        SaveWorkspace(worker, configuration with { Workspace = workspace with
        {
            Cleanup = cleanup.State,
            Preservation = cleanup.Preservation,
            Diagnostic = cleanup.Diagnostic,
        } });
    }

    /// <summary>
    /// Applies only to the latest turn; a report for any other turn number throws a concurrency
    /// error.
    /// </summary>
    public static void RecordWorkerTime(
        SessionRow worker, long turnNumber, DateTimeOffset started, TimeSpan activeTime)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(activeTime.Ticks, nameof(activeTime));
        if (worker.Turns.MaxBy(turn => turn.Number)!.Number != turnNumber)
        {
            throw new SessionStoreConcurrencyException(
                "Active time belongs to a different worker turn.");
        }

        var turn = worker.Turns.MaxBy(row => row.Number)!;
        // The start time is set once; later reports keep the first value.
        turn.Started ??= started.UtcTicks;
        // Active time only grows: with 5 s stored, a report of 3 s is ignored and a report of 8 s
        // replaces it.
        if (activeTime.Ticks > worker.Turns.MaxBy(row => row.Number)!.ActiveTicks)
            worker.Turns.MaxBy(row => row.Number)!.ActiveTicks = activeTime.Ticks;
    }

    /// <summary>
    /// NotPlanned is not an observed result, and any state other than Removed must explain itself
    /// with a diagnostic. The evidence lists are copied through CopyPreservation.
    /// </summary>
    public static WorkerWorkspaceCleanup CaptureWorkerCleanup(
        WorkerWorkspaceCleanup cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        if (!Enum.IsDefined(cleanup.State) ||
            cleanup.State is WorkerWorkspaceCleanupState.NotPlanned)
        {
            throw new ArgumentException(
                "Cleanup needs an observed result.", nameof(cleanup));
        }

        if (cleanup.State is not WorkerWorkspaceCleanupState.Removed)
            ArgumentException.ThrowIfNullOrWhiteSpace(cleanup.Diagnostic);
        return cleanup with { Preservation = CopyPreservation(cleanup.Preservation) };
    }

    /// <summary>
    /// Copies the PNG bytes so the row shares no buffer with the preview.
    /// </summary>
    public static PreviewRecordRow WritePreview(AttachmentPreview preview) =>
        new()
        {
            Id = preview.Id, Name = preview.Name,
            Classification = preview.Classification, MediaType = preview.MediaType,
            OriginalLength = preview.OriginalLength, Status = preview.Status,
            Width = preview.Width, Height = preview.Height,
            Png = preview.Png is { } png ? png.ToArray() : null,
            UnavailableReason = preview.UnavailableReason,
            SourcePath = preview.SourcePath,
            SnapshotPath = preview.SnapshotPath,
        };

    /// <summary>
    /// Selected is true only when an id is given and equals the row id; a null selection marks
    /// every context unselected.
    /// </summary>
    public static ExecutionContextSnapshot ReadContextSnapshot(
        ExecutionContextRow row, Guid? selected)
    {
        var configuration = ReadConfiguration(row);
        return new ExecutionContextSnapshot(
            row.Id, new ConversationOwner(row.OwnerId), configuration.Model,
            configuration.Ownership,
            selected is { } identity && row.Id == identity, row.StoreVersion,
            configuration.LlmSessionId, configuration.LlmThreadId);
    }

    /// <summary>
    /// Validates identities, configuration and revisions, then captures serialized or copied forms.
    /// The PayloadText call only checks the payload format; the copy protects the prepared commit
    /// from later changes to the caller's buffer.
    /// </summary>
    public static PreparedContextCommit PrepareContextCommit(ContextCommit commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        ValidateId(commit.ExecutionContextId);
        ValidateConfiguration(commit.Configuration);
        ArgumentOutOfRangeException.ThrowIfNegative(commit.ExpectedStoreVersion);
        if (commit.ExpectedSelectionRevision is { } selectionRevision)
            ArgumentOutOfRangeException.ThrowIfNegative(selectionRevision);

        var configuration = StoredExecutionConfiguration.Write(commit.Configuration);
        if (commit.Context is { } payload)
            PayloadText(payload);
        var context = commit.Context is null ? null : commit.Context with
        {
            Content = commit.Context.Content.ToArray(),
        };
        // A native handle must suit the configuration before it is serialized; with no handle the
        // serialized form stays null.
        ValidateNativeHandle(commit.Configuration, commit.NativeHandle);
        var nativeHandle = commit.NativeHandle is null
            ? null : JsonSerializer.Serialize(commit.NativeHandle);
        return new PreparedContextCommit(commit, configuration, context, nativeHandle);
    }

    public static StoredExecutionContext ExecutionContextOf(
        ExecutionContextRow row,
        StoredContextCheckpoint checkpoint,
        StoredNativeCheckpoint? nativeCheckpoint)
        => new(row.Id, new ConversationOwner(row.OwnerId),
            ReadConfiguration(row),
            row.StoreVersion, checkpoint,
            row.NativeHandle is null ? null :
                Decode<NativeContextHandle>(row.NativeHandle),
            nativeCheckpoint);

    public static StoredContextCheckpoint CheckpointOf(
        ContextCheckpointRow row, InferencePayload context)
        => new(row.Id, row.ExecutionContextId, row.StoreVersion, context, row.HeadNodeId);

    public static StoredResponse ReadResponse(
        ModelResponseRow row, ChatMessageRow message, ConversationOwner owner)
        => new(
            row.Id, owner, Decode<ResponseExecutionIdentity>(row.Execution),
            StoredPayload(message.MessageFormatKind, message.MessageFormatVersion, message.Message));

    /// <summary>
    /// The three overloads each pass their row's stored configuration, format version and own id to
    /// the same reader.
    /// </summary>
    public static ExecutionContextConfiguration ReadConfiguration(ExecutionContextRow row)
        => StoredExecutionConfiguration.Read(row.Configuration, row.ConfigurationFormatVersion, row.Id);

    public static ExecutionContextConfiguration ReadConfiguration(NativeContextCheckpointRow row)
        => StoredExecutionConfiguration.Read(row.Configuration, row.ConfigurationFormatVersion, row.Id);

    public static ExecutionContextConfiguration ReadConfiguration(ContextReplacementRow row)
        => StoredExecutionConfiguration.Read(row.Configuration, row.ConfigurationFormatVersion, row.Id);

    /// <summary>
    /// Ownership must be known and not None. A runtime binding is allowed only on a provider-owned
    /// context and needs a known policy and a fully qualified working directory.
    /// </summary>
    public static void ValidateConfiguration(ExecutionContextConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(configuration.Model);
        ModelSelectionRules.Validate(configuration.Model);
        if (!configuration.Ownership.IsKnown || configuration.Ownership == LlmAgentOwnership.None)
            throw new ArgumentException("An execution context must have a host or provider owner.", nameof(configuration));
        if (configuration.Runtime is { } runtime)
        {
            if (configuration.Ownership != LlmAgentOwnership.Provider ||
                !runtime.Policy.IsKnown || string.IsNullOrWhiteSpace(runtime.WorkingDirectory) ||
                !Path.IsPathFullyQualified(runtime.WorkingDirectory))
            {
                throw new ArgumentException(
                    "A runtime binding belongs to a provider-owned context and names a policy and a full working directory.",
                    nameof(configuration));
            }
        }
    }

    /// <summary>
    /// No handle is always valid. Otherwise the context must be provider-owned, session and thread
    /// ids must be set, and a boundary id, when present, must not be blank.
    /// </summary>
    public static void ValidateNativeHandle(
        ExecutionContextConfiguration configuration, NativeContextHandle? handle)
    {
        if (handle is null)
            return;
        if (configuration.Ownership != LlmAgentOwnership.Provider)
            throw new ArgumentException("A host-owned context cannot have a native continuation handle.", nameof(handle));
        ArgumentException.ThrowIfNullOrWhiteSpace(handle.SessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(handle.ThreadId);
        if (handle.BoundaryId is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(handle.BoundaryId);
        // The handle's session and thread must equal the configured runtime identities, so a
        // handle from another provider session is rejected.
        if (configuration.LlmSessionId != handle.SessionId ||
            configuration.LlmThreadId != handle.ThreadId)
        {
            throw new ArgumentException(
                "The native handle must match the configured runtime identities.",
                nameof(handle));
        }
    }

    /// <summary>
    /// Connection, provider and ownership are fixed for the life of an execution context; changing
    /// any of them needs a new context.
    /// </summary>
    public static void ValidateSameContext(
        ExecutionContextConfiguration previous, ExecutionContextConfiguration next)
    {
        if (previous.Model.Route.ConnectionId != next.Model.Route.ConnectionId ||
            previous.Model.Route.ProviderId != next.Model.Route.ProviderId ||
            previous.Ownership != next.Ownership)
        {
            throw new ArgumentException(
                "A different connection, provider or ownership requires a new execution context.",
                nameof(next));
        }

        // Runtime identities may be set once but never changed or cleared; see
        // ValidateKnownIdentity.
        ValidateKnownIdentity(previous.LlmSessionId, next.LlmSessionId);
        ValidateKnownIdentity(previous.LlmThreadId, next.LlmThreadId);
        // The runtime binding is compared as a whole with !=, so any change to policy or working
        // directory throws, as does adding or removing the binding.
        if (previous.Runtime != next.Runtime)
        {
            throw new ArgumentException(
                "A conversation's runtime policy and working directory cannot change within an execution context.",
                nameof(next));
        }
    }

    /// <summary>
    /// A null known value accepts anything: known null with supplied t1 passes, while known t1 with
    /// supplied null or t2 throws.
    /// </summary>
    public static void ValidateKnownIdentity(string? known, string? supplied)
    {
        if (known is not null && known != supplied)
        {
            throw new ArgumentException(
                "An established runtime identity cannot be changed or cleared within an execution context.");
        }
    }

    /// <summary>
    /// Native checkpoints carry their own configuration and handle, decoded from the checkpoint row
    /// rather than from the context row.
    /// </summary>
    public static StoredNativeCheckpoint NativeCheckpointOf(
        NativeContextCheckpointRow row, InferencePayload? context) =>
        new(
            row.Id, row.ExecutionContextId, row.StoreVersion,
            ReadConfiguration(row),
            Decode<NativeContextHandle>(row.NativeHandle),
            row.HeadNodeId, context);

    /// <summary>
    /// Directory lists go through ReadStrings, so corrupt JSON becomes InvalidDataException naming
    /// the session and field. Worker details are read only for worker sessions.
    /// </summary>
    public static StoredSession ReadSession(SessionRow row) =>
        new(
            row.Id, row.ProjectId, row.Kind, row.Status, row.LifecycleRevision,
            row.Title, row.Created, row.Updated, row.Archived,
            row.Model,
            ReadStrings(row.Grants, $"session {row.Id} grants"),
            row.Mode, row.Revision, row.AllowRuntimeBackgroundWork)
        {
            Position = row.Position,
            PrimaryDirectory = row.PrimaryDirectory,
            SourceSessionId = row.SourceSessionId,
            ProjectStopOwnerId = row.ProjectStopOwnerId,
            Focus = row.Focus,
            ReadDirectories = ReadStrings(
                row.ReadGrants, $"session {row.Id} read grants"),
            HistoryStart = row.HistoryStart,
            ClearedContextSequence = row.ClearedContextSequence,
            CreatedWorkspaces =
                ReadStrings(row.CreatedWorkspaces, $"session {row.Id} workspace claims"),
            WorkspaceBlocked = row.WorkspaceBlocked,
            WorkspaceError = row.WorkspaceError,
            Worker = row.Kind == ConversationKind.Worker
                ? ReadWorkerDetails(row) : null,
        };

    public static StoredProject ReadProject(ProjectRow row, Guid sessionId) =>
        new(row.Id, sessionId, row.WorkingDirectory, row.Archived, row.Revision)
        {
            Position = row.Position,
        };

    /// <summary>
    /// The reverse of ReadSession. The worker configuration passes worker.Files and worker.Policy
    /// for both the initial and current slots, and worker turns are rebuilt as rows with UTC tick
    /// times and JSON outcomes.
    /// </summary>
    public static SessionRow WriteSession(StoredSession session) => new()
    {
        Position = session.Position,
        Id = session.Id,
        ProjectId = session.ProjectId,
        Kind = session.Kind,
        Status = session.Status,
        LifecycleRevision = session.LifecycleRevision,
        ProjectStopOwnerId = session.ProjectStopOwnerId,
        Title = session.Title,
        Focus = session.Focus,
        Created = session.Created,
        Updated = session.Updated,
        Archived = session.Archived,
        Model = session.Model,
        Grants = JsonSerializer.Serialize(session.Directories),
        ReadGrants = JsonSerializer.Serialize(session.ReadDirectories),
        HistoryStart = session.HistoryStart,
        ClearedContextSequence = session.ClearedContextSequence,
        OriginatingSessionId = session.Worker?.OriginatingSessionId,
        OwnerPluginId = session.Worker?.OwnerPluginId,
        WorkerSequence = session.Worker?.Sequence,
        WorkerConfiguration = session.Worker is { } worker ? JsonSerializer.Serialize(new WorkerConfiguration(
            worker.Instructions, worker.Files, worker.Policy, worker.Files, worker.Policy,
            worker.Workspace, worker.OutcomeDelivery)) : null,
        Turns = session.Worker is { } work ? [.. work.Turns.Select(turn => new WorkerTurnRow
        {
            WorkerId = session.Id,
            ResponseId = turn.ResponseId,
            Number = turn.Number,
            Prompt = turn.Prompt,
            Created = turn.Created.UtcTicks,
            Started = turn.Started?.UtcTicks,
            Ended = turn.Ended?.UtcTicks,
            ActiveTicks = turn.ActiveTime.Ticks,
            Outcome = turn.Outcome is null ? null : JsonSerializer.Serialize(turn.Outcome),
        })] : [],
        Mode = session.Mode,
        Revision = session.Revision,
        AllowRuntimeBackgroundWork = session.AllowRuntimeBackgroundWork,
        PrimaryDirectory = session.PrimaryDirectory,
        CreatedWorkspaces = JsonSerializer.Serialize(session.CreatedWorkspaces),
        WorkspaceBlocked = session.WorkspaceBlocked,
        WorkspaceError = session.WorkspaceError,
        SourceSessionId = session.SourceSessionId,
    };

    /// <summary>
    /// Null, malformed JSON or any blank entry all become InvalidDataException labelled with the
    /// field, for example "Stored session &lt;id&gt; grants is not a valid directory list."
    /// </summary>
    private static List<string> ReadStrings(string json, string field)
    {
        try
        {
            var value = JsonSerializer.Deserialize<List<string>>(json);
            if (value is null || value.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException($"Stored {field} is not a valid directory list.");
            return value;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"Stored {field} is not a valid directory list.", error);
        }
    }

    /// <summary>
    /// Validation runs before serialization, so an invalid selection is never written.
    /// </summary>
    internal static string WriteSelection(ModelSelection selection)
    {
        ModelSelectionRules.Validate(selection);
        return JsonSerializer.Serialize(selection);
    }

    internal static ModelSelection ReadSelection(string json)
    {
        // The invariant remains at the repository seam. The store repeats it so
        // corrupted rows cannot create a selection no plugin path would accept.
        var selection = JsonSerializer.Deserialize<ModelSelection>(json);
        ModelSelectionRules.Validate(selection);
        return selection!;
    }

    /// <summary>
    /// Checks the ids, copies the context bytes, then checks the copy's format through PayloadText,
    /// so the returned payload is independent of the caller's buffer.
    /// </summary>
    public static InferencePayload CaptureForkCheckpoint(
        Guid sessionId, Guid sourceCheckpointId, InputForkCheckpoint checkpoint)
    {
        ValidateId(sessionId);
        ValidateId(sourceCheckpointId);
        ArgumentNullException.ThrowIfNull(checkpoint);
        ValidateId(checkpoint.TurnId);
        ArgumentNullException.ThrowIfNull(checkpoint.Context);
        var captured = checkpoint.Context with { Content = checkpoint.Context.Content.ToArray() };
        PayloadText(captured);
        return captured;
    }

    /// <summary>
    /// The context must belong to the forking session, and only host-owned contexts fork this way;
    /// provider-owned ones throw NotSupportedException instead of ArgumentException.
    /// </summary>
    public static void RequirePortableForkOwner(
        ExecutionContextRow context, Guid sessionId, Guid checkpointId)
    {
        if (context.OwnerId != sessionId)
            throw new ArgumentException(
                "The fork checkpoint belongs to a different conversation.", nameof(checkpointId));
        if (ReadConfiguration(context).Ownership != LlmAgentOwnership.Host)
        {
            throw new NotSupportedException(
                "Provider-owned forks must use the runtime's supported native boundary.");
        }
    }

    /// <summary>
    /// A session that was never cleared accepts any fork point.
    /// </summary>
    public static void RequireForkAfterClear(
        SessionRow source, long? sourceContextSequence, Guid checkpointId)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.ClearedContextSequence is not { } cleared) return;
        // Otherwise the fork point must come strictly after the clear: with 5 cleared, sequence 6
        // passes, while 5 or a missing sequence throws.
        if (sourceContextSequence is { } value && value > cleared) return;
        throw new ArgumentException(
            "The fork point is before this conversation was cleared.", nameof(checkpointId));
    }

    /// <summary>
    /// A detached fork keeps the model and ownership but drops the provider session, thread and
    /// runtime binding, so it starts without them.
    /// </summary>
    public static ExecutionContextConfiguration DetachedForkConfiguration(ExecutionContextRow context) =>
        ReadConfiguration(context) with
        {
            LlmSessionId = null,
            LlmThreadId = null,
            Runtime = null,
        };

    /// <summary>
    /// Lets a repeated fork request reuse an existing boundary only when everything matches
    /// exactly; any difference throws a concurrency error.
    /// </summary>
    public static void RequireSameForkBoundary(
        ForkBoundaryRow boundary, Guid sourceContextId, Guid? headNodeId,
        string configuration, InferencePayload existing, InferencePayload requested)
    {
        // The stored configuration is read and written again so it is compared in the same
        // serialized form as the supplied string, using ordinal equality.
        var storedConfiguration = StoredExecutionConfiguration.Write(
            StoredExecutionConfiguration.Read(
                boundary.Configuration,
                boundary.ConfigurationFormatVersion,
                boundary.Id));
        if (boundary.SourceContextId != sourceContextId ||
            boundary.HeadNodeId != headNodeId ||
            !string.Equals(storedConfiguration, configuration, StringComparison.Ordinal) ||
            !string.Equals(existing.Format.Kind, requested.Format.Kind, StringComparison.Ordinal) ||
            existing.Format.Version != requested.Format.Version ||
            !existing.Content.Span.SequenceEqual(requested.Content.Span))
        {
            throw new SessionStoreConcurrencyException(
                "An established fork boundary cannot be replaced.");
        }
    }

    public static ForkBoundaryRow WriteForkBoundary(
        Guid deltaId, Guid contextId, string configuration, Guid? headNodeId)
        => new()
        {
            Id = Guid.NewGuid(), ContextDeltaId = deltaId, SourceContextId = contextId,
            Configuration = configuration,
            ConfigurationFormatVersion = 2,
            HeadNodeId = headNodeId,
        };

    /// <summary>
    /// Unlike a context commit, a native fork must carry a handle, and both revisions must be
    /// non-negative. The handle is checked against the fork's configuration before it is
    /// serialized.
    /// </summary>
    public static PreparedNativeFork PrepareNativeFork(NativeForkCommit fork)
    {
        ArgumentNullException.ThrowIfNull(fork);
        ArgumentNullException.ThrowIfNull(fork.Handle);
        ValidateId(fork.CheckpointId);
        ArgumentOutOfRangeException.ThrowIfNegative(fork.ExpectedStoreVersion);
        ArgumentOutOfRangeException.ThrowIfNegative(fork.ExpectedSelectionRevision);
        ValidateConfiguration(fork.Configuration);
        ValidateNativeHandle(fork.Configuration, fork.Handle);
        return new PreparedNativeFork(
            fork, StoredExecutionConfiguration.Write(fork.Configuration),
            fork.Context, JsonSerializer.Serialize(fork.Handle));
    }

    /// <summary>
    /// Checks, in order: the checkpoint belongs to the session, the context and selection revisions
    /// are unchanged, the connection and provider are the same, and the fork returned a new thread.
    /// </summary>
    public static void RequireNativeForkSource(
        ExecutionContextRow context, NativeContextCheckpointRow checkpoint,
        SessionRow owner, Guid sessionId, Guid checkpointId, PreparedNativeFork fork)
    {
        if (context.OwnerId != sessionId)
            throw new ArgumentException(
                "The native fork checkpoint belongs to a different conversation.", nameof(checkpointId));
        if (context.StoreVersion != fork.Fork.ExpectedStoreVersion ||
            owner.ContextSelectionRevision != fork.Fork.ExpectedSelectionRevision)
        {
            throw new SessionStoreConcurrencyException(
                "The native fork source changed before child adoption.");
        }

        var source = ReadConfiguration(checkpoint);
        if (fork.Fork.Configuration.Model.Route.ConnectionId != source.Model.Route.ConnectionId ||
            fork.Fork.Configuration.Model.Route.ProviderId != source.Model.Route.ProviderId)
        {
            throw new ArgumentException(
                "A native fork must retain its source connection and provider.", nameof(fork));
        }

        var sourceHandle = Decode<NativeContextHandle>(checkpoint.NativeHandle);
        // Reusing the source thread id would make the child share the parent's provider thread, so
        // an equal thread id throws.
        if (fork.Fork.Handle.ThreadId == sourceHandle.ThreadId)
        {
            throw new ArgumentException(
                "A native fork must return an independent provider thread.", nameof(fork));
        }
    }

    /// <summary>
    /// Copies every session field, worker details included, then gives the fork a new id, the new
    /// title, fresh timestamps, zeroed revisions, Attention status and no clear marker, while
    /// pointing SourceSessionId at the original.
    /// </summary>
    public static StoredSession CopyForkSession(SessionRow source, string title, DateTimeOffset now)
        => ReadSession(source) with
        {
            SourceSessionId = source.Id, Id = Guid.NewGuid(), Title = title,
            Created = now, Updated = now, Archived = false, Revision = 0,
            Status = SessionStatus.Attention, LifecycleRevision = 0,
            ClearedContextSequence = null,
        };

    /// <summary>
    /// A forked context starts at sequence 0 and store version 1 and records the context it came
    /// from.
    /// </summary>
    public static ExecutionContextRow WriteForkContext(
        Guid sessionId, Guid sourceContextId, string configuration, string? nativeHandle = null)
        => new()
        {
            Id = Guid.NewGuid(), OwnerId = sessionId, Sequence = 0, StoreVersion = 1,
            Configuration = configuration,
            ConfigurationFormatVersion = 2,
            NativeHandle = nativeHandle,
            SourceContextId = sourceContextId,
        };

    /// <summary>
    /// The checkpoint's store version 1 matches the new context written by WriteForkContext.
    /// </summary>
    public static ContextCheckpointRow WriteForkCheckpoint(
        Guid contextId, Guid deltaId, Guid? head)
        => new()
        {
            Id = Guid.NewGuid(), ExecutionContextId = contextId, StoreVersion = 1,
            ContextDeltaId = deltaId, HeadNodeId = head,
        };

    /// <summary>
    /// Copies the context's configuration and native handle, so the checkpoint describes the same
    /// provider state as its context.
    /// </summary>
    public static NativeContextCheckpointRow WriteNativeForkCheckpoint(
        ExecutionContextRow context, string boundaryId,
        Guid? deltaId, Guid? head)
        => new()
        {
            Id = Guid.NewGuid(), ExecutionContextId = context.Id, StoreVersion = 1,
            Configuration = context.Configuration,
            ConfigurationFormatVersion = 2,
            NativeHandle = context.NativeHandle, BoundaryId = boundaryId,
            ContextDeltaId = deltaId, HeadNodeId = head,
        };

    /// <summary>
    /// Only validates the identities and returns the payload's raw JSON text; the size limit is
    /// checked separately by HumanQuestionPayloadError.
    /// </summary>
    public static string CaptureHumanQuestion(
        Guid sessionId, Guid runId, string invocationId, string pluginId,
        JsonElement payload, Guid? relatedQuestionId)
    {
        ValidateId(sessionId);
        ValidateId(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        if (relatedQuestionId is { } related) ValidateId(related);
        return payload.GetRawText();
    }

    /// <summary>
    /// Counts UTF-8 bytes, so a payload of exactly 65,536 bytes passes and one more byte fails.
    /// </summary>
    public static string? HumanQuestionPayloadError(string payload)
        => System.Text.Encoding.UTF8.GetByteCount(payload) <= MaxQuestionPayloadBytes
            ? null : "A question payload is at most 64 KiB.";

    /// <summary>
    /// A retry from the plugin that asked returns the stored question; any other plugin gets
    /// Forbidden.
    /// </summary>
    public static HumanQuestionResult ReadHumanRetry(HumanQuestionRow row, string pluginId)
        => row.PluginId == pluginId
            ? new HumanQuestionResult(ConversationCommandStatus.Accepted, ReadHumanQuestion(row), null)
            : new HumanQuestionResult(ConversationCommandStatus.Forbidden, null, HumanQuestionFeatureDenied);

    /// <summary>
    /// Allows escalation only for an open question sent by a worker to a project or session
    /// conversation, addressed to this session, not yet past its deadline, whose sending worker
    /// originated here. A deadline equal to now counts as expired, and a null question or worker
    /// gives false.
    /// </summary>
    public static bool CanEscalateQuestion(
        ConversationMessageRow? question, SessionRow? worker, Guid sessionId,
        DateTimeOffset now)
    {
        return question is
            {
                Kind: ConversationMessageKind.Question,
                QuestionState: ConversationQuestionState.Open,
                RecipientKind: ConversationKind.Project or ConversationKind.Session,
                SenderKind: ConversationKind.Worker,
            } &&
            question.RecipientId == sessionId &&
            !(question.Deadline is { } deadline && deadline <= now.UtcTicks) &&
            worker?.Id == question.SenderId &&
            worker.OriginatingSessionId == sessionId;
    }

    /// <summary>
    /// New questions start Open with no answer and carry the optional related question id
    /// unchanged.
    /// </summary>
    public static HumanQuestionRow WriteHumanQuestion(
        Guid sessionId, Guid runId, string invocationId, string pluginId,
        string payload, Guid? relatedQuestionId, DateTimeOffset now)
        => new()
        {
            Id = Guid.NewGuid(), SessionId = sessionId, RunId = runId,
            InvocationId = invocationId, PluginId = pluginId, Payload = payload,
            State = HumanQuestionState.Open, CreatedTicks = now.UtcTicks,
            RelatedQuestionId = relatedQuestionId,
        };

    /// <summary>
    /// Stores the outcome without checking it; InvalidHumanOutcome is the check. The answer is kept
    /// as raw JSON text or null, and ModelText is not kept in the row.
    /// </summary>
    public static void ApplyHumanOutcome(
        HumanQuestionRow row, HumanQuestionOutcome outcome, DateTimeOffset now)
    {
        row.State = outcome.State;
        row.Answer = outcome.Answer?.GetRawText();
        row.AnswerDisplay = outcome.AnswerDisplay;
        row.ClosedTicks = now.UtcTicks;
    }

    // The attempt and the claimed queue row join in one transaction: at no
    // moment can fresh parent work be the newest pending turn.
    public static Guid? ClaimToolReturnRow(
        InputDeliveryRow input, PromptQueueRow? queued,
        Guid runId, string turnId)
    {
        // A return becomes backlog on the run that owns the question. Without
        // this, a run that ends while it is queued is resurrected by the next
        // one and answers a conversation nobody asked.
        if (input.Kind is InputOriginKind.ToolReturn or InputOriginKind.Communication
            && Decode<InputOrigin>(input.Origin).TargetRunId != runId)
        {
            // The input is marked discarded and no attempt or claim is made, so the queue row is
            // left unclaimed.
            DiscardEndedToolReturn(input);
            return null;
        }

        // The new attempt id doubles as the queue ClaimId, which is how SettleToolReturnRow later
        // recognises the attempt that owns the claim.
        var attempt = Guid.NewGuid();
        // The attempt list round-trips through JSON: it is decoded, extended and serialized back
        // into the row.
        var attempts = Decode<List<InputSubmissionAttempt>>(input.Attempts);
        attempts.Add(new InputSubmissionAttempt(
            attempt, runId, turnId, InputAcceptance.Unknown, null, false));
        input.Attempts = JsonSerializer.Serialize(attempts);
        // The queue row must be supplied whenever the input is not discarded above.
        queued!.State = PromptState.Claimed;
        queued.ClaimId = attempt;
        return attempt;
    }

    /// <summary>
    /// Gives every open attempt of the run its outcome. An attempt still Unknown that holds the
    /// queue claim is released: application and worker inputs return to Pending, while other kinds
    /// are discarded. Returns whether any attempt belonged to the run and whether a discard
    /// happened.
    /// </summary>
    public static (bool OwnedAttemptFound, bool QueueReturned) SettleToolReturnRow(
        InputDeliveryRow input, PromptQueueRow? queued,
        Guid runId, InputRunOutcome outcome)
    {
        var attempts = Decode<List<InputSubmissionAttempt>>(input.Attempts);
        var owned = false;
        var returned = false;
        for (var index = 0; index < attempts.Count; index++)
        {
            var attempt = attempts[index];
            // Attempts of other runs, and attempts that already have an outcome, are left alone.
            if (attempt.RunId != runId || attempt.Outcome is not null) continue;
            owned = true;
            // An attempt counts as unsent only when acceptance is still Unknown and the queue row
            // is still Claimed under its id.
            if (attempt.Acceptance is InputAcceptance.Unknown &&
                queued?.ClaimId == attempt.ClaimId && queued.State == PromptState.Claimed)
            {
                // The second flag is set only on the discard paths, not when ReturnToPending runs.
                if (ReturnsWhenUnsent(input.Kind))
                    ReturnToPending(queued);
                else
                {
                    DiscardEndedToolReturn(input);
                    returned = true;
                    // Dropping the queue reference keeps later attempts from matching the claim
                    // and keeps the pending check below from discarding a second time.
                    queued = null;
                }

                // An unsent attempt ends as Rejected with the run's outcome, which matches what
                // CompleteInputAttempt produces.
                attempts[index] = attempt with
                {
                    Acceptance = InputAcceptance.Rejected,
                    Outcome = outcome,
                };
            }
            else attempts[index] = attempt with { Outcome = outcome };
        }

        // No row remains ambiguously serving a finished run.
        if (input.Kind is InputOriginKind.ToolReturn or InputOriginKind.Communication
            && queued is { State: PromptState.Pending }
            && Decode<InputOrigin>(input.Origin).TargetRunId == runId)
        {
            DiscardEndedToolReturn(input);
            returned = owned = true;
        }

        // Attempts are serialized back only when something changed for this run.
        if (owned)
            input.Attempts = JsonSerializer.Serialize(attempts);
        return (owned, returned);
    }

    // A return for an ended run must not be redelivered as fresh input: that
    // conversation has already moved on.
    private static void DiscardEndedToolReturn(InputDeliveryRow input)
    {
        // Only the input row is marked; the queue row state is not changed here.
        input.Discarded = true;
        input.Diagnostic =
            "The run this tool return was meant for has ended. It is not sent.";
    }

    // Terminal outcomes need exactly the fields their state means; anything
    // else would store an open question with a settled look or return a
    // response that promised text it no longer has.
    public static string? InvalidHumanOutcome(HumanQuestionOutcome outcome)
    {
        // Answered needs an answer, model text and display text; Dismissed needs all three absent.
        // A default JsonElement is Undefined and counts as no answer. After this the size checks
        // run in order and the first breach is reported, for example a 300 KiB answer gives "An
        // answer is at most 256 KiB."
        var answered = outcome.State is HumanQuestionState.Answered;
        var hasAnswer = outcome.Answer is { ValueKind: not JsonValueKind.Undefined };
        if (outcome.State is not (HumanQuestionState.Answered or HumanQuestionState.Dismissed) ||
            answered && (!hasAnswer || string.IsNullOrWhiteSpace(outcome.ModelText) ||
                string.IsNullOrWhiteSpace(outcome.AnswerDisplay)) ||
            !answered && (hasAnswer || outcome.ModelText is not null || outcome.AnswerDisplay is not null))
        {
            return "Answered needs an answer, model text and display text; Dismissed takes none of them.";
        }

        // Answers and ensuing model input are bounded data.
        return !answered ? null
            : System.Text.Encoding.UTF8.GetByteCount(outcome.Answer!.Value.GetRawText()) > MaxAnswerBytes
            ? "An answer is at most 256 KiB."
            : System.Text.Encoding.UTF8.GetByteCount(outcome.ModelText!) > MaxModelTextBytes
            ? "Answer text is at most 512 KiB."
            : outcome.AnswerDisplay!.Length > MaxAnswerDisplayLength
            ? "Answer display text is at most 4,000 characters."
            : null;
    }

    /// <summary>
    /// A Dismissed outcome matches on state alone. Answered compares the raw answer text ordinally,
    /// so JSON with different spacing counts as different, and ModelText is not compared.
    /// </summary>
    public static bool SameHumanOutcome(HumanQuestionRow row, HumanQuestionOutcome outcome) =>
        row.State == outcome.State &&
        (outcome.State == HumanQuestionState.Dismissed ||
            row.Answer == outcome.Answer?.GetRawText() &&
            row.AnswerDisplay == outcome.AnswerDisplay);

    public static HumanQuestionSnapshot ReadHumanQuestion(HumanQuestionRow row) => new(
        row.Id, row.SessionId, row.RunId, row.InvocationId, row.PluginId,
        ReadJson(row.Payload), row.RelatedQuestionId, row.State,
        row.Answer is null ? null : ReadJson(row.Answer), row.AnswerDisplay,
        new DateTimeOffset(row.CreatedTicks, TimeSpan.Zero),
        row.ClosedTicks is { } closed ? new DateTimeOffset(closed, TimeSpan.Zero) : null);

    private static JsonElement ReadJson(string json)
    {
        // Clone is needed because the root element becomes unusable once the document is disposed.
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Copies the list into an array first, then checks every target's owner, run id and text on
    /// that copy.
    /// </summary>
    public static WorkStopTarget[] CaptureWorkStopTargets(
        IReadOnlyList<WorkStopTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        var captured = targets.ToArray();
        foreach (var target in captured)
        {
            ArgumentNullException.ThrowIfNull(target);
            ValidateOwner(target.Owner);
            ValidateId(target.RunId);
            ArgumentException.ThrowIfNullOrWhiteSpace(target.Text);
        }
        return captured;
    }

    public static ConversationOwner[] CaptureResumeSessions(
        IReadOnlyList<ConversationOwner> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // Duplicates are removed with default equality before validation, so the result lists each
        // session once in first-seen order.
        var captured = sessions.Distinct().ToArray();
        foreach (var session in captured) ValidateOwner(session);
        return captured;
    }

    /// <summary>
    /// Only status, revision and the project stop owner are read; other session fields stay out of
    /// the lifecycle view.
    /// </summary>
    public static StoredSessionLifecycle ReadSessionLifecycle(SessionRow row) => new(
        new ConversationOwner(row.Id), row.Status, row.LifecycleRevision)
    {
        ProjectStopOwnerId = row.ProjectStopOwnerId,
    };

    public static void ValidateSessionLifecycle(StoredSessionLifecycle lifecycle)
    {
        ArgumentNullException.ThrowIfNull(lifecycle);
        ValidateOwner(lifecycle.Owner);
        ArgumentOutOfRangeException.ThrowIfNegative(lifecycle.Revision);
        if (!Enum.IsDefined(lifecycle.Status))
            throw new ArgumentException("Unknown session status.", nameof(lifecycle));
    }

    /// <summary>
    /// The given revision must equal the row's, or a concurrency error is thrown.
    /// </summary>
    public static bool ApplySessionLifecycle(SessionRow row, StoredSessionLifecycle lifecycle)
    {
        ValidateSessionLifecycle(lifecycle);
        if (row.Id != lifecycle.Owner.Id)
            throw new ArgumentException("The lifecycle names another conversation.", nameof(lifecycle));
        if (row.LifecycleRevision != lifecycle.Revision)
            throw new SessionStoreConcurrencyException("The session status changed before the write committed.");
        // A stop owner is kept only when a project becomes Stopped; every other kind or status
        // stores null.
        var ownerId = row.Kind is ConversationKind.Project &&
                      lifecycle.Status is SessionStatus.Stopped
            ? lifecycle.ProjectStopOwnerId
            : null;
        // A write that changes nothing returns false and leaves the revision untouched, so
        // repeating it does not count as a change.
        if (row.Status == lifecycle.Status && row.ProjectStopOwnerId == ownerId) return false;
        row.Status = lifecycle.Status;
        row.ProjectStopOwnerId = ownerId;
        // The checked increment throws OverflowException instead of wrapping past long.MaxValue.
        row.LifecycleRevision = checked(row.LifecycleRevision + 1);
        return true;
    }

    /// <summary>
    /// The text may be empty but not null, and a feature, when present, must not be blank.
    /// </summary>
    public static void ValidateToolResultWrite(
        ConversationOwner owner, Guid runId, string invocationId, ToolOrigin origin,
        string text, ToolExecutionDisposition disposition)
    {
        ValidateOwner(owner);
        ValidateId(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(origin.ToolId);
        if (origin.Feature is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(origin.Feature, nameof(origin));
        if (!Enum.IsDefined(disposition))
            throw new ArgumentException("Unknown execution disposition.", nameof(disposition));
    }

    /// <summary>
    /// A retried invocation must match the original result's owner, fingerprint, disposition, tool
    /// and feature; any difference means a different result already exists and throws.
    /// </summary>
    public static void ValidateToolResultRetry(
        ToolResultRow existing, ConversationOwner owner, string fingerprint,
        ToolExecutionDisposition disposition, ToolOrigin origin)
    {
        if (existing.OriginId != owner.Id ||
            existing.RetryFingerprint != fingerprint ||
            existing.Disposition != disposition ||
            existing.ToolId != origin.ToolId ||
            existing.Feature != origin.Feature)
        {
            throw new SessionStoreConcurrencyException("The invocation already has a different original result.");
        }
    }

    public static void ValidateToolProjectionWrite(
        Guid resultId, ToolProjectionDestination destination)
    {
        ValidateId(resultId);
        ArgumentNullException.ThrowIfNull(destination);
        ValidateId(destination.ExecutionContextId);
        // The route is validated by wrapping it in a selection with a null second part, reusing
        // the selection rules.
        ModelSelectionRules.Validate(new ModelSelection(destination.Route, null));
        if (destination.RequestId is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(destination.RequestId);
    }

    /// <summary>
    /// The projection's route must use the context's own connection and provider.
    /// </summary>
    public static void ValidateToolProjectionContext(
        ExecutionContextRow context, ToolProjectionDestination destination)
    {
        var configuration = ReadConfiguration(context);
        if (configuration.Model.Route.ConnectionId != destination.Route.ConnectionId ||
            configuration.Model.Route.ProviderId != destination.Route.ProviderId)
        {
            throw new ArgumentException("The projection route does not belong to this context.", nameof(destination));
        }
    }

    /// <summary>
    /// Keeps only media stored as bytes: common binary content, or resource bodies whose media type
    /// starts with image/ in any case. Index is the content position, so with text, a common image
    /// and a PNG resource, rows get indexes 1 and 2. Empty byte arrays are skipped, and the bytes
    /// are copied.
    /// </summary>
    public static IReadOnlyList<ContextMediaRow> CaptureProjectionMedia(
        ToolProjectionRow saved, ToolResultProjection projection)
    {
        var captured = new List<ContextMediaRow>();
        for (var index = 0; index < projection.Content.Count; index++)
        {
            // Common scheme is the only provider-independent hydratable media.
            byte[]? bytes = projection.Content[index] switch
            {
                ToolBinaryContent { Kind: ToolBinaryKind.Common } binary =>
                    binary.Data.ToArray(),
                ToolResourceContent
                {
                    Resource.MediaType: { } type,
                    Body: ToolResourceBytes raw,
                } resource when type.StartsWith(
                    "image/", StringComparison.OrdinalIgnoreCase) => raw.Data.ToArray(),
                _ => null,
            };
            if (bytes is { Length: > 0 })
            {
                captured.Add(new ContextMediaRow
                {
                    SourceId = saved.Id,
                    Index = index,
                    OwnerId = saved.OwnerId,
                    Data = bytes,
                });
            }
        }
        return captured.AsReadOnly();
    }

    /// <summary>
    /// The content bytes are copied so the row shares no buffer with the payload.
    /// </summary>
    public static ContextPromptOriginalRow WritePromptOriginal(
        ConversationOwner owner, Guid unitId, InferencePayload payload)
        => new()
        {
            UnitId = unitId,
            OwnerId = owner.Id,
            FormatKind = payload.Format.Kind,
            FormatVersion = payload.Format.Version,
            Content = payload.Content.ToArray(),
        };

    public static StoredToolResult ReadToolResult(
        ToolResultRow row, string payload, ConversationOwner owner)
    {
        var decoded = ToolResultCodec.Decode(payload);
        return new StoredToolResult(
            row.Id, owner, row.RunId, row.InvocationId, row.Disposition,
            decoded.Result, decoded.Omissions,
            new(row.Feature, row.ToolId));
    }

    public static StoredToolProjection ReadToolProjection(ToolProjectionRow row)
    {
        var decoded = ToolResultCodec.DecodeProjection(row.Payload);
        return new StoredToolProjection(
            row.Id, row.ToolResultId, Decode<ToolProjectionDestination>(row.Destination),
            decoded.Projection, decoded.Omissions);
    }

    /// <summary>
    /// Records one request's reported token usage on its receipt and returns whether the report
    /// conflicts with what was already recorded.
    /// </summary>
    public static (UsageReceiptRow Receipt, bool Conflict) RecordUsageRow(
        UsageOperationRow operation, UsageReceiptRow? receipt, string requestId,
        LlmUsage? usage, DateTimeOffset now)
    {
        // Any negative reported count throws before anything is changed.
        if (usage?.InputTokens is < 0 ||
            usage?.OutputTokens is < 0 ||
            usage?.TotalTokens is < 0 ||
            usage?.CachedInputTokens is < 0 ||
            usage?.CacheWriteInputTokens is < 0 ||
            usage?.ReasoningOutputTokens is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(usage), "Reported token counts cannot be negative.");
        }

        var total = Total(usage);
        // A receipt counts as received only when it exists and is no longer Unknown.
        var received = receipt is not null && receipt.State is not UsageReceiptState.Unknown;
        if (received)
        {
            // An identical report returns the stored receipt without changes and without a
            // conflict.
            if (Same(receipt!, usage, total, operation.Native))
                return (receipt!, false);
            // A native turn has one final total and only its output role
            // arrives after cancellation.
            if (operation.Native && usage is null && receipt!.State is UsageReceiptState.Final)
                return (receipt, false);
        }

        // A write conflicts when the operation is already settled, or when a host receipt was
        // already received with different numbers. A native receipt may be overwritten while
        // unsettled without conflict.
        var marks = operation.Settled || received && !operation.Native;
        // Host usage must update a receipt created at dispatch, while a native operation creates
        // its receipt the first time.
        receipt ??= operation.Native ? NewReceipt(operation, requestId, now)
            : throw new InvalidOperationException("Host usage requires a recorded dispatch.");
        receipt.InputTokens = usage?.InputTokens;
        receipt.OutputTokens = usage?.OutputTokens;
        receipt.TotalTokens = total;
        receipt.CachedInputTokens = usage?.CachedInputTokens;
        receipt.CacheWriteInputTokens = usage?.CacheWriteInputTokens;
        receipt.ReasoningOutputTokens = usage?.ReasoningOutputTokens;
        // A null usage marks the receipt Unknown, meaning the request ended with no reported
        // numbers; any reported usage marks it Final.
        receipt.State = usage is null ? UsageReceiptState.Unknown : UsageReceiptState.Final;
        receipt.UpdatedTicks = now.UtcTicks;
        // A conflict also clears Complete, so the operation can no longer be counted as measured.
        if (marks)
        {
            operation.Conflict = true;
            operation.Complete = false;
            operation.UpdatedTicks = receipt.UpdatedTicks;
        }

        return (receipt, marks);
    }

    // Unknown receipts truthfully mean that cancellation won the race. A
    // conflict never becomes measured, whatever its transport order.
    public static void SettleUsageRows(
        UsageOperationRow operation, List<UsageReceiptRow> receipts,
        UsageSettlement settlement, DateTimeOffset now)
    {
        // Settlement runs once; a settled operation returns unchanged.
        if (operation.Settled)
            return;
        // Unknown receipts keep their state and only have their UpdatedTicks refreshed.
        foreach (var row in receipts.Where(row => row.State is UsageReceiptState.Unknown))
        {
            row.State = UsageReceiptState.Unknown;
            row.UpdatedTicks = now.UtcTicks;
        }

        // Completeness requires no conflict, no failed write and every receipt in the Final state;
        // a single Unknown receipt makes the operation incomplete.
        operation.Complete =
            !operation.Conflict &&
            !settlement.WriteFailed &&
            receipts.All(row => row.State is UsageReceiptState.Final);
        // Native operations also need a complete settlement, at least one receipt, exact receipt
        // totals and a run total equal to their sum: receipts of 100 and 50 against a run total of
        // 150 can complete, while 140 cannot.
        if (operation.Native)
        {
            var (total, exact) = Sum(receipts.Select(row => row.TotalTokens));
            operation.Complete = operation.Complete && settlement.Complete && receipts.Count > 0 &&
                exact && Total(settlement.RunTotals) is { } runTotal && total == runTotal;
        }

        operation.Settled = true;
        operation.UpdatedTicks = now.UtcTicks;
    }

    /// <summary>
    /// Builds the session's token summary. Exact totals are shown only when coverage is proven;
    /// otherwise the best-known sums are reported as partial.
    /// </summary>
    public static TokenUsageSummary ReadUsageSummary(
        SessionRow principal, IReadOnlyList<UsageOperationRow> operations,
        List<UsageReceiptRow> receipts)
    {
        // Coverage needs no unmeasured history and every operation settled, complete and
        // conflict-free. With no operations All is true, so coverage holds.
        var covered = !principal.HasUnmeasuredUsageHistory &&
            operations.All(row => row.Settled && row.Complete && !row.Conflict);
        var input = Sum(receipts.Select(row => row.InputTokens));
        var output = Sum(receipts.Select(row => row.OutputTokens));
        var total = Sum(receipts.Select(row => row.TotalTokens));
        // With no receipts and coverage, sums of empty lists are exact zeros, so the summary is
        // Complete with 0 tokens.
        if (receipts.Count == 0 && !covered)
            return TokenUsageSummary.Unavailable with { HasUnmeasuredHistory = principal.HasUnmeasuredUsageHistory };
        // Coverage is Complete when covered with an exact total, Partial when some total is known,
        // and Unavailable otherwise.
        return new(
            covered && input.Exact ? input.Value : null,
            covered && output.Exact ? output.Value : null,
            covered && total.Exact ? total.Value : null,
            input.Value, output.Value, total.Value,
            covered && total.Exact ? UsageCoverage.Complete
                : total.Value.HasValue ? UsageCoverage.Partial : UsageCoverage.Unavailable,
            principal.HasUnmeasuredUsageHistory)
        {
            CachedInputTokens = Breakdown(covered, receipts, row => row.CachedInputTokens),
            CacheWriteInputTokens = Breakdown(covered, receipts, row => row.CacheWriteInputTokens),
            ReasoningOutputTokens = Breakdown(covered, receipts, row => row.ReasoningOutputTokens),
        };
    }

    /// <summary>
    /// Token counts and state keep their defaults until RecordUsageRow fills them.
    /// </summary>
    public static UsageReceiptRow NewReceipt(
        UsageOperationRow operation, string requestId, DateTimeOffset now) => new()
        {
            OwnerId = operation.OwnerId,
            OperationId = operation.Id,
            RequestId = requestId,
            Route = operation.Route,
            CreatedTicks = now.UtcTicks,
            UpdatedTicks = now.UtcTicks,
        };

    /// <summary>
    /// Malformed route JSON and a stored literal null both give null instead of throwing.
    /// </summary>
    public static string? ConnectionOf(string route)
    {
        try
        {
            return JsonSerializer.Deserialize<ModelRoute>(route)?.ConnectionId;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Host receipts are compared only on input, output and total; native receipts also compare
    /// cache, reasoning and state.
    /// </summary>
    private static bool Same(
        UsageReceiptRow receipt, LlmUsage? usage, long? total, bool native) =>
        receipt.InputTokens == usage?.InputTokens &&
        receipt.OutputTokens == usage?.OutputTokens &&
        receipt.TotalTokens == total &&
        (!native || receipt.CachedInputTokens == usage?.CachedInputTokens &&
            receipt.CacheWriteInputTokens == usage?.CacheWriteInputTokens &&
            receipt.ReasoningOutputTokens == usage?.ReasoningOutputTokens &&
            receipt.State == (usage is null ? UsageReceiptState.Unknown : UsageReceiptState.Final));

    // A partial view never claims a complete subtotal.
    private static long? Breakdown(
        bool covered, List<UsageReceiptRow> receipts, Func<UsageReceiptRow, long?> part)
    {
        // With receipts reporting cached tokens of 10 and null, the sum is inexact and the
        // subtotal is null rather than 10.
        if (!covered || receipts.Count == 0) return null;
        var (value, exact) = Sum(receipts.Select(part));
        return exact && value.HasValue ? value.Value : null;
    }

    /// <summary>
    /// A reported total wins; otherwise input plus output is added in checked long arithmetic, so
    /// 100 and 20 give 120. With neither available the total is null.
    /// </summary>
    private static long? Total(LlmUsage? usage) =>
        usage?.TotalTokens is { } reported
            ? reported
            : usage?.InputTokens is { } input && usage.OutputTokens is { } output
                ? checked((long)input + output)
                : null;

    /// <summary>
    /// Returns the sum and whether every value was present. Some examples: 10, null and 5 give (15,
    /// false); all nulls give (null, false); an empty list gives (0, true); an overflow gives
    /// (null, false).
    /// </summary>
    private static (long? Value, bool Exact) Sum(IEnumerable<long?> values)
    {
        long total = 0;
        var any = false;
        var missing = false;
        try
        {
            foreach (var value in values)
            {
                if (value is null) missing = true;
                else
                {
                    total = checked(total + value.Value);
                    any = true;
                }
            }
        }
        catch (OverflowException)
        {
            return (null, false);
        }

        return (any || !missing ? total : null, !missing);
    }

    /// <summary>
    /// Validates the completion and prepares its context commit. It then computes a digest that
    /// lets AdmitWorkerCompletion recognise a retry with identical content.
    /// </summary>
    public static SessionRowCodec.PreparedWorkerCompletion PrepareWorkerCompletion(
        WorkerCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ValidateId(completion.WorkerId);
        ArgumentOutOfRangeException.ThrowIfNegative(completion.ExpectedRevision);
        ArgumentNullException.ThrowIfNull(completion.Response);
        if (!Enum.IsDefined(completion.State))
            throw new ArgumentException("Worker completion needs a terminal outcome.", nameof(completion));
        if (completion.RequireIdle && completion.State != InputRunOutcome.Completed)
            throw new ArgumentException("Only automatic successful completion requires an idle worker.", nameof(completion));
        var context = completion.Context is null ? null : PrepareContextCommit(completion.Context);
        // The digest is the hex SHA-256 of the JSON of the request fields and the prepared
        // context, so any change in outcome, response, diagnostic, usage or context gives a
        // different digest.
        var digest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            completion.ExpectedRevision, completion.State, completion.Response, completion.Diagnostic,
            completion.Usage, completion.RequireIdle,
            completion.Context?.ExecutionContextId,
            completion.Context?.ExpectedStoreVersion,
            completion.Context?.ExpectedSelectionRevision,
            configuration = context?.Configuration,
            context = context?.Context,
            nativeHandle = context?.NativeHandle,
        }))));
        return new PreparedWorkerCompletion(completion, context, digest);
    }

    // An already-settled prompt never changes the durable response.
    public static bool AdmitWorkerCompletion(
        SessionRow worker,
        SessionRowCodec.PreparedWorkerCompletion prepared,
        bool busy)
    {
        var completion = prepared.Completion;
        var prompt = worker.Turns.MaxBy(turn => turn.Number)!;
        // The settled check runs before the revision check, because ApplyWorkerOutcome bumped the
        // revision and a retry still carries the old one. The same digest returns false, and a
        // different one throws.
        if (prompt.Outcome is not null)
        {
            if (prompt.CompletionDigest == prepared.Digest)
                return false;
            throw new SessionStoreConcurrencyException("The worker already has a different terminal completion.");
        }

        // An unsettled turn must still match the expected revision.
        CompareWorkerVersion(worker, completion.ExpectedRevision);
        // A busy worker makes an idle-only completion return false instead of throwing.
        if (completion.RequireIdle && busy)
            return false;
        // A turn that never started may only get outcomes other than Completed or Interrupted.
        if (prompt.Started is null &&
            completion.State is InputRunOutcome.Completed or InputRunOutcome.Interrupted)
        {
            throw new InvalidOperationException(
                "Never-started work cannot complete successfully or become interrupted.");
        }

        // Successful completion also needs the workspace acquisition Confirmed.
        if (completion.State is InputRunOutcome.Completed &&
            Decode<WorkerConfiguration>(worker.WorkerConfiguration!).Workspace.Acquisition is not
                WorkerWorkspaceAcquisitionState.Confirmed)
        {
            throw new InvalidOperationException(
                "A worker without an acquired workspace cannot complete successfully.");
        }

        return true;
    }

    /// <summary>
    /// Assumes AdmitWorkerCompletion returned true. It writes the outcome, digest and end time to
    /// the latest turn and bumps the revision once.
    /// </summary>
    public static void ApplyWorkerOutcome(
        SessionRow worker,
        SessionRowCodec.PreparedWorkerCompletion prepared,
        DateTimeOffset now)
    {
        var completion = prepared.Completion;
        var prompt = worker.Turns.MaxBy(turn => turn.Number)!;
        var outcome = new BackgroundWorkerOutcome(
            prompt.ResponseId, completion.State, completion.Response,
            completion.Diagnostic);
        prompt.Outcome = JsonSerializer.Serialize(outcome);
        prompt.CompletionDigest = prepared.Digest;
        prompt.Ended = now.UtcTicks;
        worker.Revision++;
    }

    /// <summary>
    /// Only terminal work can be archived, and an acquired workspace must have an observed cleanup
    /// result first. An already archived worker keeps its revision.
    /// </summary>
    public static void ArchiveWorkerRow(SessionRow worker, long expectedRevision)
    {
        CompareWorkerVersion(worker, expectedRevision);
        var configuration = Decode<WorkerConfiguration>(worker.WorkerConfiguration!);
        if (worker.Turns.MaxBy(turn => turn.Number)!.Outcome is null) throw new InvalidOperationException(
            "Only terminal work can be archived after drain.");
        if (configuration.Workspace is
            {
                Acquisition: WorkerWorkspaceAcquisitionState.Confirmed,
                Cleanup: WorkerWorkspaceCleanupState.NotPlanned,
            })
        {
            throw new InvalidOperationException(
                "Archive requires an observed workspace preservation result.");
        }

        if (!worker.Archived)
        {
            worker.Archived = true;
            worker.Revision++;
        }
    }

    // Only preservation already committed as Removed permits a fresh workspace.
    public static WorkerTurnRow ContinueWorkerRow(
        SessionRow worker, long expectedRevision, string ownerPluginId, string prompt,
        DateTimeOffset now)
    {
        // The revision, owner plugin and settled last turn are checked before the workspace is
        // looked at.
        CompareWorkerVersion(worker, expectedRevision);
        if (!StringComparer.Ordinal.Equals(worker.OwnerPluginId, ownerPluginId))
            throw new InvalidOperationException(
                "Only the creating plugin can continue this worker.");
        if (worker.Turns.MaxBy(turn => turn.Number)!.Outcome is null)
            throw new InvalidOperationException(
                "The previous worker turn must settle before accepting another prompt.");
        var configuration = Decode<WorkerConfiguration>(worker.WorkerConfiguration!);
        var workspace = configuration.Workspace;
        // Continuation needs a workspace that was never acquired or was confirmed, and a cleanup
        // that did not end NotConfirmed.
        if (workspace.Acquisition is not (
                WorkerWorkspaceAcquisitionState.NotStarted
                or WorkerWorkspaceAcquisitionState.Confirmed) ||
            workspace.Cleanup is WorkerWorkspaceCleanupState.NotConfirmed)
        {
            throw new InvalidOperationException(
                "Worker continuation requires a usable workspace or safely removed retained branch.");
        }

        // After a confirmed removal the evidence is checked again, then acquisition resets to
        // NotStarted with no canonical path, so a new workspace must be acquired.
        if (workspace.Cleanup is WorkerWorkspaceCleanupState.Removed)
        {
            if (workspace.Strategy != WorkerWorkspaceStrategy.Worktree ||
                !workspace.CreatedByCore ||
                workspace.Preservation is not { CanRemoveWithoutLoss: true } evidence ||
                (evidence.HeadCommit is null && workspace.BaseCommit is not null))
            {
                throw new InvalidOperationException(
                    "Worker continuation requires confirmed retained-branch preservation.");
            }

            workspace = workspace with
            {
                Acquisition = WorkerWorkspaceAcquisitionState.NotStarted,
                CanonicalPath = null,
            };
        }

        // Continuing also unarchives the worker and resets cleanup to NotPlanned with no
        // diagnostic. SaveWorkspace and the later increment together raise the revision by two, so
        // an expected revision of 7 leaves the row at 9.
        worker.Archived = false;
        SaveWorkspace(worker, configuration with
        {
            Workspace = workspace with
            {
                Cleanup = WorkerWorkspaceCleanupState.NotPlanned,
                Diagnostic = null,
            },
        });
        // The new turn is numbered one above the highest existing number and has no start, end or
        // outcome yet.
        var turn = new WorkerTurnRow
        {
            WorkerId = worker.Id,
            ResponseId = Guid.NewGuid(),
            Number = worker.Turns.MaxBy(turn => turn.Number)!.Number + 1,
            Prompt = prompt,
            Created = now.UtcTicks,
        };
        worker.Turns.Add(turn);
        worker.Revision++;
        return turn;
    }

    /// <summary>
    /// Only checks the revision, owner plugin and a settled last turn; nothing is changed.
    /// </summary>
    public static void RequireWorkerDeletion(
        SessionRow worker, long expectedRevision, string ownerPluginId)
    {
        CompareWorkerVersion(worker, expectedRevision);
        if (!StringComparer.Ordinal.Equals(worker.OwnerPluginId, ownerPluginId))
            throw new InvalidOperationException(
                "Only the creating plugin can delete this worker.");
        if (worker.Turns.MaxBy(turn => turn.Number)!.Outcome is null)
            throw new InvalidOperationException(
                "Worker execution must settle before deletion.");
    }

    /// <summary>
    /// The JSON shape FormatMessage produces; its property names become the JSON keys the recipient
    /// reads.
    /// </summary>
    private sealed record PeerMessageText(
        Guid MessageId, string Kind, ConversationOwner Sender, ConversationOwner Recipient,
        string Text, Guid? QuestionId, bool WaitForReply);

    /// <summary>
    /// InitialFiles and InitialPolicy keep the scope given at creation, while Files and Policy hold
    /// the current scope that ApplyWorkerAcquisition rebuilds from them.
    /// </summary>
    public sealed record WorkerConfiguration(
        string Instructions, FileScopeSnapshot InitialFiles,
        ExecutionPolicy InitialPolicy, FileScopeSnapshot Files,
        ExecutionPolicy Policy, WorkerWorkspaceSnapshot Workspace,
        WorkerOutcomeDelivery OutcomeDelivery);

    /// <summary>
    /// Holds the original commit beside its serialized configuration, the copied context and the
    /// serialized native handle, so the later commit uses only captured values.
    /// </summary>
    public sealed record PreparedContextCommit(
        ContextCommit Commit,
        string Configuration,
        InferencePayload? Context,
        string? NativeHandle);

    /// <summary>
    /// Pairs the original native fork with its serialized configuration and handle.
    /// </summary>
    public sealed record PreparedNativeFork(
        NativeForkCommit Fork, string Configuration,
        InferencePayload Context, string NativeHandle);

    /// <summary>
    /// Pairs the worker completion with its prepared context and the digest that
    /// AdmitWorkerCompletion and ApplyWorkerOutcome use.
    /// </summary>
    public sealed record PreparedWorkerCompletion(
        WorkerCompletion Completion, PreparedContextCommit? Context,
        string Digest);
}
