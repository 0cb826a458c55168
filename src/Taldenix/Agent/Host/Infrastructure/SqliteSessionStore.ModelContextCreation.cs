/*
 * Reads a conversation's stored state from SQLite through short-lived EF Core contexts, each
 * opened inside its own transaction, so every lookup in a call shares one transaction. CreateAsync
 * resolves which execution context a conversation currently has selected, if any, and pairs it
 * with the selection revision. CreateModelContextAsync rebuilds one named context together with
 * its model responses and chat messages as ordered turns. Both rely on the shared checkpoint and
 * execution-context readers of this class.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredContextSelection> CreateAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        // The owner is validated before any database context is created.
        SessionRowCodec.ValidateOwner(owner);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Rows are read with AsNoTracking because nothing here is saved back.
        var row = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Conversation {owner.Id} does not exist.");

        StoredExecutionContext? context_;
        // A null CurrentContextId means no context is selected, and the returned selection then
        // carries a null context.
        if (row.CurrentContextId is { } id)
        {
            // SingleAsync throws when the selected id has no row for this owner, unlike the
            // session lookup above, which reports a missing conversation with its own message.
            var contextRow = await context.ExecutionContexts.AsNoTracking()
                .SingleAsync(
                    context => context.Id == id && context.OwnerId == owner.Id,
                    cancellationToken).ConfigureAwait(false);
            var checkpoint = await LatestCheckpointAsync(context, id, cancellationToken)
                .ConfigureAwait(false);
            var nativeCheckpoint = await LatestNativeCheckpointAsync(context, id, cancellationToken)
                .ConfigureAwait(false);
            context_ = await ReadExecutionContextAsync(
                context, contextRow, checkpoint, nativeCheckpoint, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            context_ = null;
        }

        // Committing ends the read transaction; an exception earlier disposes it uncommitted,
        // which rolls it back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredContextSelection(owner, row.ContextSelectionRevision, context_);
    }

    public async Task<StoredModelContext> CreateModelContextAsync(
        ConversationOwner owner,
        Guid contextId,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Filtering on OwnerId as well means a context id from another conversation is reported as
        // not found.
        var contextRow = await context.ExecutionContexts.AsNoTracking()
            .SingleOrDefaultAsync(
                context => context.Id == contextId && context.OwnerId == owner.Id,
                cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Context {contextId} does not exist for conversation {owner.Id}.");
        var checkpoint = await LatestCheckpointAsync(context, contextId, cancellationToken)
            .ConfigureAwait(false);
        var nativeCheckpoint = await LatestNativeCheckpointAsync(context, contextId, cancellationToken)
            .ConfigureAwait(false);
        var executionContext = await ReadExecutionContextAsync(
            context, contextRow, checkpoint, nativeCheckpoint, cancellationToken).ConfigureAwait(false);
        // Both lists are sorted by Ordinal, and each response keeps its materialization JSON
        // beside it for BuildContextTurns.
        var responses = await context.ModelResponses.AsNoTracking()
            .Where(row => row.ContextId == contextId)
            .OrderBy(row => row.Ordinal)
            .Select(row => new { row, materialization = row.ContextMaterializationJson })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var messages = await context.ChatMessages.AsNoTracking()
            .Where(row => row.ContextId == contextId)
            .OrderBy(row => row.Ordinal)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var turns = BuildContextTurns(responses, messages, nativeCheckpoint);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredModelContext(owner, executionContext, turns);
    }
}
