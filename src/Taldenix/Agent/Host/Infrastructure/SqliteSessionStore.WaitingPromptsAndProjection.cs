/*
 * Backs part of a SQLite session store: it lists an owner's queued prompts with their attachment
 * previews, and records that a tool result has been projected into an artifact. Each method opens
 * its own context and database transaction, and commits only after every read or write it needs
 * has succeeded. Projection moves a projection row from Projecting to Projected and a tool result
 * row to Projected, around the artifact commit.
 */
using System.Collections.Immutable;
using System.Linq;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<IReadOnlyList<WaitingPrompt>> GetWaitingPromptsAsync(ConversationOwner owner, CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Runs inside the transaction before the queue read, so that read shares the same
        // transaction.
        await QueueOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // Keeps only this owner's Queued entries whose delivery is a Prompt, in delivery sequence
        // order; attachment presence is a per-row subquery rather than a join, so prompts with
        // several attachments are not repeated.
        var queued = await data.PromptQueue.AsNoTracking()
            .Where(queued => queued.OwnerId == owner.Id && queued.State == PromptQueueState.Queued)
            .Join(data.InputDeliveries.AsNoTracking(),
                queued => queued.PromptId,
                input => input.Id,
                (queued, input) => new { queued, input })
            .Where(h => h.input.Kind == PromptInputKind.Prompt)
            .OrderBy(h => h.input.Sequence)
            .Select(h => new { Id = h.input.Id, Text = h.input.Text, HasAttachments = data.InputAttachments.Any(attachment => attachment.InputId == h.input.Id) })
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Previews are fetched once for every queued id, but are looked up only for rows with
        // attachments; the others get an empty list.
        var previews = await PendingDescriptorsAsync(data, [.. queued.Select(row => row.Id)], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Array.AsReadOnly(queued
            .Select(row => new WaitingPrompt(row.Id, row.Text, row.HasAttachments ? [.. previews[row.Id]] : []))
            .ToArray());
    }

    public async Task<StoredToolProjection> ProjectToolResultAsync(
        Guid resultId,
        ToolResultProjection projection,
        ToolProjectionDestination destination,
        CancellationToken cancellationToken)
    {
        var (uri, blobId, version, size) = destination;
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var row = await data.ToolResults.SingleOrDefaultAsync(row => row.Id == resultId, cancellationToken)
            ?? throw new InvalidOperationException("The persisted tool result row is missing.");
        var market = await data.ExecutionContexts.SingleOrDefaultAsync(context => context.ExecutionContextId == row.ExecutionContextId, cancellationToken)
            ?? throw new InvalidOperationException("The execution context row for the tool result is missing.");
        // A projection is identified by URI, blob id and blob version, so a retry for the same
        // result reuses its row instead of inserting a second one.
        var existing = await data.ToolProjections.SingleOrDefaultAsync(row => row.Uri == uri.Uri && row.BlobId == blobId && row.BlobVersion == version, cancellationToken);
        if (existing is not null && existing.ResultId != resultId)
            throw new InvalidOperationException("The deterministic tool projection already belongs to another result.");
        if (existing is null)
        {
            // New rows start as Projecting and are saved before the artifact commit, so the row
            // exists within the transaction while the artifact is written.
            existing = new ToolProjectionRow
            {
                Id = Guid.NewGuid(),
                ResultId = resultId,
                Uri = uri.Uri,
                BlobId = blobId,
                BlobVersion = version,
                State = (int)ToolProjectionState.Projecting
            };
            data.ToolProjections.Add(existing);
            await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        var generation = await artifacts.CommitAsync(projection, uri.Uri, version, blobId, cancellationToken).ConfigureAwait(false);
        // Both rows are marked Projected only after the artifact commit returns; if it throws, the
        // transaction is never committed.
        existing.State = (int)ToolProjectionState.Projected;
        row.ArtifactUri = uri.Uri;
        row.Summary = projection.Summary;
        // Reads from the execution context row loaded above, which is known to exist.
        row.Visibility = (int)market.Visibility;
        row.Commentary = market.PostCommentary;
        // Holds the same URI as ArtifactUri.
        row.RawArtifactUri = uri.Uri;
        row.State = (int)ToolResultState.Projected;
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The session id comes from the stored result row, while the text and content parts come
        // from the caller's projection.
        return new(resultId, row.SessionId, uri.Uri, projection.Text, projection.ContentParts);
    }
}
