/*
 * Sends and expires conversation messages between session owners inside a session transaction, and
 * streams export rows. Sending first checks whether the command was already stored, then checks
 * any reply against its question. It then checks that both parties are available and may message
 * each other, and inserts the message. Finally it either answers the question or appends the
 * message to the recipient's communication input. Expiry loads conversation data as of the given
 * time, times out overdue open questions and writes the transaction. Export loading reads stored
 * pages of one row type and yields their converted rows.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ISessionHistoryClearing
{
    /// <summary>Stores a conversation message, answering a question or delivering it to the recipient.</summary>
    private static ConversationMessageResult SendConversationMessage(
        SessionTransaction tx,
        ConversationMessageRequest request,
        ConversationCommandSource source,
        string captured,
        string pluginId,
        DateTimeOffset now,
        TimeSpan? questionTimeout)
    {
        // A stored row with the same sender, run and invocation means this command was already
        // handled. Its recorded result is returned instead of inserting a second message.
        ConversationMessageRow? retry = tx.All<ConversationMessageRow>().SingleOrDefault(row =>
            row.SenderId == source.Owner.Id && row.RunId == source.RunId && row.InvocationId == source.InvocationId);
        if (retry is not null)
        {
            return SessionRowCodec.ReadConversationRetry(retry, captured, pluginId);
        }

        ConversationMessageRow? question = null;
        ConversationOwner recipient = request.Recipient;
        if (request.ReplyTo is Guid replyTo)
        {
            question = tx.Get<ConversationMessageRow>(replyTo);
            ConversationMessageResult? invalid = SessionRowCodec.ValidateQuestionReply(question, source, request);
            if (invalid is not null)
            {
                return invalid;
            }

            // A reply always goes to the question's sender, whatever recipient the request named.
            recipient = new ConversationOwner(question.SenderId);
            // Both sides are UTC ticks, so a deadline equal to now already counts as expired.
            if (question.Deadline <= now.UtcTicks)
            {
                // The timeout is recorded before the availability and permission checks, so an
                // expired question closes even if a party is unavailable.
                ResolveQuestion(tx, question, ConversationQuestionState.TimedOut, true);
                return new ConversationMessageResult(ConversationCommandStatus.Closed, SessionRowCodec.MessageSnapshot(question), "The question timed out.");
            }
        }

        if (!Available(tx, source.Owner.Id) || !Available(tx, recipient.Id))
        {
            return new ConversationMessageResult(ConversationCommandStatus.Unavailable, null, "The sender or recipient is unavailable.");
        }

        if (!MayMessage(tx, pluginId, source.Owner, recipient))
        {
            return new ConversationMessageResult(ConversationCommandStatus.Forbidden, null, "This conversation cannot address that recipient.");
        }

        ConversationMessageRow message = SessionRowCodec.WriteConversationMessage(pluginId, source, request, captured, now, questionTimeout);
        // The sender and recipient kinds come from the principal lookup in this transaction, not
        // from the request.
        message.SenderKind = Principal(tx, source.Owner).Kind;
        message.RecipientKind = Principal(tx, recipient).Kind;
        tx.Insert(message);
        // A reply resolves its question instead of notifying the recipient as a new message.
        if (question is not null)
        {
            AnswerQuestion(tx, question, message);
        }
        else
        {
            bool asksQuestion = request.Kind == ConversationMessageKind.Question;
            PeerMessageView peer = new(
                asksQuestion ? PeerMessageKind.Question : PeerMessageKind.Notification,
                source.Owner,
                Principal(tx, source.Owner).Title,
                request.Text,
                null);
            // The message id is also passed as the question id only when the message asks a
            // question, so that a later reply can name it.
            AppendCommunication(
                tx,
                recipient,
                message.Id,
                SessionRowCodec.FormatMessage(message),
                new InputOrigin(InputOriginKind.Communication, null, pluginId, message.Id, asksQuestion ? message.Id : null, source.Owner) { Peer = peer });
        }

        return new ConversationMessageResult(ConversationCommandStatus.Accepted, SessionRowCodec.MessageSnapshot(message), null);
    }

    /// <summary>Expires every pending question whose deadline has passed.</summary>
    private static async Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireConversationQuestionsAsync(SessionTransaction tx, DateTimeOffset now, CancellationToken token)
    {
        // Conversation rows are loaded as of now's ticks before filtering, so the in-memory rows
        // cover the questions due at that time.
        await tx.ReadAsync("conversation", new ConversationReadArguments(null, now.UtcTicks, [], null, null, null, []), token).ConfigureAwait(false);
        // The matches are copied into an array before any question is resolved, so the loop and
        // the returned snapshots use a fixed set.
        ConversationMessageRow[] questions = [.. tx.All<ConversationMessageRow>().Where(row =>
            row.QuestionState == ConversationQuestionState.Open && row.Deadline <= now.UtcTicks)];
        foreach (ConversationMessageRow question in questions)
        {
            ResolveQuestion(tx, question, ConversationQuestionState.TimedOut, true);
        }

        // The write names no specific ids.
        await tx.WriteAsync("ExpireConversationQuestions", Array.Empty<Guid>(), token).ConfigureAwait(false);
        return Array.AsReadOnly(questions.Select(SessionRowCodec.MessageSnapshot).ToArray());
    }

    private async IAsyncEnumerable<object> LoadExportCore(ExportResult export, List<(long HighWater, Type Type)> pages, Type type, [EnumeratorCancellation] CancellationToken token)
    {
        // Only pages recorded for the requested row type are read, in list order, each fetched by
        // its high-water mark.
        foreach ((long highWater, Type rowType) in pages.Where(item => item.Type == type))
        {
            ExportPage page = await ReadExportPageAsync(export.ExportId, highWater, token).ConfigureAwait(false);
            foreach (TranscriptRowDto row in page.Rows)
            {
                yield return SessionRowWire.FromDto(row);
            }
        }
    }
}
