using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Queues the resumption note for each saved resume marker whose conversation is still active
    /// and resumable. It returns one queue change for each note it adds. All markers are handled in
    /// one transaction and are consumed as they are visited, so a second call finds none left.
    /// </summary>
    public async Task<IReadOnlyList<StoredQueueChange<Guid>>> PrepareSessionResumptionAsync(
        string note,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // This collects the queues and input IDs that got a note. Their queue snapshots are read
        // only after the save, so each snapshot already holds the new input.
        List<(IInputQueueOwner Queue, Guid InputId)> prepared = [];
        // Markers are read in Id order, so the notes are appended in a repeatable order when
        // several conversations resume together.
        foreach (SessionResumeRow saved in await data.SessionResumes
                     .OrderBy(row => row.Id)
                     .ToArrayAsync(cancellationToken)
                     .ConfigureAwait(false))
        {
            ConversationOwner owner = new(saved.Id);
            SessionRow? parent = await data.Sessions
                .SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
                .ConfigureAwait(false);
            // If the conversation row is gone, no queue is looked up. The marker is still removed
            // below, so orphaned markers are cleared rather than retried forever.
            IInputQueueOwner? queue = parent is null
                ? null
                : await QueueOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
            bool active = queue is not null && await IsOwnerActiveAsync(data, queue, cancellationToken).ConfigureAwait(false);
            // The marker of an active Blocked or Finished conversation is left in place, because
            // continue skips the Remove below. Those markers survive to the next call, and every
            // other marker is consumed.
            if (active && parent!.Status is SessionStatus.Blocked or SessionStatus.Finished)
            {
                continue;
            }

            // Only an active Resumable conversation gets the note. An inactive conversation, or
            // one in any other status, just loses its marker.
            if (active && parent!.Status == SessionStatus.Resumable)
            {
                InputDeliveryRow input = AppendQueuedInput(
                    data,
                    queue!,
                    Guid.NewGuid(),
                    note,
                    new InputOrigin(InputOriginKind.System),
                    model: null);
                // The note takes the next activity sequence number of the conversation. The
                // checked increment throws on overflow instead of wrapping to a sequence that was
                // already used.
                input.ActivitySequence = checked(++parent.ActivitySequence);
                prepared.Add((queue!, input.Id));
            }
            data.SessionResumes.Remove(saved);
        }
        // Saving before the loop below matters. ReadQueueAsync runs on the same context and
        // transaction, so it has to see the inputs just appended.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        List<StoredQueueChange<Guid>> changes = [];
        foreach ((IInputQueueOwner queue, Guid inputId) in prepared)
        {
            changes.Add(new StoredQueueChange<Guid>(
                new ConversationOwner(queue.Id),
                inputId,
                await ReadQueueAsync(data, queue, cancellationToken).ConfigureAwait(false)));
        }
        // Commit comes only after every queue snapshot has been read. The returned snapshots then
        // match what was committed, and any failure before this point rolls back both the notes
        // and the removed markers.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return changes;
    }
    /// <summary>
    /// Records one tool result, together with its payload, its history node and any attachment
    /// previews, all in one transaction. A run ID and invocation ID pair maps to at most one
    /// result. A retry with the same pair returns the stored result after ValidateToolResultRetry
    /// has checked it against the new call, and nothing is written twice.
    /// </summary>
    public async Task<RecordedToolResult> RecordToolResultAsync(
        ConversationOwner owner,
        Guid runId,
        string invocationId,
        ToolOrigin origin,
        AgentToolResult result,
        string text,
        ToolExecutionDisposition disposition = ToolExecutionDisposition.None,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateToolResultWrite(
            owner,
            runId,
            invocationId,
            origin,
            text,
            disposition);
        // Cancellation is checked before the encoding and preview capture below, because those
        // steps do no async work that would observe the token.
        cancellationToken.ThrowIfCancellationRequested();
        (string payload, string fingerprint) = ToolResultCodec.Encode(result);
        // Previews are captured against the number of content items in the result, before any
        // database work starts.
        IReadOnlyList<PreparedAttachmentPreview> prepared = SessionRowCodec.CapturePreviews(
            previews,
            result.Content.Count);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        SessionRow principal = await OwnerRowAsync(
                data,
                owner,
                "The tool-result conversation does not exist.",
                cancellationToken)
            .ConfigureAwait(false);

        // The lookup is by run ID and invocation ID only, not by owner. ValidateToolResultRetry is
        // what compares the existing row with this owner, fingerprint, disposition and origin.
        ToolResultRow? existing = await data.ToolResults
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.RunId == runId && row.InvocationId == invocationId,
                cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            SessionRowCodec.ValidateToolResultRetry(
                existing,
                owner,
                fingerprint,
                disposition,
                origin);
            string existingPayload = await data.ToolResultPayloads
                .AsNoTracking()
                .Where(stored => stored.Id == existing.PayloadId)
                .Select(stored => stored.Payload)
                .SingleAsync(cancellationToken)
                .ConfigureAwait(false);
            HistoryNodeRow existingNode = await data.HistoryNodes
                .AsNoTracking()
                .SingleAsync(node => node.ToolResultId == existing.Id, cancellationToken)
                .ConfigureAwait(false);
            // The stored previews are copied into a fresh list and handed out read-only, so
            // callers cannot change the list the descriptor lookup returned.
            List<AttachmentPreviewDescriptor> existingMutable = [];
            existingMutable.AddRange((await HistoryDescriptorsAsync(
                    data,
                    [existingNode.Id],
                    cancellationToken)
                .ConfigureAwait(false))[existingNode.Id]);
            IReadOnlyList<AttachmentPreviewDescriptor> existingPreviews = existingMutable.AsReadOnly();
            // Nothing was written on this path. The commit only ends the transaction that covered
            // the reads.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new RecordedToolResult(
                SessionRowCodec.ReadToolResult(existing, existingPayload, owner),
                SessionRowCodec.ReadTurn(existingNode) with { Previews = existingPreviews });
        }

        // The payload is kept in its own row and the result row points to it by PayloadId.
        ToolResultPayloadRow resultPayload = new()
        {
            Id = Guid.NewGuid(),
            Payload = payload
        };
        // The origin kind is taken from the owning session row rather than from the caller, so it
        // always matches the stored conversation.
        ToolResultRow row = new()
        {
            Id = Guid.NewGuid(),
            OriginKind = principal.Kind,
            OriginId = owner.Id,
            RunId = runId,
            InvocationId = invocationId,
            ToolId = origin.ToolId,
            Feature = origin.Feature,
            Disposition = disposition,
            PayloadId = resultPayload.Id,
            RetryFingerprint = fingerprint
        };
        HistoryNodeRow node = new()
        {
            Id = Guid.NewGuid(),
            Role = "tool",
            Text = text,
            ToolResultId = row.Id
        };
        data.ToolResultPayloads.Add(resultPayload);
        data.ToolResults.Add(row);
        // Adding the payload and the result before the node matters. AppendNodeAsync links the
        // history node into the conversation path, and the node refers to the result by
        // ToolResultId.
        await AppendNodeAsync(data, principal, node, cancellationToken).ConfigureAwait(false);
        AddHistoryPreviews(data, node.Id, prepared);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The previews returned are built from the prepared previews that were just written. They
        // are not read back from the database.
        return new RecordedToolResult(
            SessionRowCodec.ReadToolResult(row, payload, owner),
            SessionRowCodec.ReadTurn(node) with
            {
                Previews = SessionRowCodec.Describe(prepared)
            });
    }

    public async Task<IReadOnlyList<StoredToolResult>> ReadToolResultsAsync(
        ConversationOwner owner,
        Guid? runId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Results are filtered by the owner ID only, and optionally narrowed to a single run.
        var query = data.ToolResults
            .AsNoTracking()
            .Where(row => row.OriginId == owner.Id);
        if (runId is { } run)
        {
            query = query.Where(row => row.RunId == run);
        }

        // Ordering by Id only makes the result order repeatable. Ids are random GUIDs, so this is
        // not the order in which results were recorded.
        List<ToolResultRow> rows = await query
            .OrderBy(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        Guid[] payloadIds = [.. rows.Select(row => row.PayloadId)];
        Dictionary<Guid, string> payloads = await data.ToolResultPayloads
            .AsNoTracking()
            .Where(row => payloadIds.Contains(row.Id))
            .Select(row => new { row.Id, row.Payload })
            .ToDictionaryAsync(row => row.Id, row => row.Payload, cancellationToken)
            .ConfigureAwait(false);
        // Every result is expected to have its payload row. A missing payload surfaces here as a
        // KeyNotFoundException from the dictionary.
        return [.. rows.Select(row => SessionRowCodec.ReadToolResult(
            row,
            payloads[row.PayloadId],
            owner))];
    }

    public async Task<IReadOnlyDictionary<string, Guid>> ReadToolResultIdsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = await data.ToolResults
            .AsNoTracking()
            .Where(row => row.OriginId == owner.Id)
            .Select(row => new { row.InvocationId, row.Id })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // Invocation IDs are compared ordinally. If the same invocation ID appears under more than
        // one run, TryAdd keeps the first row returned and ignores the rest.
        Dictionary<string, Guid> result = new(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            result.TryAdd(row.InvocationId, row.Id);
        }

        return result;
    }

    public async Task<StoredToolResult> ReadToolResultAsync(
        ConversationOwner owner,
        Guid resultId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(resultId);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Filtering on the owner as well as on the Id means a result recorded for another
        // conversation is reported as not existing.
        ToolResultRow? row = await data.ToolResults
            .AsNoTracking()
            .SingleOrDefaultAsync(
                result => result.Id == resultId && result.OriginId == owner.Id,
                cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            throw new KeyNotFoundException("The recorded tool result does not exist.");
        }

        string payload = await data.ToolResultPayloads
            .AsNoTracking()
            .Where(stored => stored.Id == row.PayloadId)
            .Select(stored => stored.Payload)
            .SingleAsync(cancellationToken)
            .ConfigureAwait(false);
        return SessionRowCodec.ReadToolResult(row, payload, owner);
    }

    /// <summary>
    /// Stores a wire or CSV projection of a recorded tool result. Each call adds a new row with
    /// Sequence 0. The hash and provenance are derived from the content when the projection does
    /// not carry them.
    /// </summary>
    public async Task<StoredToolProjection> RecordToolProjectionAsync(
        Guid resultId,
        ToolProjectionDestination destination,
        ToolResultProjection projection,
        CancellationToken cancellationToken = default)
    {
        // Any other destination value, including an undefined one, is rejected before any database
        // work starts.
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
        // Checking that the result exists inside the transaction means the projection is never
        // attached to a missing result row.
        if (await data.ToolResults
            .AsNoTracking()
            .AnyAsync(row => row.Id == resultId, cancellationToken)
            .ConfigureAwait(false) == false)
        {
            throw new KeyNotFoundException("The recorded tool result does not exist.");
        }

        // A hash supplied by the caller is copied so the row does not share the caller's buffer.
        // Otherwise the hash is computed from the projection content.
        byte[] hash = projection.Hash?.ToArray() ??
            ToolProjectionCodec.ComputeHash(projection.Content);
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
        return SessionRowCodec.ReadToolProjection(projectionRow);
    }

    public async Task<IReadOnlyList<StoredToolProjection>> ReadToolProjectionsAsync(
        Guid resultId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(resultId);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        List<ToolProjectionRow> rows = await data.ToolProjections
            .AsNoTracking()
            .Where(row => row.ToolResultId == resultId)
            .OrderBy(row => row.Sequence)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Projections come back ordered by Sequence. Several rows with the same sequence keep
        // whatever order the database returns.
        return rows.Select(SessionRowCodec.ReadToolProjection).ToArray().AsReadOnly();
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>>
        ReadToolProjectionsAsync(
            IReadOnlyCollection<Guid> resultIds,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resultIds);
        // Duplicate IDs are removed before the query. The IN list then holds each ID once, and the
        // dictionary keys below cannot collide.
        Guid[] requested = [.. resultIds.Distinct()];
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = await data.ToolProjections
            .AsNoTracking()
            .Where(row => requested.Contains(row.ToolResultId))
            .OrderBy(row => row.ToolResultId)
            .ThenBy(row => row.Sequence)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        Dictionary<Guid, List<StoredToolProjection>> grouped = rows
            .GroupBy(row => row.ToolResultId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(SessionRowCodec.ReadToolProjection).ToList());
        // Result IDs that have no projections are left out of the returned dictionary entirely,
        // rather than mapped to an empty list.
        return requested.Where(grouped.ContainsKey).ToDictionary(
            id => id,
            id => (IReadOnlyList<StoredToolProjection>)grouped[id].AsReadOnly());
    }

    /// <summary>
    /// Saves the original prompt tapes of one conversation, keyed by prompt unit. Every entry is
    /// checked and snapshotted before the database is opened, so one bad entry leaves nothing
    /// written. An empty map returns without touching the store.
    /// </summary>
    public async Task SavePromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyDictionary<Guid, InferencePayload> originals,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(originals);
        cancellationToken.ThrowIfCancellationRequested();

        Dictionary<Guid, PromptOriginalStateStore.Original[]> snapshots = [];
        foreach (KeyValuePair<Guid, InferencePayload> entry in originals)
        {
            if (entry.Key == Guid.Empty)
            {
                throw new ArgumentException("Prompt unit IDs must not be empty.", nameof(originals));
            }

            ArgumentNullException.ThrowIfNull(entry.Value);
            if (entry.Value.Count == 0)
            {
                throw new ArgumentException(
                    "Prompt original tape must contain at least one entry.",
                    nameof(originals));
            }

            // The snapshot starts empty so the finally block can always call Release. After a
            // successful Add, the same array is also released again after the commit.
            PromptOriginalStateStore.Original[] snapshot = [];
            try
            {
                var view = entry.Value.Snapshot();
                var descriptors = PromptOriginalStateStore.Clone(view.ToArray());
                snapshot = descriptors;
                // Keys in a dictionary are normally unique. This check only matters when the
                // dictionary behind the interface allows repeated keys during enumeration.
                if (snapshots.ContainsKey(entry.Key))
                {
                    throw new ArgumentException(
                        "Prompt unit IDs must not contain duplicates.",
                        nameof(originals));
                }
                snapshots.Add(entry.Key, descriptors);
            }
            finally
            {
                PromptOriginalStateStore.Release(snapshot);
            }
        }
        if (snapshots.Count == 0)
        {
            return;
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Throws if the conversation does not exist. The save that follows writes nothing, because
        // only reads have happened on this context so far.
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Each message is stored at its index within its unit, so Position runs 0, 1, 2 and so on
        // per unit. A unit with three messages gives rows at positions 0, 1 and 2. Media rows
        // record their index within the message.
        var saved = from unitId in snapshots.Keys
                    from entry in snapshots[unitId].Select((item, index) => new { item, index })
                    select new SavedPromptOriginalRow
                    {
                        Id = Guid.NewGuid(),
                        PromptUnitId = unitId,
                        Position = entry.index,
                        Role = entry.item.Role,
                        Text = entry.item.Text,
                        ToolCallId = entry.item.ToolCallId,
                        ToolCallsJson = entry.item.ToolCallsJson,
                        SenderId = entry.item.SenderId,
                        SenderStandpointId = entry.item.SenderStandpointId,
                        ToolResultId = entry.item.ToolResultId,
                        ToolMediaJson = entry.item.ToolMediaJson,
                        Media = [.. entry.item.Media.Select((media, index) => new SavedPromptOriginalMediaRow
                        {
                            SavedPromptOriginalId = Guid.NewGuid(),
                            AttachmentIndex = index,
                            MimeType = media.MimeType,
                            Data = media.Data.ToArray(),
                            Name = media.Name,
                            AttachmentId = media.AttachmentId,
                            Kind = media.Kind
                        })]
                    };
        // The query is deferred, so new row IDs are generated when AddRange enumerates it.
        data.SavedPromptOriginals.AddRange(saved);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Snapshots are released only after a successful commit. When the save or commit throws,
        // this loop does not run.
        foreach (var original in snapshots.Values)
        {
            PromptOriginalStateStore.Release(original);
        }
    }

    /// <summary>
    /// Returns the requested units that have a saved tape. A unit counts as saved when its row at
    /// Position 0 exists, and every saved tape has one because tapes are never empty.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ReadPromptOriginalUnitsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        // Duplicate IDs are removed before validation and before the query.
        Guid[] requested = [.. unitIds.Distinct()];
        foreach (Guid unitId in requested)
        {
            if (unitId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Prompt unit IDs must not be empty.",
                    nameof(unitIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        // Rows are matched by unit ID only, not by owner. The owner check above only confirms that
        // the conversation exists.
        Guid[] stored = await data.SavedPromptOriginals
            .AsNoTracking()
            .Where(row => row.Position == 0 && requested.Contains(row.PromptUnitId))
            .Select(row => row.PromptUnitId)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return new HashSet<Guid>(stored);
    }

    /// <summary>
    /// Reloads the saved tapes of the requested units inside one read transaction, so all rows come
    /// from one consistent state. Units with nothing saved are absent from the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, InferencePayload>> ReadPromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        Guid[] requested = [.. unitIds.Distinct()];
        foreach (Guid unitId in requested)
        {
            if (unitId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Prompt unit IDs must not be empty.",
                    nameof(unitIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        var rows = await data.SavedPromptOriginals
            .AsNoTracking()
            .Where(row => requested.Contains(row.PromptUnitId))
            .Select(row => new
            {
                row.Id,
                row.PromptUnitId,
                row.Position,
                row.Role,
                row.Text,
                row.ToolCallId,
                row.ToolCallsJson,
                row.SenderId,
                row.SenderStandpointId,
                row.ToolResultId,
                row.ToolMediaJson,
                Media = row.Media
                    .OrderBy(media => media.AttachmentIndex)
                    .Select(media => new
                    {
                        media.MimeType,
                        media.Data,
                        media.Name,
                        media.AttachmentId,
                        media.Kind
                    })
                    .ToList()
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        var original = rows
            .Select(row => new
            {
                row.Id,
                row.PromptUnitId,
                row.Position,
                Message = new InferenceMessage(
                    row.Role,
                    row.Text,
                    row.ToolCallId,
                    row.ToolCallsJson is null
                        ? []
                        : InferenceToolCodec.ParseCallBatch(row.ToolCallsJson).ToArray(),
                    row.SenderId,
                    row.SenderStandpointId,
                    row.ToolResultId,
                    row.Media.Select(media => new InferenceMedia(
                        media.MimeType,
                        media.Data,
                        media.Name,
                        media.AttachmentId,
                        media.Kind)).ToArray())
                {
                    // ToolMediaJson may be null. Whatever ParseMediaBatch returns for null becomes
                    // the ToolMedia value.
                    ToolMedia = InferenceToolCodec.ParseMediaBatch(row.ToolMediaJson)
                }
            })
            .GroupBy(row => row.PromptUnitId)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // The array is sized by the number of distinct rows in the unit, and each row
                    // is placed at its stored Position. This relies on positions being contiguous
                    // from 0, as SavePromptOriginalsAsync writes them. Three rows at positions 0,
                    // 1 and 2 fill slots 0 to 2.
                    var descriptors = new PromptOriginalStateStore.Original[
                        group.Select(row => row.Id).Distinct().Count()];
                    try
                    {
                        foreach (var descriptor in group.OrderBy(row => row.Position))
                        {
                            descriptors[descriptor.Position] = new(
                                descriptor.Id,
                                descriptor.Position,
                                descriptor.Message);
                        }

                        // The tape is built from a clone, so releasing the temporary descriptors
                        // in finally does not affect it.
                        return InferencePayload.Create(PromptOriginalStateStore.Clone(descriptors));
                    }
                    finally
                    {
                        PromptOriginalStateStore.Release(descriptors);
                    }
                });
        transaction.Commit();
        return original;
    }

#pragma warning disable CA1861
    /// <summary>
    /// Returns the requested source IDs that have at least one stored context media row.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ReadContextMediaSourcesAsync(
        IReadOnlyCollection<Guid> sourceIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        Guid[] requested = [.. sourceIds.Distinct()];
        foreach (Guid sourceId in requested)
        {
            if (sourceId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Message context media source IDs must not be empty.",
                    nameof(sourceIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // A source with several media rows appears more than once here. The set then collapses the
        // repeats.
        Guid[] stored = await data.MessageContextMedia
            .AsNoTracking()
            .Where(row => requested.Contains(row.SourceId))
            .Select(row => row.SourceId)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return new HashSet<Guid>(stored);
    }

    public async Task<IReadOnlyDictionary<(Guid SourceId, int PartIndex), byte[]>>
        ReadContextMediaAsync(
            IReadOnlyCollection<Guid> sourceIds,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        Guid[] requested = [.. sourceIds.Distinct()];
        foreach (Guid sourceId in requested)
        {
            if (sourceId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Message context media source IDs must not be empty.",
                    nameof(sourceIds));
            }
        }

        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = await data.MessageContextMedia
            .AsNoTracking()
            .Where(row => requested.Contains(row.SourceId))
            .Select(row => new { row.SourceId, row.Position, row.Data })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // Keys are a source ID and position pair. If two rows share the same pair, ToDictionary
        // throws.
        return rows.ToDictionary(
            row => (row.SourceId, row.Position),
            row => row.Data);
    }
#pragma warning restore CA1861

    /// <summary>
    /// Reads one page of a conversation transcript, either along the whole history path or only the
    /// turns that relate to one tool feature. All reads share one read transaction, so the page and
    /// its version fingerprint agree.
    /// </summary>
    public async Task<StoredTranscript> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        string? toolFeature,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(page);
#pragma warning disable CA1861
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        await OwnerRowAsync(data, owner, "The transcript conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        PathHead? head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        if (head is null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // A conversation with no history returns an empty page. The caller's cursor is handed
            // back and the empty version fingerprint is used.
            return new StoredTranscript([], null, page.Cursor, TranscriptAversion.Empty);
        }
        // The version fingerprint combines the head node, the count of visible turns and the
        // content epoch, so a caller can tell whether the history changed between pages.
        TranscriptAversion aversion = new(
            head.Id,
            VisibleCount(head),
            head.ContentEpoch);

        (List<HistoryNodeRow> rawRows, long? last) = toolFeature is null
            ? await PathPageAsync(
                    data,
                    head,
                    page,
                    cancellationToken)
                .ConfigureAwait(false)
            : await FilteredPageAsync(
                    data,
                    head,
                    page,
                    ToolId.Parse(toolFeature, nameof(toolFeature)),
                    toolFeature,
                    cancellationToken)
                .ConfigureAwait(false);
        List<HistoryNodeRow> rows = rawRows;
#pragma warning restore CA1861
        IReadOnlyList<ChatMessage> messages = await ReadTurnMessagesAsync(
                data,
                owner,
                rows,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The continuation cursor is left null here. Paging continues from the returned last
        // position.
        return new StoredTranscript(messages, last, null, aversion);
    }

    private static async Task<(List<HistoryNodeRow> Rows, long? Last)> PathPageAsync(
        AgentDbContext data,
        PathHead head,
        TranscriptPage page,
        CancellationToken cancellationToken)
    {
        // One row more than the limit is read. That extra row shows whether another page exists
        // and gives its position.
        List<HistoryNodeRow> rows = page.Direction == PageDirection.Before
            ? await WalkAsync(
                    data,
                    head,
                    page.Cursor!.Value,
                    checked(page.Limit + 1),
                    0,
                    cancellationToken)
                .ConfigureAwait(false)
            : [.. await AnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                checked(page.Limit + 1),
                cancellationToken).ConfigureAwait(false)];
        // Going backwards, the extra row's position becomes the next cursor. Going forwards, the
        // next cursor is the content epoch minus the position of the first row past the cursor.
        // With an epoch of 40 and a first row at position 12, it is 28.
        long? last = page.Direction == PageDirection.Before
            ? rows.Skip(page.Limit).Select(row => (long?)row.Position).SingleOrDefault()
            : rows.FirstOrDefault(row => (long)row.Position > page.Cursor!.Value) is { } found
                ? head.ContentEpoch - found.Position
                : null;
        return (rows.Take(page.Limit).ToList(), last);
    }

    private static async Task<(List<HistoryNodeRow> Rows, long? Last)> FilteredPageAsync(
        AgentDbContext data,
        PathHead head,
        TranscriptPage page,
        string? toolId,
        string toolFeature,
        CancellationToken cancellationToken)
    {
        // Only backward paging needs the archived anchor positions. Forward paging starts from an
        // empty map.
        Dictionary<int, Guid> anchors = page.Direction == PageDirection.Before
            ? await ArchivedPositionsAsync(data, head, cancellationToken).ConfigureAwait(false)
            : [];
        Dictionary<int, HashSet<Guid>> spans = [];
        List<HistoryNodeRow> matches = [];
        // Carry marks that the previous visited node was a call of the filtered tool, so the node
        // that follows it, its result, is kept as well.
        bool carry = false;
        AnchoredAsyncEnumerable source = page.Direction == PageDirection.Before
            ? BeforeAnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                cancellationToken)
            : AnchoredPathAsync(
                data,
                head,
                head.Id,
                null,
                page.Cursor!.Value,
                checked(head.Position + 1),
                cancellationToken);
        await foreach (HistoryNodeRow left in source.ConfigureAwait(false))
        {
            // The root node at position 0 is never part of a page. Nodes that are not on the
            // current head's path are skipped as well.
            if (left.Position == 0 || !await OnAnchoredPathAsync(
                    data, head, anchors, spans, left, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            bool matched = page.Direction == PageDirection.After
                && left.Position <= page.Cursor!.Value
                || page.Direction == PageDirection.After && carry
                || page.Direction == PageDirection.Before
                && left.Position >= page.Cursor!.Value
                || page.Direction == PageDirection.Before && await IsInferenceToolCallAsync(
                    data,
                    head,
                    anchors,
                    spans,
                    left,
                    toolId!,
                    cancellationToken).ConfigureAwait(false);
            if (matched)
            {
                matches.Add(left);
                // Collecting one match beyond the limit is what tells whether another page exists.
                if (matches.Count > page.Limit)
                {
                    break;
                }
            }

            carry = page.Direction == PageDirection.Before && left.Role != "tool"
                && await IsInferenceToolCallAsync(
                        data,
                        head,
                        anchors,
                        spans,
                        left,
                        toolId!,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (page.Direction == PageDirection.After && left.Position > page.Cursor!.Value)
            {
                carry = await IsInferenceToolCallAsync(
                        data,
                        head,
                        anchors,
                        spans,
                        left,
                        toolId!,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return page.Direction == PageDirection.Before
            ? (matches.Take(page.Limit).ToList(), matches.Skip(page.Limit).Select(row => (long?)row.Position)
                .SingleOrDefault())
            : (matches.Take(page.Limit).ToList(),
                matches.FirstOrDefault(row => (long)row.Position > page.Cursor!.Value) is { } found
                    ? head.ContentEpoch - found.Position
                    : null);
    }

    /// <summary>
    /// Decides whether a node lies on the path of the current head. Nodes are grouped into blocks
    /// of 256 positions, each keyed by the anchor at its lower bound. Each block is walked once and
    /// the set of node IDs is cached in spans.
    /// </summary>
    private static async Task<bool> OnAnchoredPathAsync(
        AgentDbContext data,
        PathHead head,
        Dictionary<int, Guid> anchors,
        Dictionary<int, HashSet<Guid>> spans,
        HistoryNodeRow candidate,
        CancellationToken cancellationToken)
    {
#pragma warning disable CA1861
        // Nodes below the head's floor are outside the visible history.
        if (candidate.Position < head.Floor)
        {
            return false;
        }

        // A node that sits exactly on an anchor position is on the path only if it is the anchor
        // node recorded there.
        if (anchors.TryGetValue(candidate.Position, out Guid invalidated))
        {
            return invalidated == candidate.Id;
        }

        // The block for a position starts at the multiple of 256 just below it. Positions 1 to 256
        // map to 0, and position 257 maps to 256.
        int low = ((candidate.Position - 1) / 256) * 256;
        if (!anchors.TryGetValue(low, out Guid expected) || candidate.Anchor != expected)
        {
            return false;
        }

        if (!spans.TryGetValue(low, out HashSet<Guid>? exact))
        {
            // The block is walked down from its upper anchor, or from the head when the head falls
            // inside the block. The walk covers at most 256 nodes, from high down to low + 1.
            int high = Math.Min(low + 256, head.Position);
            Guid parent = high == head.Position ? head.Id : anchors[high];
            exact = [];
            foreach (Guid id in (await WalkAsync(data, head, parent, high - low, low + 1, cancellationToken)
                .ConfigureAwait(false)).Select(row => row.Id))
            {
                exact.Add(id);
            }

            spans.Add(low, exact);
        }

        return exact.Contains(candidate.Id);
#pragma warning restore CA1861
    }

    private static System.IO.InvalidDataException Broken(Guid head) =>
        new($"The history path from node {head:D} is broken.");

    /// <summary>
    /// Returns up to limit of the most recent turns along the head path, together with the visible
    /// turn count. A limit of 0 gives no messages but still reports the count.
    /// </summary>
    public async Task<StoredTurnWindow> ReadRecentTurnsAsync(
        ConversationOwner owner,
        int limit,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        PathHead? head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // A conversation with no history gives an empty window. VisibleCount is still given the
        // null head.
        List<HistoryNodeRow> rows = head is null
            ? []
            : await WalkAsync(
                    data,
                    head,
                    head.Id,
                    limit,
                    0,
                    cancellationToken)
                .ConfigureAwait(false);
        IReadOnlyList<ChatMessage> messages = await ReadTurnMessagesAsync(
            data,
            owner,
            rows,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StoredTurnWindow(messages, VisibleCount(head));
    }
}
