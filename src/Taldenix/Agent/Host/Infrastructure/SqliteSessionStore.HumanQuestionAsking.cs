/*
 * Records a plugin's question for a human inside a single database transaction. The payload is
 * normalized and checked before any database work. A question already stored for the same session,
 * run and invocation id is returned instead of adding a new one. Otherwise the session must still
 * be schedulable, and an optional related question must pass the escalation check. Escalating
 * clears that related message's deadline, and NextActivityAsync runs for the session's owner
 * before the changes are saved and committed.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The EF Core + SQLite <see cref="ISessionStore"/>.</summary>
public sealed partial class SqliteSessionStore :
    ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<HumanQuestionResult> AskHumanAsync(
        Guid sessionId, Guid runId, string invocationId, string pluginId, JsonElement payload,
        Guid? relatedQuestionId, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        string normalizedPayload = SessionRowCodec.CaptureHumanQuestion(
            sessionId, runId, invocationId, pluginId, payload, relatedQuestionId);
        // Validation runs on the normalized text, so an invalid payload returns before a context
        // or transaction is opened.
        string? error = SessionRowCodec.HumanQuestionPayloadError(normalizedPayload);
        if (error is not null)
        {
            return new HumanQuestionResult(
                ConversationCommandStatus.Invalid, null, error);
        }

        await using AgentDbContext db = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(
            cancellationToken).ConfigureAwait(false);

        // SingleOrDefaultAsync throws if two rows share this session, run and invocation key, so
        // the lookup expects at most one.
        HumanQuestionRow? existing = await db.HumanQuestions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.SessionId == sessionId && row.RunId == runId
                    && row.InvocationId == invocationId, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // A retried invocation returns the question it already recorded.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            return SessionRowCodec.ReadHumanRetry(existing, pluginId);
        }

        SessionRow? session = await db.Sessions.SingleOrDefaultAsync(
            row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        // These early returns never commit, so disposing the transaction at the end of the method
        // rolls it back and nothing is written.
        if (session is null
            || !await CanScheduleAsync(db, session, cancellationToken).ConfigureAwait(false))
        {
            return new HumanQuestionResult(
                ConversationCommandStatus.Unavailable, null,
                "The question's session is no longer available.");
        }

        ConversationMessageRow? escalated = null;
        if (relatedQuestionId is Guid relatedId)
        {
            escalated = await db.ConversationMessages.SingleOrDefaultAsync(
                row => row.Id == relatedId, cancellationToken).ConfigureAwait(false);
            // The recipient is the session that sent the related message, and it is read untracked
            // because it is only checked. When the message is missing, the recipient is null and
            // CanEscalateQuestion receives both nulls.
            SessionRow? recipient = escalated is null ? null
                : await db.Sessions.AsNoTracking().SingleOrDefaultAsync(
                    row => row.Id == escalated.SenderId, cancellationToken).ConfigureAwait(false);
            if (!SessionRowCodec.CanEscalateQuestion(escalated, recipient, sessionId, now))
            {
                return new HumanQuestionResult(
                    ConversationCommandStatus.Invalid, null,
                    "relatedQuestionId must identify an open question from this parent's worker to this parent.");
            }
        }

        HumanQuestionRow row = SessionRowCodec.WriteHumanQuestion(
            sessionId, runId, invocationId, pluginId, normalizedPayload, relatedQuestionId, now);
        db.HumanQuestions.Add(row);
        if (escalated is not null)
        {
            // The related message was loaded with tracking, so clearing its deadline is saved by
            // the same SaveChangesAsync as the new row.
            escalated.Deadline = null;
        }
        await NextActivityAsync(db, new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Saving comes before the commit, so the new row and the cleared deadline are committed
        // together.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new HumanQuestionResult(
            ConversationCommandStatus.Accepted, SessionRowCodec.ReadHumanQuestion(row));
    }
}
