/*
 * Stores agent sessions and peer conversation messages in SQLite through EF Core, creating a fresh
 * context for each call. The public conversation methods shown each validate input, open a
 * transaction, read or change message rows, save through SaveContextChangesAsync and then commit;
 * early rejections return before any commit. A question leaves the Open state only through
 * ResolveQuestionAsync or AnswerQuestionAsync, and the outcome goes into the asker's input queue
 * through AppendToolReturnAsync, which also raises that conversation's ActivitySequence. The
 * recursive SQL constants walk the history_nodes parent chain and use Anchor links to skip ahead
 * in steps of 256 positions.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;
using System.Data;
using System.Text.Json;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Factory for short-lived contexts: each method creates its own context and disposes it when
    /// the method ends, so no tracked state is carried between calls.
    /// </summary>
    private readonly IDbContextFactory<AgentDbContext> contexts;
    private readonly ILogger logger;
    private readonly ContextDeltaStore deltas;
    private readonly SessionSchema schema;
    /// <summary>
    /// SeekQuery writes the same 256 into its SQL, so the two values must be changed together.
    /// </summary>
    internal const int AnchorInterval = 256;

    /// <summary>
    /// Starts at node {0} and climbs ParentId links, stopping after {1} nodes or at the first node
    /// below position {2}. Steps counts the start node as 1, so {1} = 3 yields the start node and
    /// at most two ancestors. Rows come back oldest first.
    /// </summary>
    const string WalkQuery = """
                WITH RECURSIVE walk(Id, ParentId, Steps) AS (
                    SELECT Id, ParentId, 1 FROM history_nodes WHERE Id = {0} AND Position >= {2}
                    UNION ALL
                    SELECT n.Id, n.ParentId, w.Steps + 1 FROM history_nodes n JOIN walk w ON n.Id = w.ParentId
                    WHERE w.Steps < {1} AND n.Position >= {2})
                SELECT n.* FROM walk w JOIN history_nodes n ON n.Id = w.Id ORDER BY n.Position
                """;
    /// <summary>
    /// Walks back from node {0} to the node at position {1}. At each step it follows Anchor when
    /// the multiple of 256 at or below Position - 1 is still at or above the target, and otherwise
    /// steps to ParentId. For example, at Position 1000 with target 300, (999 / 256) * 256 = 768 ≥
    /// 300, so Anchor is taken. The walk stops once Position is no longer above the target, and
    /// only a row exactly at the target is returned.
    /// </summary>
    const string SeekQuery = """
                WITH RECURSIVE seek(Id, ParentId, Anchor, Position) AS (
                    SELECT Id, ParentId, Anchor, Position FROM history_nodes WHERE Id = {0}
                    UNION ALL
                    SELECT n.Id, n.ParentId, n.Anchor, n.Position FROM history_nodes n JOIN seek s
                      ON n.Id = CASE WHEN ((s.Position - 1) / 256) * 256 >= {1} THEN s.Anchor ELSE s.ParentId END
                    WHERE s.Position > {1})
                SELECT n.* FROM seek s JOIN history_nodes n ON n.Id = s.Id WHERE s.Position = {1}
                """;
    /// <summary>
    /// Collects $head and then each ancestor that no session, checkpoint, native checkpoint or fork
    /// boundary names as its head, and that has no child other than the node just collected. A
    /// parent that heads a fork boundary is still collected when that collected child carries the
    /// boundary's id. The walk ends at the first node that fails these tests. Ids are returned
    /// child first, by descending Position.
    /// </summary>
    const string UnreachedQuery = """
                WITH RECURSIVE doomed(Id, ParentId) AS (
                    SELECT n.Id, n.ParentId FROM history_nodes n WHERE n.Id = $head
                        AND NOT EXISTS (SELECT 1 FROM sessions o WHERE o.HeadNodeId = n.Id)
                        AND NOT EXISTS (SELECT 1 FROM context_checkpoints k WHERE k.HeadNodeId = n.Id)
                        AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints k WHERE k.HeadNodeId = n.Id)
                        AND NOT EXISTS (SELECT 1 FROM fork_boundaries b WHERE b.HeadNodeId = n.Id)
                        AND NOT EXISTS (SELECT 1 FROM history_nodes c WHERE c.ParentId = n.Id)
                    UNION ALL
                    SELECT p.Id, p.ParentId FROM history_nodes p JOIN doomed d ON p.Id = d.ParentId
                    WHERE NOT EXISTS (SELECT 1 FROM sessions o WHERE o.HeadNodeId = p.Id)
                        AND NOT EXISTS (SELECT 1 FROM context_checkpoints k WHERE k.HeadNodeId = p.Id)
                        AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints k WHERE k.HeadNodeId = p.Id)
                        AND NOT EXISTS (SELECT 1 FROM fork_boundaries b WHERE b.HeadNodeId = p.Id
                            AND NOT EXISTS (SELECT 1 FROM history_nodes u WHERE u.BoundaryId = b.Id AND u.Id = d.Id))
                        AND NOT EXISTS (SELECT 1 FROM history_nodes c WHERE c.ParentId = p.Id AND c.Id <> d.Id))
                SELECT d.Id FROM doomed d JOIN history_nodes n ON n.Id = d.Id ORDER BY n.Position DESC;
                """;
    /// <summary>
    /// Returns the union of two sets. The first is preview records linked to nodes on session {0}'s
    /// head chain at or above position {1}, when the record has a source or snapshot path. The
    /// second is preview records linked to turns of background worker {0}. UNION removes duplicate
    /// rows.
    /// </summary>
    const string GrantQuery = """
                WITH RECURSIVE path(Id, ParentId) AS (
                    SELECT n.Id, n.ParentId FROM history_nodes n
                    JOIN sessions o ON o.HeadNodeId = n.Id AND o.Id = {0}
                    WHERE n.Position >= {1}
                    UNION ALL
                    SELECT n.Id, n.ParentId FROM history_nodes n JOIN path p ON n.Id = p.ParentId
                    WHERE n.Position >= {1})
                SELECT r.Id, r.SourcePath, r.SnapshotPath FROM path
                    JOIN history_preview_links l ON l.NodeId = path.Id
                    JOIN preview_records r ON r.Id = l.PreviewId
                    WHERE r.SourcePath IS NOT NULL OR r.SnapshotPath IS NOT NULL
                UNION
                SELECT r.Id, r.SourcePath, r.SnapshotPath FROM worker_turn_preview_links w
                    JOIN background_worker_turns t ON t.ResponseId = w.ResponseId AND t.WorkerId = {0}
                    JOIN preview_records r ON r.Id = w.PreviewId
                """;
    const string RefusedDiagnostic = "The runtime refused this prompt. It is not sent again.";
    const string RunEndedDiagnostic = "The run this tool return was meant for has ended. It is not sent.";
    const string UncertainDiagnostic = "This prompt may not have been sent. It is not sent again.";
    /// <summary>
    /// Follows Anchor links from node {0} until a node has no anchor, and returns every node on
    /// that chain in no stated order.
    /// </summary>
    const string AnchorChainQuery = """
                WITH RECURSIVE chain(Id, Anchor) AS (
                    SELECT Id, Anchor FROM history_nodes WHERE Id = {0}
                    UNION ALL
                    SELECT n.Id, n.Anchor FROM history_nodes n JOIN chain c ON n.Id = c.Anchor)
                SELECT n.* FROM chain c JOIN history_nodes n ON n.Id = c.Id
                """;
    private const int FilterBatch = 256;

    /// <summary>
    /// Raises the owner's ActivitySequence on the tracked row and returns the new value. The change
    /// is written only when the caller saves.
    /// </summary>
    private static async Task<long> NextActivityAsync(
        AgentDbContext data, ConversationOwner owner, CancellationToken cancellationToken)
    {
        var row = await OwnerRowAsync(data, owner, "The conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        // checked makes an overflow throw OverflowException instead of wrapping to a negative
        // sequence.
        row.ActivitySequence = checked(row.ActivitySequence + 1);
        return row.ActivitySequence;
    }

    /// <summary>
    /// Returns attention evidence keyed by session id for every session with ActivitySequence above
    /// 0. The hidden plugin ids are passed into AttentionQuery.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, SessionAttentionEvidence>> ReadSessionAttentionAsync(
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hiddenPluginIds);
        // Copies the set into an array so the query receives a plain array of ids.
        string[] hidden = hiddenPluginIds.ToArray();
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The query runs inside the read transaction from BeginReadAsync, and the empty commit
        // only ends that transaction.
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var rows = await AttentionQuery(data, data.Sessions.AsNoTracking()
            .Where(row => row.ActivitySequence > 0)
            , hidden)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(row => row.Id, row => new SessionAttentionEvidence(row.Sequence, row.OpenQuestion));
    }

    /// <summary>
    /// Single-session form of the read above. It applies no ActivitySequence filter, and
    /// SingleAsync throws InvalidOperationException when no session has the id.
    /// </summary>
    public async Task<SessionAttentionEvidence> ReadSessionAttentionAsync(
        Guid sessionId,
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hiddenPluginIds);
        string[] hidden = hiddenPluginIds.ToArray();
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var row = await AttentionQuery(data, data.Sessions.AsNoTracking()
            .Where(row => row.Id == sessionId), hidden)
            .SingleAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new SessionAttentionEvidence(row.Sequence, row.OpenQuestion);
    }

    /// <summary>Stores one conversation message in the same transaction as an answer or calling turn.</summary>
    public async Task<ConversationMessageResult> AcceptConversationMessageAsync(
        string pluginId,
        ConversationCommandSource source,
        ConversationMessageRequest request,
        DateTimeOffset now,
        TimeSpan? questionTimeout,
        CancellationToken cancellationToken = default)
    {
        // Rejected requests return the codec's result before any database work.
        if (SessionRowCodec.ValidateConversationRequest(pluginId, source, request, questionTimeout) is { } escalation)
        {
            return escalation;
        }
        // The serialized request is kept so a retried call can be compared against what the first
        // call stored.
        string captured = JsonSerializer.Serialize(request);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Sender, run and invocation together identify one send. When a row already has them, the
        // call is treated as a retry and answered from that row. The transaction is disposed
        // without commit, so nothing is written.
        var retry = await data.ConversationMessages.SingleOrDefaultAsync(
                row => row.SenderId == source.Owner.Id && row.RunId == source.RunId
                    && row.InvocationId == source.InvocationId, cancellationToken).ConfigureAwait(false);
        if (retry is not null)
        {
            return SessionRowCodec.ReadConversationRetry(retry, captured, pluginId);
        }
        ConversationMessageRow? question = null;
        ConversationOwner recipient = request.Recipient;
        // A reply is always routed to the original asker, whatever Recipient the request names.
        if (request.ReplyTo is { } questionId)
        {
            question = await data.ConversationMessages.SingleOrDefaultAsync(row => row.Id == questionId,
                cancellationToken).ConfigureAwait(false);
            if (SessionRowCodec.ValidateQuestionReply(question, source, request) is { } reply)
            {
                return reply;
            }
            recipient = new ConversationOwner(question!.SenderId);
            // Deadline holds UTC ticks. When a reply arrives after the deadline, the question is
            // still closed as TimedOut and that change is committed, but the reply itself is not
            // stored.
            if (question.Deadline <= now.UtcTicks)
            {
                await ResolveQuestionAsync(data, question, ConversationQuestionState.TimedOut, now, cancellationToken).ConfigureAwait(false);
                await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new ConversationMessageResult(ConversationCommandStatus.Closed,
                    SessionRowCodec.MessageSnapshot(question!), "The question timed out.");
            }
        }
        // Both ends must be available. Returning here drops the transaction uncommitted, including
        // no write at all.
        if (!(await ConversationAvailableAsync(data, source.Owner, cancellationToken).ConfigureAwait(false))
            || !(await ConversationAvailableAsync(data, recipient, cancellationToken).ConfigureAwait(false)))
        {
            return new ConversationMessageResult(ConversationCommandStatus.Unavailable, null, "The sender or recipient is unavailable.");
        }
        // The plugin must be allowed to address the recipient from this sender.
        if (!await MayMessageAsync(data, pluginId, source.Owner, recipient, cancellationToken).ConfigureAwait(false))
        {
            return new ConversationMessageResult(ConversationCommandStatus.Forbidden, null, "This conversation cannot address that recipient.");
        }
        var message = SessionRowCodec.WriteConversationMessage(pluginId, source, request, captured, now, questionTimeout);
        // Each sender and recipient kind is copied from its session row. SingleAsync throws if
        // either session row is missing.
        message.SenderKind = await data.Sessions.Where(row => row.Id == source.Owner.Id).Select(row => row.Kind).SingleAsync(cancellationToken).ConfigureAwait(false);
        message.RecipientKind = await data.Sessions.Where(row => row.Id == recipient.Id).Select(row => row.Kind).SingleAsync(cancellationToken).ConfigureAwait(false);
        var messageId = message.Id;
        data.ConversationMessages.Add(message);
        // A reply settles the asker's open question. Any other message is delivered as new peer
        // input to the recipient.
        if (question is not null)
        {
            await AnswerQuestionAsync(data, question, message, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The message id is used both as the queued input id and as the message reference. It
            // is passed as the question id only when the message is a question.
            PeerMessageKind kind = request.Kind == ConversationMessageKind.Question
                ? PeerMessageKind.Question : PeerMessageKind.Notification;
            var peer = new PeerMessageView(kind, source.Owner,
                await TitleAsync(data, source.Owner, cancellationToken).ConfigureAwait(false), request.Text);
            await AppendPeerInputAsync(data, recipient, messageId, SessionRowCodec.FormatMessage(message), pluginId,
                messageId, request.Kind == ConversationMessageKind.Question ? messageId : null, source.Owner,
                peer, cancellationToken).ConfigureAwait(false);
        }
        // The message row, the question state change and the queued input are saved and committed
        // together in one transaction.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new ConversationMessageResult(ConversationCommandStatus.Accepted, SessionRowCodec.MessageSnapshot(message), null);
    }

    /// <summary>
    /// Plain lookup without a transaction. It returns null when no message has the id.
    /// </summary>
    public async Task<ConversationMessageSnapshot?> ReadConversationMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(messageId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await data.ConversationMessages.AsNoTracking().SingleOrDefaultAsync(row => row.Id == messageId,
            cancellationToken).ConfigureAwait(false);
        return row is null ? null : SessionRowCodec.MessageSnapshot(row);
    }

    /// <summary>
    /// Checks every argument first. ValidateQuestionCancellation then checks the question against
    /// the plugin, the source and expectedRevision, and any failure returns without commit.
    /// </summary>
    public async Task<ConversationMessageResult> CancelConversationQuestionAsync(string pluginId,
        ConversationCommandSource source, Guid questionId, long expectedRevision, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(source);
        SessionRowCodec.ValidateOwner(source.Owner);
        SessionRowCodec.ValidateId(source.RunId);
        ArgumentException.ThrowIfNullOrWhiteSpace(source.InvocationId);
        SessionRowCodec.ValidateId(questionId);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var question = await data.ConversationMessages.SingleOrDefaultAsync(row => row.Id == questionId, cancellationToken).ConfigureAwait(false);
        if (SessionRowCodec.ValidateQuestionCancellation(question, pluginId, source, expectedRevision) is { } failure)
        {
            return failure;
        }
        // The cancellation outcome is queued for the asker as well as recorded on the question.
        await ResolveQuestionAsync(data, question!, ConversationQuestionState.Cancelled, now, cancellationToken).ConfigureAwait(false);
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new ConversationMessageResult(ConversationCommandStatus.Accepted, SessionRowCodec.MessageSnapshot(question!), null);
    }

    /// <summary>
    /// Finds the earliest deadline among open questions, skipping deadlines of 0. Ascending order
    /// plus FirstOrDefault yields the smallest value.
    /// </summary>
    public async Task<DateTimeOffset?> ReadConversationQuestionDeadlineAsync(CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        var deadline = await data.ConversationMessages.AsNoTracking()
            .Where(row => row.Kind == ConversationMessageKind.Question && row.QuestionState == ConversationQuestionState.Open)
            .Where(row => row.Deadline > 0)
            .Select(row => row.Deadline).OrderBy(row => row)
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Returns null when no open question has a deadline. Otherwise the UTC ticks are turned
        // back into a DateTimeOffset at offset zero.
        return deadline is null or 0 ? null : new DateTimeOffset(deadline.Value, TimeSpan.Zero);
    }

    /// <summary>
    /// Times out every open question whose deadline is at or before now. Ordering by Created and
    /// then Id gives a fixed order in which the outcomes are queued.
    /// </summary>
    public async Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireConversationQuestionsAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var expired = await data.ConversationMessages
            .Where(row => row.Kind == ConversationMessageKind.Question
                && row.QuestionState == ConversationQuestionState.Open && row.Deadline <= now.UtcTicks)
            .OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var question in expired)
        {
            await ResolveQuestionAsync(data, question, ConversationQuestionState.TimedOut, now, cancellationToken).ConfigureAwait(false);
        }
        // Saving is skipped when nothing expired, but the commit still runs to close the
        // transaction.
        if (expired.Count > 0)
        {
            await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The snapshots are taken after resolution, so they show the TimedOut state.
        return Array.AsReadOnly(expired.Select(SessionRowCodec.MessageSnapshot).ToArray());
    }

    /// <summary>
    /// Lists questions of every state that the owner either sent or received, oldest first, without
    /// a transaction.
    /// </summary>
    public async Task<IReadOnlyList<ConversationMessageSnapshot>> ReadConversationQuestionsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await data.ConversationMessages.AsNoTracking()
            .Where(row => row.Kind == ConversationMessageKind.Question
                && (row.SenderId == owner.Id || row.RecipientId == owner.Id))
            .OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        return Array.AsReadOnly(rows.Select(SessionRowCodec.MessageSnapshot).ToArray());
    }

    /// <summary>
    /// Only an Open question changes, so a repeat call is a no-op and the first resolved state
    /// stays. With deliverOutcome false only the state changes. Otherwise the outcome is queued to
    /// the asker under a new id.
    /// </summary>
    private static async Task ResolveQuestionAsync(AgentDbContext data, ConversationMessageRow question,
        ConversationQuestionState state, DateTimeOffset now, CancellationToken cancellationToken,
        bool deliverOutcome = true)
    {
        if (question.QuestionState != ConversationQuestionState.Open)
        {
            return;
        }
        SessionRowCodec.SetQuestionState(question, state);
        if (!deliverOutcome)
        {
            return;
        }
        question.OutcomeInputId = await AppendToolReturnAsync(data, question, Guid.NewGuid(),
            ToolReturns.FormatPeerOutcome(question.Id, question.InvocationId, question.Text, state),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the question Answered and queues the reply text to the asker. The reply's id is used
    /// as the delivery id, so the queued input and the reply message share an id.
    /// </summary>
    private static async Task AnswerQuestionAsync(AgentDbContext data, ConversationMessageRow question,
        ConversationMessageRow reply, CancellationToken cancellationToken)
    {
        SessionRowCodec.SetQuestionState(question, ConversationQuestionState.Answered);
        question.OutcomeInputId = await AppendToolReturnAsync(data, question, reply.Id,
            ToolReturns.FormatPeerReply(question.Id, question.InvocationId, question.Text,
                new ConversationOwner(reply.SenderId), reply.Text),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues text for the question's sender and returns the delivery id. It returns null and
    /// queues nothing when the sender is unavailable, which leaves OutcomeInputId null.
    /// </summary>
    private static async Task<Guid?> AppendToolReturnAsync(AgentDbContext data, ConversationMessageRow question,
        Guid deliveryId, string text, CancellationToken cancellationToken)
    {
        var sender = new ConversationOwner(question.SenderId);
        if (!await ConversationAvailableAsync(data, sender, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }
        var queueOwner = await QueueOwnerAsync(data, sender, cancellationToken).ConfigureAwait(false);
        // The origin records the creator plugin, the question id and the question's recipient as
        // counterpart, and InvocationId ties the return to the asking tool call.
        var delivery = AppendQueuedInput(data, queueOwner, deliveryId, text,
            new InputOrigin(InputOriginKind.Communication, null, question.CreatorPluginId, null, question.Id,
                new ConversationOwner(question.RecipientId)) { InvocationId = question.InvocationId }, null);
        // The activity sequence is raised on the sender's own conversation, not on the queue owner
        // that holds the input.
        delivery.ActivitySequence = await NextActivityAsync(data, sender, cancellationToken).ConfigureAwait(false);
        return deliveryId;
    }

    /// <summary>
    /// Queues a peer message into the recipient's queue owner with a Communication origin that
    /// carries the peer view. The activity sequence is then raised on the recipient's conversation.
    /// </summary>
    private static async Task AppendPeerInputAsync(AgentDbContext data, ConversationOwner recipient, Guid inputId,
        string text, string pluginId, Guid messageId, Guid? questionId, ConversationOwner sender,
        PeerMessageView peer, CancellationToken cancellationToken)
    {
        var queueOwner = await QueueOwnerAsync(data, recipient, cancellationToken).ConfigureAwait(false);
        var delivery = AppendQueuedInput(data, queueOwner, inputId, text,
            new InputOrigin(InputOriginKind.Communication, null, pluginId, messageId, questionId, sender) { Peer = peer }, null);
        delivery.ActivitySequence = await NextActivityAsync(data, recipient, cancellationToken).ConfigureAwait(false);
    }
}
