/*
 * Reads two kinds of stored state from SQLite: the resumable model context for one owner's
 * execution context, and the human questions raised by one plugin. Each method opens its own
 * database context and transaction, runs its queries without change tracking, decodes the rows,
 * and commits only after decoding, so every read in one call shares the same transaction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>Loads resumable context state including the response identities along its path.</summary>
    public async Task<StoredModelContext?> TryLoadContextAsync(Guid contextId, ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        // Owner and id are checked before any database work, so invalid input fails without
        // opening a connection.
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Filtering on the owner makes another owner's context look the same as a missing one:
        // both return null.
        var execution = await context.ExecutionContexts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == contextId && row.OwnerId == owner.Id, cancellationToken).ConfigureAwait(false);
        if (execution is null)
        {
            return null;
        }
        // SingleAsync throws if the owner has no session row, even though the execution context
        // itself was found.
        var currentContextId = await context.Sessions.Where(principal => principal.Id == owner.Id)
            .Select(principal => principal.CurrentContextId).SingleAsync(cancellationToken).ConfigureAwait(false);
        var checkpoint = await LatestCheckpointAsync(context, contextId, cancellationToken).ConfigureAwait(false);
        var nativeCheckpoint = await LatestNativeCheckpointAsync(context, contextId, cancellationToken).ConfigureAwait(false);
        // Both the latest checkpoint and the latest native checkpoint feed the decoding, but only
        // the current portable context is kept from the result.
        var decoded = await ReadExecutionContextAsync(context, execution, checkpoint, nativeCheckpoint, cancellationToken).ConfigureAwait(false);
        var responseRows = await PathResponsesAsync(context, owner, contextId, cancellationToken).ConfigureAwait(false);
        var stored = new StoredModelContext(
            SessionRowCodec.ReadContextSnapshot(execution, currentContextId),
            decoded.CurrentPortableContext,
            Array.AsReadOnly(responseRows.Select(entry => SessionRowCodec.Decode<ResponseExecutionIdentity>(entry.Response.Execution)).ToArray()));
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return stored;
    }

    public async Task<IReadOnlyList<HumanQuestionSnapshot>> ListHumanQuestionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Ordering by Id after the sequence number gives a stable order when two questions share a
        // sequence value.
        var rows = await context.HumanQuestions.AsNoTracking()
            .Where(row => row.PluginId == pluginId)
            .OrderBy(row => row.ProjectionCreatedSeq)
            .ThenBy(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var questions = rows.Select(DecodeHumanQuestion).ToArray();
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return questions;
    }
}
