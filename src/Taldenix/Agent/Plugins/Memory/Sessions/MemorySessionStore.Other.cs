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

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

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
}
