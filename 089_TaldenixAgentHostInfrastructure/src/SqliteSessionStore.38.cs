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
    public async Task<StoredToolProjection> ProjectToolResultAsync(Guid resultId,
        ToolProjectionDestination destination, ToolResultProjection projection,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateToolProjectionWrite(resultId, destination);
        // Validation and cancellation checks run before any database work, so invalid input never
        // opens a connection.
        cancellationToken.ThrowIfCancellationRequested();

        var target = JsonSerializer.Serialize(destination);
        var (payload, fingerprint) = ToolResultCodec.EncodeProjection(projection);

        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = await context.ToolResults.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == resultId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The original tool result does not exist.");
        // The context must belong to the same owner as the original result, so a result can never
        // be delivered into another conversation's context.
        var contextRow = await context.ExecutionContexts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == destination.ExecutionContextId
                && row.OwnerId == result.OriginId, cancellationToken).ConfigureAwait(false);
        if (contextRow is null)
        {
            throw new KeyNotFoundException("The destination context belongs to a different conversation or does not exist.");
        }
        SessionRowCodec.ValidateToolProjectionContext(contextRow, destination);

        // An exact retry of the same planned delivery returns the original immutable decision.
        var existing = await context.ToolProjections.AsNoTracking()
            .SingleOrDefaultAsync(row => row.ToolResultId == resultId
                && row.Destination == target
                && row.RetryFingerprint == fingerprint, cancellationToken).ConfigureAwait(false);
        // Committing the read-only transaction here returns the stored decision unchanged, so a
        // retry never creates a second row or a new sequence number.
        if (existing is not null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return SessionRowCodec.ReadToolProjection(existing);
        }

        // Sequences start at 0 for a result's first delivery: with no prior rows the max is null,
        // falls back to -1, and the new row gets 0; with rows 0..2 the next is 3. checked makes an
        // overflow throw instead of wrapping.
        var next = (await context.ToolProjections
            .Where(row => row.ToolResultId == resultId)
            .MaxAsync(row => (long?)row.Sequence, cancellationToken).ConfigureAwait(false)) ?? -1;
        var row = new ToolProjectionRow
        {
            Id = Guid.NewGuid(),
            ToolResultId = resultId,
            OwnerId = result.OriginId,
            ExecutionContextId = contextRow.Id,
            Sequence = checked(next + 1),
            Destination = target,
            Payload = payload,
            RetryFingerprint = fingerprint
        };
        context.ToolProjections.Add(row);
        // Media rows are added before the single SaveChanges call, so the projection and its media
        // are written together or not at all.
        context.ContextMedia.AddRange(SessionRowCodec.CaptureProjectionMedia(row, projection));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadToolProjection(row);
    }

    public async Task AddUsageAsync(ConversationOwner owner, Guid operationId,
        string requestId, LlmUsage usage, CancellationToken cancellationToken = default)
    {
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var operation = await context.UsageOperations.SingleOrDefaultAsync(
            row => row.ConversationId == owner.ConversationId && row.OperationId == operationId,
            cancellationToken).ConfigureAwait(false);
        if (operation is not null)
        {
            // A stored operation with the same key but a different owner or request id is a
            // conflict, not a retry, so it throws rather than counting usage twice or silently
            // dropping the new details.
            if (operation.Owner != SessionRowCodec.WriteOwner(owner) || operation.RequestId != requestId)
            {
                throw new InvalidOperationException(
                    "A usage operation identifier was reused with different settlement evidence.");
            }
            // Matching details mean a repeated report; the token counts already stored are kept
            // and the incoming usage is ignored.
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
