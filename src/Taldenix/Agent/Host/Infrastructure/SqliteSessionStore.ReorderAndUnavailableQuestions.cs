/*
 * Moves a session to a new position among its project's unarchived sessions, and closes open
 * questions for a conversation owner who is no longer available. The reorder reads the session's
 * project, checks that project is unarchived, loads the roster, hands it to Reorder, then commits
 * the order, all inside one transaction. Question resolution loads matching open messages and
 * resolves each one by direction.
 */
using System.Linq.Expressions;
using Taldenix.Agent.Host.Core.Storage;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<RosterReorderResult> ReorderSessionAsync(
        Guid sessionId,
        int position,
        CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Casting to Guid? makes a missing session yield null instead of Guid.Empty, so it can be
        // told apart from a real project.
        var projectId = await data.Sessions
            .Where(row => row.Id == sessionId)
            .Select(row => (Guid?)row.ProjectId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (projectId is not { } scope)
        {
            return RosterReorderResult.NotFound;
        }

        // A session whose project is archived is reported as not found, just like a missing
        // session.
        var projectAvailable = await data.Projects
            .AnyAsync(row => row.Id == scope && !row.Archived, cancellationToken)
            .ConfigureAwait(false);
        if (!projectAvailable)
        {
            return RosterReorderResult.NotFound;
        }

        // Sorting by Id after Position keeps the order stable when positions tie. Archived
        // sessions are excluded, so Find returns null when the target itself is archived, and that
        // null is passed to Reorder.
        var rows = await data.Sessions
            .Where(row => row.ProjectId == scope && !row.Archived)
            .OrderBy(row => row.Position)
            .ThenBy(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var result = Reorder(data, rows, rows.Find(row => row.Id == sessionId), position);
        await CommitOrderAsync(data, transaction, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private static async Task ResolveUnavailableQuestionsAsync(
        AgentDbContext data,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        var rows = await data.ConversationMessages
            .Where(row =>
                row.QuestionState ==
                    ConversationQuestionState.Open &&
                (row.SenderId == owner.Id || row.RecipientId == owner.Id))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in rows)
        {
            // If the owner asked the question, it becomes Cancelled with no outcome delivered. If
            // it was asked of the owner, it becomes RecipientUnavailable and the outcome is
            // delivered.
            var fromOwner = row.SenderId == owner.Id;
            await ResolveQuestionAsync(
                data,
                row,
                fromOwner
                    ? ConversationQuestionState.Cancelled
                    : ConversationQuestionState.RecipientUnavailable,
                DateTimeOffset.UtcNow,
                cancellationToken,
                deliverOutcome: !fromOwner).ConfigureAwait(false);
        }
    }
}
