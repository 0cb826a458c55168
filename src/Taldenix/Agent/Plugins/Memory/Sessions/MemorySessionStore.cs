/*
 * Forwards session, conversation and human-question operations to the Memory service and maps what
 * comes back into the host's snapshot and result types. Reads validate their ids or owner, make
 * one named call such as "sessions.ReadConversationMessage" through CallAsync, and turn each
 * returned row through Row<T> and SessionRowCodec into a snapshot. Changes run inside
 * TransactAsync: the delegate first reads the rows it needs ("conversation", "human" or "queue"),
 * changes them in the transaction, and finishes with one tx.WriteAsync under a method name.
 * Questions between sessions are closed by ResolveQuestion, AnswerQuestion and
 * ResolveUnavailableQuestions, which queue a tool-return delivery for the asker through
 * AppendCommunication. Argument faults throw, while rule failures come back as a result with a
 * non-Accepted status.
 */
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
    /// <summary>
    /// Factories and callbacks passed in from outside; each takes the caller's cancellation token.
    /// </summary>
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

    /// <summary>
    /// Import batch limits: 1000 rows, and 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    private const int ImportBatchRows = 1000;
    private const long ImportBatchBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The opening is done in steps: prepareOpening turns a context into a SearchStoreOpening, and
    /// resolveOpening turns the context plus that opening or an exception into evidence. Both the
    /// opening and the exception are nullable, so evidence can be produced after a failed
    /// preparation.
    /// </summary>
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

    /// <summary>
    /// Returns null when the service has no row for the id; otherwise the DTO is converted to a
    /// ConversationMessageRow before it becomes a snapshot.
    /// </summary>
    public async Task<ConversationMessageSnapshot?> ReadConversationMessageAsync(
        Guid messageId, CancellationToken cancellationToken = default)
    {
        // Validation happens before any service call, so a bad id never reaches the Memory
        // service.
        SessionRowCodec.ValidateId(messageId);
        ConversationMessageRowDto? row = (await CallAsync<IdArguments, MessageResult>(
            "sessions.ReadConversationMessage", new(messageId), cancellationToken).ConfigureAwait(false)).Message;
        return row is null
            ? null
            : SessionRowCodec.MessageSnapshot(Row<ConversationMessageRow>(row));
    }


    /// <summary>
    /// The service sends the deadline as ticks, which are read with a zero offset, so the result is
    /// in UTC. A null Deadline means no question deadline is set.
    /// </summary>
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
        // The owner is validated locally, but only its Id is sent to the service.
        SessionRowCodec.ValidateOwner(owner);
        // The rows are copied into an array and wrapped read-only, so callers cannot change the
        // returned list.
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
        // Session focus, originating session and open questions all come from one service call, so
        // they describe the same moment.
        var result = await CallAsync<OwnerArguments, ConversationContextRows>(
            "sessions.ReadConversationContext", new(owner.Id), cancellationToken).ConfigureAwait(false);
        return new StoredConversationContext(owner, result.Session.Focus,
            result.Session.OriginatingSessionId, result.OpenQuestions
            .Select(static row => SessionRowCodec.MessageSnapshot(
                Row<ConversationMessageRow>(row)))
            .ToArray().AsReadOnly());
    }

    /// <summary>
    /// Request faults are returned as a ConversationMessageResult instead of thrown, and in that
    /// case no transaction is started.
    /// </summary>
    public Task<ConversationMessageResult> AcceptConversationMessageAsync(
        string pluginId, ConversationCommandSource source,
        ConversationMessageRequest request, DateTimeOffset now,
        TimeSpan? questionTimeout, CancellationToken cancellationToken = default)
    {
        ConversationMessageResult? error = SessionRowCodec.ValidateConversationRequest(
            pluginId, source, request, questionTimeout);
        if (error is not null)
            return Task.FromResult(error);
        // The request is serialized once, before the transaction starts, and the captured text is
        // passed into the transaction delegate.
        string captured = JsonSerializer.Serialize(request);
        return TransactAsync((tx, token) => AcceptConversationMessage(
            tx, request, source, captured, pluginId, now, questionTimeout, token), cancellationToken);
    }

    public Task<ConversationMessageResult> CancelConversationQuestionAsync(
        string pluginId, ConversationCommandSource source, Guid questionId,
        long expectedRevision, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // Malformed arguments throw here. Rule checks, such as ownership or a stale revision,
        // happen later and come back as an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        SessionRowCodec.ValidateOwner(source.Owner);
        SessionRowCodec.ValidateId(source.RunId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.InvocationId);
        SessionRowCodec.ValidateId(questionId);
        // A revision of zero is accepted; only a negative one throws.
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        return QuestionTransactionAsync("CancelConversationQuestion", questionId, (tx, question) =>
        {
            ConversationMessageResult? error = SessionRowCodec.ValidateQuestionCancellation(
                question, pluginId, source, expectedRevision);
            if (error is not null)
                return error;
            // deliverOutcome is true, so the asker receives a tool return saying the question was
            // cancelled, provided it is still available.
            ResolveQuestion(tx, question, ConversationQuestionState.Cancelled, true);
            return new ConversationMessageResult(ConversationCommandStatus.Accepted,
                SessionRowCodec.MessageSnapshot(question));
        }, cancellationToken);
    }

    /// <summary>
    /// Expiry runs in one transaction, so all questions found due at now are handled in a single
    /// write.
    /// </summary>
    public Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireConversationQuestionsAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
        => TransactAsync((tx, token) => ExpireConversationQuestionsAsync(tx, now, token), cancellationToken);

    /// <summary>
    /// Shared shape for commands on a single question: read it by id, let decide change rows and
    /// choose the result, then write.
    /// </summary>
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
            // The write happens even when decide returned an error result, and it passes no queue
            // owners, so no queue state is reported back.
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
        // With deliverOutcome false the state still changes, but nothing is queued and
        // OutcomeInputId is left unchanged.
        if (deliverOutcome)
            question.OutcomeInputId = AppendQuestionReturn(tx, question, Guid.NewGuid(),
                ToolReturns.FormatPeerOutcome(question.Id, question.InvocationId, question.Text, state));
    }

    /// <summary>
    /// Unlike ResolveQuestion, this sets Answered without checking the current state.
    /// </summary>
    private static void AnswerQuestion(SessionTransaction tx, ConversationMessageRow question,
        ConversationMessageRow reply)
    {
        SessionRowCodec.SetQuestionState(question, ConversationQuestionState.Answered);
        // The reply's own id is used as the delivery id, so the delivery queued for the asker
        // carries the same id as the reply message.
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
        // The asker is the question's sender, so the tool return goes to the sender's queue.
        ConversationOwner owner = new(question.SenderId);
        if (!Available(tx, owner.Id))
            return null;
        // The origin records the question id, the recipient as the peer, and the invocation id, so
        // the return can be matched to the tool call that asked.
        AppendCommunication(tx, owner, deliveryId, text, new InputOrigin(
            InputOriginKind.ToolReturn, null, question.CreatorPluginId, null,
            question.Id, new ConversationOwner(question.RecipientId)) { InvocationId = question.InvocationId });
        return deliveryId;
    }

    private static void AppendCommunication(SessionTransaction tx, ConversationOwner owner, Guid id,
        string text, InputOrigin origin)
    {
        // The queue view is built from rows already loaded into the transaction.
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
        // The matches are copied to an array before the loop, because the loop changes
        // QuestionState, which the filter tests.
        foreach (ConversationMessageRow question in tx.All<ConversationMessageRow>()
            .Where(row => row.QuestionState == ConversationQuestionState.Open &&
                (row.SenderId == owner || row.RecipientId == owner))
            .ToArray())
        {
            // Example: if owner asked question Q, Q becomes Cancelled and nobody is notified; if
            // owner was asked Q, Q becomes RecipientUnavailable and the asker may get an outcome.
            bool sender = question.SenderId == owner;
            SessionRowCodec.SetQuestionState(question, sender
                ? ConversationQuestionState.Cancelled : ConversationQuestionState.RecipientUnavailable);
            // An asker that is a communication whose originating session is being archived also
            // gets no outcome, because that asker is going away too.
            if (!sender && !archiving.Contains(question.SenderId) &&
                Available(tx, question.SenderId) &&
                !(tx.Get<SessionRow>(question.SenderId) is { Kind: ConversationKind.Worker } sourceOwner &&
                  sourceOwner.OriginatingSessionId is { } sourceId && archiving.Contains(sourceId)))
            {
                // A new id is made for the delivery and stored on the question before the append,
                // so the question points at its outcome.
                question.OutcomeInputId = Guid.NewGuid();
                AppendCommunication(tx, new ConversationOwner(question.SenderId), question.OutcomeInputId.Value,
                    ToolReturns.FormatPeerOutcome(question.Id, question.InvocationId,
                        question.Text, ConversationQuestionState.RecipientUnavailable), new InputOrigin(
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
        // Example with session S and worker W whose OriginatingSessionId is S: W to S is allowed;
        // W to any other session, or to another worker, is refused. S to W is allowed only if W's
        // OwnerPluginId equals pluginId. Two plain sessions may always message each other.
        if (sender == recipient)
            return false;
        // Both sides must exist; Principal throws KeyNotFoundException for either one that is
        // missing.
        SessionRow senderRow = Principal(tx, sender);
        SessionRow recipientRow = Principal(tx, recipient);
        if (senderRow.Kind == ConversationKind.Worker)
            return recipientRow.Kind == ConversationKind.Worker
                ? false
                : senderRow.OriginatingSessionId == recipientRow.Id;
        return recipientRow.Kind == ConversationKind.Worker
            ? recipientRow.OriginatingSessionId == senderRow.Id &&
              recipientRow.OwnerPluginId == pluginId
            : true;
    }

    /// <summary>
    /// Looks up the session row for an owner, and throws instead of returning null.
    /// </summary>
    private static SessionRow Principal(SessionTransaction tx, ConversationOwner owner)
        => tx.Get<SessionRow>(owner.Id) ??
            throw new KeyNotFoundException($"Conversation {owner} does not exist.");


    public Task<HumanQuestionResult> AskHumanAsync(
        Guid sessionId, Guid runId, string invocationId,
        string pluginId, JsonElement payload, Guid? relatedQuestionId,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // Validation runs on the normalized payload, so the stored text is exactly the text that
        // was checked.
        string normalized = SessionRowCodec.CaptureHumanQuestion(
            sessionId, runId, invocationId, pluginId, payload, relatedQuestionId);
        // An invalid payload is returned as Invalid without opening a transaction.
        if (SessionRowCodec.HumanQuestionPayloadError(normalized) is { } invalid)
            return Task.FromResult(new HumanQuestionResult(ConversationCommandStatus.Invalid, null, invalid));
        return TransactAsync(async (tx, token) =>
        {
            await tx.ReadAsync("human", new HumanReadArguments(sessionId, null, runId, invocationId, relatedQuestionId), token).ConfigureAwait(false);
            // A retried invocation returns the question it already recorded.
            if (tx.All<HumanQuestionRow>().SingleOrDefault(row => row.SessionId == sessionId && row.RunId == runId
                && row.InvocationId == invocationId) is { } existing)
                return SessionRowCodec.ReadHumanRetry(existing, pluginId);
            // This check comes after the retry lookup, so a retried invocation still gets its
            // recorded question even if the session has since become unavailable.
            if (!Available(tx, sessionId))
                return new HumanQuestionResult(ConversationCommandStatus.Unavailable, null,
                    "The question's session is no longer available.");
            ConversationMessageRow? escalated = null;
            if (relatedQuestionId is Guid relatedId)
            {
                escalated = tx.Get<ConversationMessageRow>(relatedId);
                SessionRow? recipient = escalated is null ? null : tx.Get<SessionRow>(escalated.SenderId);
                // The related question and its sender's session row are passed together, and a
                // missing question arrives as null, so CanEscalateQuestion decides every case.
                if (!SessionRowCodec.CanEscalateQuestion(escalated, recipient, sessionId, now))
                    return new HumanQuestionResult(ConversationCommandStatus.Invalid, null,
                        "relatedQuestionId must identify an open question from this parent's worker to this parent.");
            }
            HumanQuestionRow row = SessionRowCodec.WriteHumanQuestion(
                sessionId, runId, invocationId, pluginId, normalized, relatedQuestionId, now);
            // The row is built with now as its time and inserted before the write, so the question
            // and the activity step are stored together.
            tx.Insert(row);
            // The escalated question's deadline is cleared in the same write as the new question.
            if (escalated is not null)
                escalated.Deadline = null;
            NextActivity(tx, sessionId);
            // No owners are passed to the write, so this command reports no queue change.
            await tx.WriteAsync("AskHuman", Array.Empty<Guid>(), token).ConfigureAwait(false);
            return new HumanQuestionResult(ConversationCommandStatus.Accepted, SessionRowCodec.ReadHumanQuestion(row));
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
        return TransactAsync(async (tx, token) =>
        {
            // The question is read by id only; session, run and invocation filters are left null.
            await tx.ReadAsync("human", new HumanReadArguments(null, questionId, null, null, null), token).ConfigureAwait(false);
            // Asking with another feature's plugin id fails the same way as an unknown question id.
            HumanQuestionRow row = tx.Get<HumanQuestionRow>(questionId) is { } found && found.PluginId == pluginId
                ? found : throw new KeyNotFoundException("The question does not belong to this feature.");
            // The owner is the session that asked the question, so its queue is the one that
            // changes.
            ConversationOwner owner = new(row.SessionId);
            // The owner's queue rows are read into the transaction before QueueView.Load uses
            // them.
            await tx.ReadAsync<QueueReadArguments>("queue", new([owner.Id]), token).ConfigureAwait(false);
            // The optional run id and related-question timeout are passed through, after the
            // checks above, to decide how the question closes and what is queued.
            HumanQuestionResult result = ResolveHumanQuestion(QueueView.Load(tx, owner), tx, row, owner, outcome, now,
                relatedQuestionTimeout, runningRunId, pluginId);
            // Passing the owner makes the write return that owner's queue, which QueueOf picks out
            // for the caller.
            SessionWriteResult written = await tx.WriteAsync("CloseHumanQuestion", [owner.Id], token).ConfigureAwait(false);
            return new StoredQueueChange<HumanQuestionResult>(owner, result, QueueOf(written, owner.Id));
        }, cancellationToken);
    }

    /// <summary>
    /// Claims every queued tool return for one run and turn, and drops those that cannot be
    /// claimed.
    /// </summary>
    public Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> ClaimToolReturnsAsync(
        ConversationOwner owner, Guid runId, string turnId, CancellationToken cancellationToken = default)
    {
        // All three arguments are checked before any transaction starts.
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(turnId);
        return QueueTransactionAsync<IReadOnlyList<StoredPromptClaim>>("ClaimToolReturns", owner, (tx, queue) =>
        {
            // The queued tool returns are copied to an array first, because the loop below removes
            // rows from queue.Pending.
            PromptQueueRow[] returns = queue.Pending.Where(row => row.State == PromptState.Queued &&
                IsToolReturnKind(queue.RequiredInput(row.PromptId).Kind)).ToArray();
            // Claims keep queue order, because returns is filtered from queue.Pending without
            // being sorted.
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
                // Each claim carries the input with its attachments, the invocation id matched by
                // the codec, and the run and turn it was claimed for.
                claims.Add(new(SessionRowCodec.ReadInput(input, queue.AttachmentsOf(input.Id)),
                    invocationId.Value, runId, turnId));
            }
            // The queue advances only when at least one tool return was examined, even when every
            // one was dropped.
            if (returns.Length != 0)
                queue.Advance();
            // An empty list is returned when nothing was queued or every row was dropped.
            return claims.AsReadOnly();
        }, cancellationToken);
    }
}
