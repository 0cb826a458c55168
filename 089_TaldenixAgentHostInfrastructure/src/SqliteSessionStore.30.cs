using System.Linq.Expressions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Lists the sessions that can take part in conversations, ordered by project and session
    /// position. Archived sessions and sessions of archived projects are left out unless
    /// <paramref name="showArchived"/> is set. Each peer reports whether it is idle and whether
    /// it has a question still waiting for a reply.
    /// </summary>
    public async Task<IReadOnlyList<StoredConversationPeer>> ListConversationPeersAsync(
        bool showArchived, CancellationToken cancellationToken)
    {
        // Each call opens and disposes its own context, so no tracked state is shared between
        // calls.
        await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The ordering ends in project.Id and session.Id so peers that share a Position still come
        // back in a stable order. Subagent sessions are always excluded, even when showArchived is
        // set.
        return await (from session in db.Sessions.AsNoTracking()
                      join project in db.Projects.AsNoTracking() on session.ProjectId equals project.Id
                      where session.Kind != ConversationKind.Worker &&
                            (showArchived || (!session.Archived && !project.Archived))
                      orderby project.Position, project.Id, session.Position, session.Id
                      select new StoredConversationPeer(
                          session.Id,
                          session.ProjectId,
                          session.Title,
                          session.Focus,
                          session.Archived || project.Archived,
                          session.Status == SessionStatus.Idle,
                          db.ConversationMessages.Any(row =>
                              row.SenderId == session.Id && row.WaitForReply &&
                              row.QuestionState == ConversationQuestionState.Open)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Earliest deadline among questions still pending, or null when none is pending.
    /// </summary>
    public async Task<DateTimeOffset?> OldestPendingDeadlineAsync(CancellationToken cancellationToken)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // MinAsync over a nullable Deadline yields null when no pending row exists, rather than
        // throwing on an empty sequence.
        var earliest = await db.ConversationMessages
            .Where(row => row.QuestionState == ConversationQuestionState.Open)
            .MinAsync(row => row.Deadline, cancellationToken)
            .ConfigureAwait(false);
        // Deadline is stored as UTC ticks, so it is rebuilt with a zero offset. A stored value of
        // 600000000 ticks comes back as 00:01:00 on 1 January of year 1, UTC.
        return earliest is { } ticks ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;
    }
}
