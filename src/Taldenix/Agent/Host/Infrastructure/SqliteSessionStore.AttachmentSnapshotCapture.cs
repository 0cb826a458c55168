/*
 * Resolves attachment previews and snapshot bytes from the SQLite conversation store. Capturing a
 * preview first proves that the owner holds it, in one of two ways. Either a history link points
 * to a node on the owner's current path, or a pending-input link points to a delivery that carries
 * the owner's id. Only then is the preview row read, and all of these reads share one read
 * transaction. The two snapshot loaders each take a capped batch of source ids, join the snapshot
 * table against them, and return either the bytes or just the sources found. Every method opens
 * and disposes its own context.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The durable SQLite conversation store.</summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Loads the preview linked to this exact holder and preview pair when the holder belongs to
    /// the owner: either a history node on the owner's current path or one of the owner's
    /// pending inputs.
    /// </summary>
    /// <param name="cancellationToken">Propagates caller cancellation.</param>
    /// <returns>
    /// <see langword="null"/> when no matching holder/preview link exists for the owner; the
    /// preview row read inside the committed read transaction otherwise.
    /// </returns>
    public async Task<AttachmentPreview?> CaptureAttachmentSnapshotAsync(
        Guid holderId, Guid previewId, ConversationOwner owner, CancellationToken cancellationToken)
    {
        // These checks run before any context is created, so invalid arguments fail without any
        // database work.
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(holderId);
        SessionRowCodec.ValidateId(previewId);

        await using var context = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The link, node, head, path and preview reads all run inside this transaction. It is
        // committed below whether or not a preview was found.
        await using var transaction = await BeginReadAsync(context, cancellationToken)
            .ConfigureAwait(false);
        PreviewRecordRow? row = null;
        var ownsPreview = await context.HistoryPreviewLinks.AsNoTracking()
            .AnyAsync(link => link.NodeId == holderId && link.PreviewId == previewId,
                cancellationToken).ConfigureAwait(false);
        // A matching history link is not enough on its own: the node must also be on the path from
        // the owner's current head. A linked node off that path makes the method return null.
        // SingleAsync throws if the linked node row is absent.
        if (ownsPreview)
        {
            var historyNode = await context.HistoryNodes.AsNoTracking()
                .SingleAsync(node => node.Id == holderId, cancellationToken).ConfigureAwait(false);
            var pathHead = await HeadAsync(context, owner, cancellationToken).ConfigureAwait(false);
            var onPath = await OnPathAsync(context, pathHead, historyNode,
                cancellationToken).ConfigureAwait(false);
            ownsPreview = onPath;
        }
        else
        {
            // This branch runs only when no history link matched. A pending link counts only when
            // the joined input delivery's OwnerId equals owner.Id.
            ownsPreview = await context.PendingPreviewLinks.AsNoTracking()
                .Where(link => link.InputId == holderId && link.PreviewId == previewId)
                .Join(
                    context.InputDeliveries.AsNoTracking(),
                    link => link.InputId,
                    input => input.Id,
                    (link, input) => new { link, input })
                .AnyAsync(pair => pair.input.OwnerId
                    == owner.Id, cancellationToken).ConfigureAwait(false);
        }
        // This point is reached with true only after one of the two ownership checks passed.
        // SingleAsync then throws if the preview row is missing or duplicated, instead of
        // returning null.
        if (ownsPreview)
        {
            row = await context.PreviewRecords.AsNoTracking()
                .SingleAsync(preview => preview.Id == previewId,
                    cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // A null row means that ownership failed. Otherwise the row is copied into the result, and
        // the two path properties are set through the initializer.
        return row is null ? null : new AttachmentPreview(
            row.Id, row.Name, row.Classification, row.MediaType, row.OriginalLength, row.Status,
            row.Width, row.Height, row.Png, row.UnavailableReason)
        { SourcePath = row.SourcePath, SnapshotPath = row.SnapshotPath };
    }

    /// <summary>Loads explicit snapshot byte batches without passing row identifiers as one
    /// large database collection value.</summary>
    public async Task<IReadOnlyDictionary<(Guid Id, int Length), byte[]>> LoadSnapshotsAsync(
        IReadOnlyCollection<Guid> sourceIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        // This caps each call at InputLinkBatchSize ids, so callers must split larger sets. A
        // count one above the cap throws before a context is created.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            sourceIds.Count, DatabaseConfiguration.InputLinkBatchSize);
        await using var context = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The key is (SourceId, Length), so one source can return several snapshots of different
        // lengths. Two rows sharing both values would make ToDictionaryAsync throw on the
        // duplicate key. An empty id collection yields an empty dictionary.
        return await context.Snapshots.AsNoTracking()
            .Join(
                sourceIds,
                entry => entry.SourceId,
                id => id,
                (entry, id) => new { entry.SourceId, entry.Length, entry.Bytes })
            .ToDictionaryAsync(
                entry => (entry.SourceId, entry.Length), entry => entry.Bytes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Loads every source with a snapshot among the requested identities.</summary>
    public async Task<IReadOnlySet<Guid>> LoadSnapshotSourceIdsAsync(
        IReadOnlyCollection<Guid> sourceIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            sourceIds.Count, DatabaseConfiguration.InputLinkBatchSize);
        await using var context = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Distinct collapses a source that has several snapshot rows to one id. Requested ids with
        // no snapshot are simply absent from the result.
        var found = await context.Snapshots.AsNoTracking()
            .Join(
                sourceIds,
                entry => entry.SourceId,
                id => id,
                (entry, id) => entry.SourceId)
            .Distinct()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return found.ToHashSet();
    }
}
