/*
 * Times out overdue open questions and clears worker rows for given sessions. Question expiry runs
 * in its own context and transaction, resolving each overdue row and then saving once, so all of
 * them commit together.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    private async Task ClearWorkersOfSessionsAsync(
        AgentDbContext data,
        IQueryable<Guid> sessionIds,
        CancellationToken cancellationToken)
    {
        // The id query is run into an array first, and the deletion then works on that fixed list
        // of ids.
        await this.DeleteWorkerRowsAsync(
                data,
                await sessionIds.ToArrayAsync(cancellationToken).ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);
    }

  /// <summary>Marks every open question whose deadline has passed as expired unanswered, in one
  /// transaction, and returns snapshots of the affected messages.</summary>
  public async Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireOverdueQuestionsAsync(
    DateTimeOffset now, CancellationToken cancellationToken = default)
  {
    await using var data = await this.contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
    await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

    // Deadlines are stored as UTC ticks, and the comparison is inclusive, so a deadline equal to
    // now counts as overdue.
    var conversation = await data.ConversationMessages
      .Where(row => row.QuestionState == ConversationQuestionState.Open && row.Deadline <= now.UtcTicks)
      .ToListAsync(cancellationToken)
      .ConfigureAwait(false);
    foreach (var row in conversation)
      await ResolveQuestionAsync(data, row, ConversationQuestionState.TimedOut, now, cancellationToken, true).ConfigureAwait(false);

    // If anything fails before the commit, the transaction is disposed uncommitted and no question
    // is expired.
    await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    // Snapshots come from the same tracked rows after they were resolved.
    return Array.AsReadOnly(conversation.Select(SessionRowCodec.MessageSnapshot).ToArray());
  }
}
