using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts.Sessions;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

/// <summary>
/// The session store is a client of the Memory service.
/// </summary>
public sealed partial class MemorySessionStore
    : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable,
      IDataStoreHolder, ISessionHistoryClearing
{
    private const string Unconfirmed = "The Memory service did not confirm the operation.";

    private int operations;
    private TaskCompletionSource resumed = new();
    private readonly Func<CancellationToken, Task<SearchClient>> connect;
    private readonly Func<CancellationToken, Task> stopService;
    private readonly Func<CancellationToken, Task<BrokerAccountView>> currentAccount;
    private readonly Func<CancellationToken, ValueTask<string>> attachmentsFolder;
    private readonly TimeProvider timeProvider;
    private readonly IInferencePayloadCodec codec;
    private SearchClient? client;
    private SessionInvoker? invoke;
    private SessionAccountScope? account;
    private Guid applicationSourceId;
    private Guid storeId;
    private bool disposed;

    private const int StallAttempts = 2;

    private const int ImportBatchRows = 1000;
    private const long ImportBatchBytes = 8 * 1024 * 1024;
    private Func<CoreStoreOpeningContext, CancellationToken, Task<SearchStoreOpening>>? prepareOpening;
    private Func<CoreStoreOpeningContext, SearchStoreOpening?, Exception?, CancellationToken, Task<CoreStoreOpeningEvidence>>? resolveOpening;
    private CoreStoreOpeningContext? openingContext;
    private SearchStoreOpening? preparedOpening;
    private CoreStoreOpeningReceipt? openingReceipt;
    private CoreStoreOpeningEvidence? failedOpening;
    private bool committedOpening;
    private bool pendingModelChange;

    private const string RefusedDiagnostic = "The runtime refused this prompt. It is not sent again.";
    private const string RunEndedDiagnostic = "The run this tool return was meant for has ended. It is not sent.";
    private const string UncertainDiagnostic = "This prompt may not have been sent. It is not sent again.";
    private const string UsageOperationMissing = "The usage operation does not belong to this owner.";

    public async Task<ConversationMessageSnapshot?> ReadConversationMessageAsync(
        Guid messageId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(messageId);
        ConversationMessageRowDto? row = (await CallAsync<IdArguments, MessageResult>(
            "sessions.ReadConversationMessage", new(messageId), cancellationToken).ConfigureAwait(false)).Message;
        return row is null
            ? null
            : SessionRowCodec.MessageSnapshot(Row<ConversationMessageRow>(row));
    }


    public async Task<DateTimeOffset?> ReadConversationQuestionDeadlineAsync(
        CancellationToken cancellationToken = default)
    {
        long? ticks = (await CallAsync<NoArguments, DeadlineResult>(
            "sessions.ReadConversationQuestionDeadline", new(), cancellationToken).ConfigureAwait(false)).Deadline;
        return ticks.HasValue
            ? new DateTimeOffset(ticks.Value, TimeSpan.Zero)
            : null;
    }


    public async Task<IReadOnlyList<ConversationMessageSnapshot>> ReadConversationQuestionsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        return (await CallAsync<OwnerArguments, MessageList>(
            "sessions.ReadConversationQuestions", new(owner.Id), cancellationToken).ConfigureAwait(false))
            .Messages
            .Select(static row => SessionRowCodec.MessageSnapshot(
                Row<ConversationMessageRow>(row)))
            .ToArray().AsReadOnly();
    }


    public async Task<StoredConversationContext?> ReadConversationContextAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var result = await CallAsync<OwnerArguments, ConversationContextRows>(
            "sessions.ReadConversationContext", new(owner.Id), cancellationToken).ConfigureAwait(false);
        return new StoredConversationContext(owner, result.Session.Focus,
            result.Session.OriginatingSessionId, result.OpenQuestions
            .Select(static row => SessionRowCodec.MessageSnapshot(
                Row<ConversationMessageRow>(row)))
            .ToArray().AsReadOnly());
    }

    public Task<ConversationMessageResult> AcceptConversationMessageAsync(
        string pluginId, ConversationCommandSource source,
        ConversationMessageRequest request, DateTimeOffset now,
        TimeSpan? questionTimeout, CancellationToken cancellationToken = default)
    {
        ConversationMessageResult? error = SessionRowCodec.ValidateConversationRequest(
            pluginId, source, request, questionTimeout);
        if (error is not null)
            return Task.FromResult(error);
        string captured = JsonSerializer.Serialize(request);
        return TransactAsync(async (tx, token) =>
        {
            // The request is serialized before the transaction and rebuilt inside it, so each
            // attempt of the transaction body works on its own copy and a retried attempt never
            // sees changes made by an earlier one.
            ConversationMessageRequest message = JsonSerializer.Deserialize<ConversationMessageRequest>(captured)!;
            IReadOnlyDictionary<Guid, SessionRow> sessions = await LoadSessionsAsync(
                account!.Snapshot.User.Id, tx, true, token).ConfigureAwait(false);
            if (source.Owner.Kind != ConversationKind.Session ||
                !sessions.TryGetValue(source.Owner.Id, out SessionRow? owner) ||
                owner.OwnerPluginId != pluginId)
                return new ConversationMessageResult(ConversationCommandStatus.Unauthorized,
                    null, "The authenticated session is not owned by the invoking plugin.");
            if (!sessions.TryGetValue(message.Recipient.Id, out SessionRow? recipient))
                return new ConversationMessageResult(ConversationCommandStatus.NotFound,
                    null, $"Session {message.Recipient.Id} does not exist.");
            if (!MayMessage(tx, pluginId, source.Owner, message.Recipient))
                return new ConversationMessageResult(ConversationCommandStatus.Rejected,
                    null, "Only the child conversation owner's plugin may use its direct channel.");
            Guid id = Guid.NewGuid();
            // An Answer or Cancel sent through this path is stored as a plain Tell. Only Ask opens
            // a question, and closing a question goes through its own methods.
            var kind = message.Kind is ConversationMessageKind.Answer or ConversationMessageKind.Cancel
                ? ConversationMessageKind.Tell : message.Kind;
            var questionState = kind == ConversationMessageKind.Ask
                ? ConversationQuestionState.Open : ConversationQuestionState.None;
            ConversationMessageRow row = new()
            {
                Id = id,
                SenderId = source.Owner.Id,
                SenderPluginId = pluginId,
                CreatorPluginId = pluginId,
                RecipientId = message.Recipient.Id,
                RecipientPluginId = recipient.OwnerPluginId,
                Kind = kind,
                QuestionState = questionState,
                QuestionUpdatedTicks = questionState == ConversationQuestionState.Open
                    ? now.UtcTicks : null,
                QuestionDeadlineTicks = questionState == ConversationQuestionState.Open
                    ? now.Add(questionTimeout!.Value).UtcTicks : null,
                InvocationId = source.InvocationId,
                ActivitySequence = tx.NextSequence(
                    Row<ActivitySequenceRow>(account.Snapshot.User.Id)),
                Text = message.Text,
                Attachments = message.Attachments?.ToArray(),
                CreatedTicks = now.UtcTicks,
            };
            await tx.WriteAsync(MemoryModel.ConversationTable, new(tx, row), token);
            var origin = new InputOrigin(
                InputOriginKind.Communication, null, pluginId, null,
                row.Id, new ConversationOwner(recipient.Id)) { InvocationId = row.InvocationId };
            AppendCommunication(tx, new(recipient.Id), id, message.Text, origin);
            // A message to a child communication cancels every open question that child sends or
            // receives, and each cancellation is delivered back to the asker as a tool return.
            if (message.Recipient.Kind == ConversationKind.Communication)
                foreach (ConversationMessageRow question in tx.AllOf<ConversationMessageRow>(
                    MemoryModel.ConversationTable, token))
                    if (question.QuestionState == ConversationQuestionState.Open &&
                        (question.SenderId == message.Recipient.Id ||
                         question.RecipientId == message.Recipient.Id))
                        ResolveQuestion(tx, question, ConversationQuestionState.Cancelled, true);
            Guid? turnId = null;
            if (kind != ConversationMessageKind.Ask)
            {
                // Only children whose FailureDiagnostic is null count toward the limit. A message
                // that reaches the limit is still written, but the result is Rejected with the
                // message snapshot.
                int outstanding = sessions.Values.Count(row =>
                    row.OriginatingSessionId == source.Owner.Id && row.FailureDiagnostic is null);
                if (outstanding >= RecursiveTaskPolicy.MaximumOutstandingPerSession)
                    return new ConversationMessageResult(ConversationCommandStatus.Rejected,
                        SessionRowCodec.MessageSnapshot(row),
                        "This cell has reached its outstanding child limit.");
                SessionRow activeRecipient = sessions.TryGetValue(recipient.Id, out SessionRow? active)
                    ? active : SessionRowCodec.Archived(recipient);
                int depth = 0;
                // The walk starts at the recipient when it is a session, otherwise at its
                // originating session, and climbs OriginatingSessionId links. A missing ancestor
                // also rejects. The depth may reach MaximumInvestigationDepth - 1 and no further.
                for (Guid? parent = activeRecipient.Kind == ConversationKind.Session
                        ? activeRecipient.Id : activeRecipient.OriginatingSessionId;
                     parent is { } ancestor;
                     parent = sessions.TryGetValue(ancestor, out SessionRow? next)
                        ? next.OriginatingSessionId : null)
                    if (!sessions.TryGetValue(ancestor, out SessionRow? parentRow) ||
                        ++depth > RecursiveTaskPolicy.MaximumInvestigationDepth - 1)
                        return new ConversationMessageResult(ConversationCommandStatus.Rejected,
                            SessionRowCodec.MessageSnapshot(row),
                            "This session has reached the investigation depth limit.");
                if (kind == ConversationMessageKind.Task)
                {
                    SessionRow child = new()
                    {
                        Id = recipient.Id,
                        AccountId = account.Snapshot.User.Subject,
                        UserId = account.Snapshot.User.Id,
                        These = source.These,
                        OwnerPluginId = pluginId,
                        Title = recipient.Title,
                        Namespace = recipient.Namespace,
                        Purpose = recipient.Purpose,
                        CapabilityProfile = recipient.CapabilityProfile,
                        ToolProfileVersion = ToolProfile.Current,
                        Kind = ConversationKind.Session,
                        Users = [account.Snapshot.User.Id],
                        OriginatingSessionId = source.Owner.Id,
                        ActivitySequence = row.ActivitySequence!.Value,
                        CreatedAt = now,
                    };
                    await tx.WriteAsync(MemoryModel.SessionsTable, new(tx, child), token);
                    // Sessions are reloaded so that later reads in this transaction include the
                    // child just written.
                    sessions = await LoadSessionsAsync(account.Snapshot.User.Id, tx, true, token);
                    UsageControl control = (await CallAsync<OwnerArguments, UsageControl>(
                        SessionMethod.UsageControl,
                        new(child.Id, new[] { MemoryModel.UsageUserCell }), token)
                        .ConfigureAwait(false)).Control;
                    // A workflow control error throws rather than returning a result, so the whole
                    // transaction fails with it.
                    string? workflowError = SessionRowCodec.WorkflowControlError(control);
                    if (workflowError is not null)
                        throw new InvalidOperationException(workflowError);
                }
                else
                    AppendCommunication(tx, source.Owner, Guid.NewGuid(),
                        $"`{pluginId}` gave you `{message.Recipient.Id:N}` because: {message.Text}", origin with
                        { Kind = InputOriginKind.Session, ReceiptKind = "task-child-created" });
                // The non-Ask path queues a fresh Tell to the recipient under a new turn id. The
                // returned snapshot carries that turn id, so the caller can follow the turn.
                turnId = Guid.NewGuid();
                var first = new ConversationMessageRow
                {
                    Id = Guid.NewGuid(),
                    SenderId = source.Owner.Id,
                    SenderPluginId = pluginId,
                    CreatorPluginId = pluginId,
                    RecipientId = message.Recipient.Id,
                    RecipientPluginId = pluginId,
                    Kind = ConversationMessageKind.Tell,
                    QuestionState = ConversationQuestionState.None,
                    InvocationId = source.InvocationId,
                    ActivitySequence = tx.NextSequence(
                        Row<ActivitySequenceRow>(account.Snapshot.User.Id)),
                    Text = message.Text,
                    Attachments = message.Attachments?.ToArray(),
                    CreatedTicks = now.UtcTicks,
                };
                await tx.WriteAsync(MemoryModel.ConversationTable, new(tx, first), token);
                AppendCommunication(tx, message.Recipient, first.Id, message.Text,
                    origin with { TurnId = turnId.Value, MessageId = first.Id });
            }
            return new ConversationMessageResult(ConversationCommandStatus.Succeeded,
                SessionRowCodec.MessageSnapshot(row) with { TurnId = turnId });
        }, cancellationToken);
    }

    public Task<ConversationMessageResult> CancelConversationQuestionAsync(
        string pluginId, ConversationCommandSource source, Guid questionId,
        long expectedRevision, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        SessionRowCodec.ValidateOwner(source.Owner);
        SessionRowCodec.ValidateId(source.RunId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.InvocationId);
        SessionRowCodec.ValidateId(questionId);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        return QuestionTransactionAsync("CancelConversationQuestion", questionId, (tx, question) =>
        {
            ConversationMessageResult? error = SessionRowCodec.ValidateQuestionCancellation(
                question, pluginId, source, expectedRevision);
            if (error is not null)
                return error;
            ResolveQuestion(tx, question, ConversationQuestionState.Cancelled, true);
            return new ConversationMessageResult(ConversationCommandStatus.Succeeded,
                SessionRowCodec.MessageSnapshot(question));
        }, cancellationToken);
    }

    public Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireConversationQuestionsAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        return TransactAsync<IReadOnlyList<ConversationMessageSnapshot>>(async (tx, token) =>
        {
            // The read asks only for questions due to expire. The filter below checks both the
            // Open state and the deadline again.
            await tx.ReadAsync("conversation", new ConversationReadArguments(null, expirationDue: true), token).ConfigureAwait(false);
            var expired = new List<ConversationMessageSnapshot>();
            foreach (ConversationMessageRow question in tx.All<ConversationMessageRow>()
                .Where(question => question.QuestionState == ConversationQuestionState.Open &&
                    question.QuestionDeadlineTicks <= now.UtcTicks))
            {
                ResolveQuestion(tx, question, ConversationQuestionState.Expired, true);
                expired.Add(SessionRowCodec.MessageSnapshot(question));
            }
            // An empty id list still goes out so the changes made by ResolveQuestion in this
            // transaction are written.
            await tx.WriteAsync(MemoryModel.ConversationMethod, Array.Empty<Guid>(), token).ConfigureAwait(false);
            return expired.AsReadOnly();
        }, cancellationToken);
    }

    private Task<ConversationMessageResult> QuestionTransactionAsync(string method,
        Guid questionId, Func<SessionTransaction, ConversationMessageRow, ConversationMessageResult> decide,
        CancellationToken cancellationToken)
        => TransactAsync<ConversationMessageResult>(async (tx, token) =>
        {
            await tx.ReadAsync("conversation",
                new ConversationReadArguments(questionId, null, null, null, null, null, null),
                token).ConfigureAwait(false);
            // The question is read by id just before this. If it does not exist, decide receives
            // null.
            ConversationMessageResult result = decide(tx,
                tx.Get<ConversationMessageRow>(questionId)!);
            await tx.WriteAsync(method, Array.Empty<Guid>(),
                token).ConfigureAwait(false);
            return result;
        }, cancellationToken);

    /// <summary>
    /// Only an Open question changes state, so a question already answered, cancelled or expired
    /// keeps its outcome, and a second call does nothing.
    /// </summary>
    private static void ResolveQuestion(SessionTransaction tx, ConversationMessageRow question,
        ConversationQuestionState state, bool deliverOutcome)
    {
        if (question.QuestionState != ConversationQuestionState.Open)
            return;
        SessionRowCodec.SetQuestionState(question, state);
        if (deliverOutcome)
            question.OutcomeInputId = AppendQuestionReturn(tx, question, Guid.NewGuid(),
                ToolReturns.FormatPeerOutcome(question.Id, question.InvocationId, question.Text, state));
    }

    private static void AnswerQuestion(SessionTransaction tx, ConversationMessageRow question,
        ConversationMessageRow reply)
    {
        SessionRowCodec.SetQuestionState(question, ConversationQuestionState.Answered);
        question.OutcomeInputId = AppendQuestionReturn(tx, question, reply.Id,
            ToolReturns.FormatPeerReply(question.Id, question.InvocationId,
                question.Text, new(reply.SenderId), reply.Text));
    }

    /// <summary>
    /// Returns null, and queues nothing, when the asking session is no longer available, so
    /// OutcomeInputId stays empty.
    /// </summary>
    private static Guid? AppendQuestionReturn(SessionTransaction tx, ConversationMessageRow question,
        Guid deliveryId, string text)
    {
        ConversationOwner owner = new(question.SenderId);
        if (!Available(tx, owner.Id))
            return null;
        AppendCommunication(tx, owner, deliveryId, text, new InputOrigin(
            InputOriginKind.ToolReturn, null, question.CreatorPluginId, null,
            question.Id, new ConversationOwner(question.RecipientId)) { InvocationId = question.InvocationId });
        return deliveryId;
    }

    private static void AppendCommunication(SessionTransaction tx, ConversationOwner owner, Guid id,
        string text, InputOrigin origin)
    {
        QueueView queue = QueueView.Load(tx, owner);
        InputDeliveryRow row = queue.Append(id, text, origin, null);
        // The counter on the queue principal is incremented, and the new value is stamped on the
        // row, so deliveries stay in order. The checked context throws rather than wrapping on
        // overflow.
        row.ActivitySequence = checked(++queue.Principal.ActivitySequence);
    }

    /// <summary>
    /// When a session becomes unavailable, the questions it asked are cancelled and the questions
    /// put to it are archived. Only askers that stay available, and are not being archived
    /// themselves, get an outcome.
    /// </summary>
    private static void ResolveUnavailableQuestions(SessionTransaction tx, Guid owner,
        HashSet<Guid> archiving)
    {
        foreach (ConversationMessageRow question in tx.All<ConversationMessageRow>()
            .Where(row => row.QuestionState == ConversationQuestionState.Open &&
                (row.SenderId == owner || row.RecipientId == owner))
            .ToArray())
        {
            bool sender = question.SenderId == owner;
            SessionRowCodec.SetQuestionState(question, sender
                ? ConversationQuestionState.Cancelled : ConversationQuestionState.Archived);
            // An asker that is a communication whose originating session is being archived also
            // gets no outcome, because that asker is going away too.
            if (!sender && !archiving.Contains(question.SenderId) &&
                Available(tx, question.SenderId) &&
                !(tx.Get<SessionRow>(question.SenderId) is { Kind: ConversationKind.Communication } sourceOwner &&
                  sourceOwner.OriginatingSessionId is { } sourceId && archiving.Contains(sourceId)))
            {
                question.OutcomeInputId = Guid.NewGuid();
                AppendCommunication(tx, new ConversationOwner(question.SenderId), question.OutcomeInputId.Value,
                    ToolReturns.FormatPeerOutcome(question.Id, question.InvocationId,
                        question.Text, ConversationQuestionState.Archived), new InputOrigin(
                        InputOriginKind.ToolReturn, null, question.CreatorPluginId, null,
                        question.Id, new ConversationOwner(question.RecipientId)) { InvocationId = question.InvocationId });
            }
        }
    }

    /// <summary>
    /// A session may not message itself. A communication may only message the session it came from.
    /// A session may message any session, but a communication only when it originated there and
    /// belongs to the calling plugin.
    /// </summary>
    private static bool MayMessage(SessionTransaction tx, string pluginId,
        ConversationOwner sender, ConversationOwner recipient)
    {
        if (sender == recipient)
            return false;
        SessionRow senderRow = Principal(tx, sender);
        SessionRow recipientRow = Principal(tx, recipient);
        if (senderRow.Kind == ConversationKind.Communication)
            return recipientRow.Kind == ConversationKind.Communication
                ? false
                : senderRow.OriginatingSessionId == recipientRow.Id;
        return recipientRow.Kind == ConversationKind.Communication
            ? recipientRow.OriginatingSessionId == senderRow.Id &&
              recipientRow.OwnerPluginId == pluginId
            : true;
    }

    private static SessionRow Principal(SessionTransaction tx, ConversationOwner owner)
        => tx.Get<SessionRow>(owner.Id) ??
            throw new KeyNotFoundException($"Conversation {owner} does not exist.");


    public Task<HumanQuestionResult> AskHumanAsync(
        Guid sessionId, Guid runId, string invocationId,
        string pluginId, JsonElement payload, Guid? relatedQuestionId,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        HumanQuestionPayload captured = SessionRowCodec.CaptureHumanQuestion(
            sessionId, runId, invocationId, pluginId, payload, relatedQuestionId);
        string? validationError = SessionRowCodec.HumanQuestionPayloadError(captured);
        if (validationError is not null)
            return Task.FromResult(new HumanQuestionResult(ConversationCommandStatus.Rejected,
                null, validationError));
        return TransactAsync(async (tx, token) =>
        {
            await tx.ReadAsync(MemoryModel.SessionsTable,
                new(new AccountUserIdentity(account!.Snapshot.User.Subject, account.Snapshot.User.Id)),
                token).ConfigureAwait(false);
            await tx.ReadAsync(MemoryModel.HumanQuestionTable,
                new(null, OpenOnly: true), token).ConfigureAwait(false);
            // RelatedTimeout is filled in only when a related question is given. It is looked up
            // among the open questions of the same session, and it is null if none matches.
            HumanQuestionPayload question = captured with
            {
                RelatedTimeout = relatedQuestionId is null ? null
                    : tx.GetAll<HumanQuestionRow>(MemoryModel.HumanQuestionTable, Guid.Empty).SingleOrDefault(
                        row => row.SessionId == captured.SessionId && row.Id == relatedQuestionId)?.TimedOut,
            };
            string? error = SessionRowCodec.ValidateHumanQuestion(
                await SessionAsync(question.SessionId, tx, true, token).ConfigureAwait(false),
                await QueueAsync(question.SessionId, tx, true, token).ConfigureAwait(false), question);
            if (error is not null)
                return new HumanQuestionResult(ConversationCommandStatus.Rejected, null, error);
            HumanQuestionRow row = SessionRowCodec.OpenHumanQuestion(tx.NextSequence(
                Row<ActivitySequenceRow>(account.Snapshot.User.Id)), question, now);
            // The question row is opened by OpenHumanQuestion. This write stores it with an empty
            // id list.
            await tx.WriteAsync(MemoryModel.HumanQuestionTable, Array.Empty<Guid>(), token).ConfigureAwait(false);
            return new HumanQuestionResult(ConversationCommandStatus.Succeeded,
                SessionRowCodec.HumanQuestionSnapshot(row));
        }, cancellationToken);
    }

    public Task<StoredQueueChange<HumanQuestionResult>> CloseHumanQuestionAsync(
        Guid questionId, string pluginId, HumanQuestionOutcome outcome,
        Guid? runningRunId, TimeSpan? relatedQuestionTimeout, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(questionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(outcome);
        // The optional run id and timeout are checked only when present. A timeout must be
        // strictly positive.
        if (runningRunId is { } runId)
            SessionRowCodec.ValidateId(runId);
        if (relatedQuestionTimeout is { } limit)
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(limit, TimeSpan.Zero);
        return TransactAsync((tx, token) => SessionRowCodec.CloseHumanQuestionAsync(questionId, pluginId,
            outcome, runningRunId, relatedQuestionTimeout, now, tx, token), cancellationToken);
    }

    public Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> ClaimToolReturnsAsync(
        ConversationOwner owner, Guid runId, string turnId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(turnId);
        return QueueTransactionAsync<IReadOnlyList<StoredPromptClaim>>("ClaimToolReturns", owner, (tx, queue) =>
        {
            // The queued tool returns are copied to an array first, because the loop below removes
            // rows from queue.Pending.
            PromptQueueRow[] returns = queue.Pending.Where(row => row.State == PromptState.Queued &&
                IsToolReturnKind(queue.RequiredInput(row.PromptId).Kind)).ToArray();
            var claims = new List<StoredPromptClaim>();
            foreach (PromptQueueRow row in returns)
            {
                InputDeliveryRow input = queue.RequiredInput(row.PromptId);
                // A null invocation id means the row cannot be claimed for this run and turn, so
                // it is dropped from the queue instead of being claimed.
                Guid? invocationId = SessionRowCodec.ClaimToolReturnRow(input, row, runId, turnId);
                if (invocationId is null)
                {
                    queue.Remove(row);
                    continue;
                }
                claims.Add(new(SessionRowCodec.ReadInput(input, queue.AttachmentsOf(input.Id)),
                    invocationId.Value, runId, turnId));
            }
            // The queue advances only when at least one tool return was examined, even when every
            // one was dropped.
            if (returns.Length != 0)
                queue.Advance();
            return claims.AsReadOnly();
        }, cancellationToken);
    }
}
