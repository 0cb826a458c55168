/*
 * Creates two kinds of SQLite rows, each inside its own transaction: context replacement records
 * and attachment preview records. ReplaceContextAsync checks that the context is still selected at
 * the expected revision and has no submitted replacement. It then applies the prepared commit,
 * stores the replacement row and reads it back before committing. CreatePreviewAsync inserts a
 * preview row for a holder and takes the preview's lineage digest from the tip of the owner's
 * path. In both methods, an exception before the commit leaves the transaction uncommitted, so
 * disposing it rolls the work back.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Text.Json;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Reference SQLite-backed session primitive store. Mutations are performed
/// through <see cref="AgentDbContext"/> inside a database transaction.
/// </summary>
public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{

    public async Task<StoredContextReplacement> ReplaceContextAsync(
        ContextCommit original,
        InferencePayload proposal,
        CancellationToken cancellationToken)
    {
        ContextCommit pinned = original;
        var prepared = SessionRowCodec.PrepareReplacementCommit(pinned);
        _ = SessionRowCodec.PayloadText(proposal);
        // Copying Content into a new array keeps later changes to the caller's buffer out of the
        // stored row.
        InferencePayload pinnedProposal = proposal with
        {
            Content = proposal.Content.ToArray(),
        };

        await using AgentDbContext db = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using IDbContextTransaction transaction = await
            db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // ExpectedSelectionRevision must be set; if it is null, .Value throws before any row
        // changes.
        await RequireSelectedReplacementContextAsync(
            db,
            pinned.ExecutionContextId,
            pinned.ExpectedSelectionRevision!.Value,
            cancellationToken).ConfigureAwait(false);
        // Only one Submitted replacement may exist per context, so a second request fails here
        // instead of adding another.
        if (await db.ContextReplacements.AnyAsync(row =>
                row.ExecutionContextId == pinned.ExecutionContextId &&
                row.State == ContextReplacementState.Submitted,
                cancellationToken).ConfigureAwait(false))
        {
            throw new SessionStoreConcurrencyException(
                "An unresolved replacement already exists for this context.");
        }

        // The returned state is the context as it was before the commit, and the replacement row
        // stores it next to the prepared commit and the payload.
        StoredExecutionContext before = await ApplyContextCommitAsync(
            db,
            prepared,
            auditMetadataJson: null,
            cancellationToken).ConfigureAwait(false);
        var row = SessionRowCodec.WriteReplacement(before, prepared, pinnedProposal);
        db.ContextReplacements.Add(row);
        await SaveContextChangesAsync(db, cancellationToken).ConfigureAwait(false);
        // The row is read back inside the still-open transaction, so the caller gets it as saved.
        StoredContextReplacement result = await ReadReplacementAsync(
            db,
            row,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<AttachmentPreview?> CreatePreviewAsync(
        ConversationOwner owner,
        Guid holderId,
        Guid previewId,
        CancellationToken cancellationToken)
    {
        var row = new PreviewRecordRow
        {
            Id = previewId,
            HolderKind = (int)owner.Kind,
            HolderId = holderId,
        };
        await using AgentDbContext db = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = (SqliteTransaction)
            await db.Database.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
        db.PreviewRecords.Add(row);
        try
        {
            await SaveContextChangesAsync(db, cancellationToken).ConfigureAwait(false);
            HistoryNodeRow? tip = await ReadPathForOwnerAsync(
                db,
                owner,
                cancellationToken)
                .ConfigureAwait(false);
            // With no tip, the digest is derived from holderId alone, so an empty conversation
            // still gets a digest. LastTouchedAt is read after the save.
            var preview = new AttachmentPreview(
                owner,
                row.Id,
                tip is null
                    ? EmptyConversationDigest.ComputeLineageResetDigest(holderId)
                    : tip.LineageDigest,
                row.LastTouchedAt);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return preview;
        }
        catch (DbUpdateException)
        {
            // If the failed save left no row for this holder kind and id, the error is unrelated
            // and is rethrown. Otherwise another claim already holds the holder, and null is
            // returned.
            if (!await db.PreviewRecords
                    .AnyAsync(r => r.HolderKind == row.HolderKind &&
                        r.HolderId == holderId,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                throw;
            }

            return null;
        }
    }

    private async Task<bool> LiveHolderClaimExistsAsync(
        AgentDbContext db,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        int kind = (int)owner.Kind;
        // Matches on holder kind and owner.HolderId rather than on preview id, so any preview row
        // for the holder counts as a claim.
        return await db.PreviewRecords
            .AnyAsync(r => r.HolderKind == kind &&
                r.HolderId == owner.HolderId,
                cancellationToken)
            .ConfigureAwait(false);
    }

}
