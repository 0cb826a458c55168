/*
 * Stores two kinds of records in SQLite through Entity Framework Core: a projection of an already
 * recorded tool result, and token usage for one operation in a conversation. Each method opens its
 * own context from contexts, works inside its own transaction and commits only after
 * SaveChangesAsync succeeds. A projection is written only when its tool result row exists. Usage
 * recording is idempotent per conversation and operation identifier, and a reused identifier with
 * different owner or request evidence is rejected.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// SQLite-backed implementation of the host's authoritative session store.
/// </summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredToolProjection> ProjectToolResultAsync(
        Guid resultId,
        ToolProjectionDestination destination,
        ToolResultProjection projection,
        CancellationToken cancellationToken = default)
    {
        // Only Wire and Csv are accepted; any other value, including an undefined enum value,
        // fails before a context is opened.
        if (destination is not (ToolProjectionDestination.Wire or ToolProjectionDestination.Csv))
        {
            throw new ArgumentOutOfRangeException(nameof(destination));
        }

        SessionRowCodec.ValidateId(resultId);
        ArgumentNullException.ThrowIfNull(projection);
        cancellationToken.ThrowIfCancellationRequested();

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The existence check runs inside the transaction, before the insert, and is untracked
        // because the row is only probed.
        if (await data.ToolResults
            .AsNoTracking()
            .AnyAsync(row => row.Id == resultId, cancellationToken)
            .ConfigureAwait(false) == false)
        {
            throw new KeyNotFoundException("The recorded tool result does not exist.");
        }

        // A hash supplied by the caller is copied into an array; otherwise it is computed from the
        // content.
        byte[] hash = projection.Hash?.ToArray() ??
            ToolProjectionCodec.ComputeHash(projection.Content);
        // Each call adds a row with a fresh Id, and Sequence is always 0 on this path.
        ToolProjectionRow projectionRow = new()
        {
            Id = Guid.NewGuid(),
            ToolResultId = resultId,
            Sequence = 0,
            Destination = destination,
            Disposition = projection.Disposition,
            Content = ToolProjectionCodec.Encode(projection.Content),
            Hash = hash,
            Provenance = projection.Provenance?.ToArray() ??
                ToolProjectionCodec.AppendProvenance([], projection.Disposition, null)
        };
        data.ToolProjections.Add(projectionRow);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The result is read from the in-memory row that was just saved.
        return SessionRowCodec.ReadToolProjection(projectionRow);
    }

    public async Task AddUsageAsync(ConversationOwner owner, Guid operationId,
        string requestId, LlmUsage usage, CancellationToken cancellationToken = default)
    {
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Operations are keyed by conversation and operation identifier together.
        var operation = await context.UsageOperations.SingleOrDefaultAsync(
            row => row.ConversationId == owner.ConversationId && row.OperationId == operationId,
            cancellationToken).ConfigureAwait(false);
        if (operation is not null)
        {
            // Only the owner and request id are compared, so a replay with the same evidence but
            // different token counts keeps the stored counts.
            if (operation.Owner != SessionRowCodec.WriteOwner(owner) || operation.RequestId != requestId)
            {
                throw new InvalidOperationException(
                    "A usage operation identifier was reused with different settlement evidence.");
            }
            // A matching replay writes nothing and returns.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        context.UsageOperations.Add(new UsageOperationRow
        {
            ConversationId = owner.ConversationId,
            OperationId = operationId,
            Owner = SessionRowCodec.WriteOwner(owner),
            RequestId = requestId,
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens
        });
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
