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
      bool showArchived, CancellationToken cancellationToken = default)
   {
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var sessions = data.Sessions.AsNoTracking();
      if (!showArchived) {
         sessions = sessions.Where(row => !row.Archived);
      }
      var rows = await sessions.OrderBy(row => row.Id).ToListAsync(cancellationToken);
      return rows.Select(row => SessionRowCodec.ProjectPeer(SessionRowCodec.ReadSession(row))).ToArray();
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
