/*
 * Stores and reads tool results, tool projections, context media, history pages, prompt originals
 * and pending session resumptions in the SQLite database, using a short-lived EF Core context from
 * the contexts factory for each public call that reaches the database. Writes run their existence
 * checks, retry lookups and inserts in one transaction, so a failure anywhere rolls back the whole
 * call. Tool-result and projection writes are idempotent: a call matching an earlier row by its
 * key and fingerprint gets the stored row back and nothing new is written. History reads find the
 * owner's path head and walk back from it by position, never going below the head's floor, and
 * batch-load responses, tool results and previews for the nodes they return.
 */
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
    /// Turns each pending session-resume row into a queued input carrying note and returns, for
    /// each input queued, the owner, the input id and a queue snapshot read after the save. Rows
    /// are handled in Id order inside one transaction. A row is deleted unless its conversation is
    /// active but Blocked or Finished, in which case it stays for a later call. Rows whose session
    /// is missing, whose queue is inactive, or whose status is anything other than those three are
    /// deleted without queuing anything.
    /// </summary>
    public async Task<IReadOnlyList<StoredQueueChange<Guid>>> PrepareSessionResumptionAsync(
        string note,
        CancellationToken cancellationToken = default)
    {
        // A blank note is rejected before any database work, because it becomes the text of every
        // input queued below.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Queue and input pairs are collected here and read back only after the save, so each
        // snapshot contains its new input.
        List<(IInputQueueOwner Queue, Guid InputId)> prepared = [];
        foreach (SessionResumeRow saved in await data.SessionResumes
                     .OrderBy(row => row.Id)
                     .ToArrayAsync(cancellationToken)
                     .ConfigureAwait(false))
        {
            // The resume row's Id is used directly as the conversation id for both the owner and
            // the session lookup.
            ConversationOwner owner = new(saved.Id);
            SessionRow? parent = await data.Sessions
                .SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
                .ConfigureAwait(false);
            // A missing session leaves queue null, which makes active false and sends the row
            // straight to the Remove below.
            IInputQueueOwner? queue = parent is null
                ? null
                : await QueueOwnerAsync(data, owner, cancellationToken).ConfigureAwait(false);
            bool active = queue is not null && await IsOwnerActiveAsync(data, queue, cancellationToken).ConfigureAwait(false);
            // Because this skips the Remove, the resume row survives; parent is non-null here
            // because active implies a queue, which implies a session row.
            if (active && parent!.Status is SessionStatus.Blocked or SessionStatus.Finished)
            {
                continue;
            }

            if (active && parent!.Status == SessionStatus.Resumable)
            {
                // Only an active, Resumable conversation gets the note, queued with a fresh input
                // id and an application origin.
                InputDeliveryRow input = AppendQueuedInput(
                    data,
                    queue!,
                    Guid.NewGuid(),
                    note,
                    new InputOrigin(InputOriginKind.Application));
                // The input takes the session's next activity sequence, so a session at 41 moves
                // to 42 and the input records 42; checked makes an overflow throw and abort the
                // transaction instead of wrapping.
                input.ActivitySequence = checked(++parent.ActivitySequence);
                prepared.Add((queue!, input.Id));
            }
            data.SessionResumes.Remove(saved);
        }
        // The new inputs and the deleted resume rows are saved together before any queue is read
        // back.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        List<StoredQueueChange<Guid>> changes = [];
        foreach ((IInputQueueOwner queue, Guid inputId) in prepared)
        {
            changes.Add(new StoredQueueChange<Guid>(
                new ConversationOwner(queue.Id),
                inputId,
                await ReadQueueAsync(data, queue, cancellationToken).ConfigureAwait(false)));
        }
        // Commit comes after every snapshot is read, so a failure in ReadQueueAsync discards the
        // queued inputs and deletions as well.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return changes;
    }
    /// <summary>
    /// Records one tool invocation as a result row, a separate payload row and a "tool" history
    /// node appended to the owner's history, plus optional attachment previews. The pair of runId
    /// and invocationId identifies the invocation: a later call with the same pair is handled as a
    /// retry and returns what was stored the first time, writing nothing.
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
        // All arguments are checked, and cancellation observed, before encoding or opening a
        // context.
        SessionRowCodec.ValidateToolResultWrite(
            owner,
            runId,
            invocationId,
            origin,
            text,
            disposition);
        cancellationToken.ThrowIfCancellationRequested();
        (string payload, string fingerprint) = ToolResultCodec.Encode(result);
        // Previews are checked against the number of content items in the result, before the
        // database is touched.
        IReadOnlyList<PreparedAttachmentPreview> prepared = SessionRowCodec.CapturePreviews(
            previews,
            result.Content.Count);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The owner's session row is loaded inside the transaction; its Kind is copied onto the
        // new result row and it is the history the node is appended to.
        SessionRow principal = await OwnerRowAsync(
                data,
                owner,
                "The tool-result conversation does not exist.",
                cancellationToken)
            .ConfigureAwait(false);

        // A stored row with the same run and invocation marks this call as a retry.
        ToolResultRow? existing = await data.ToolResults
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.RunId == runId && row.InvocationId == invocationId,
                cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // The retry must agree with the stored row on owner, fingerprint, disposition and
            // origin; text and previews are not part of the check, so the stored node's text and
            // previews are what the caller gets back.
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
            // SingleAsync requires exactly one history node pointing at the stored result and
            // throws otherwise.
            HistoryNodeRow existingNode = await data.HistoryNodes
                .AsNoTracking()
                .SingleAsync(node => node.ToolResultId == existing.Id, cancellationToken)
                .ConfigureAwait(false);
            // HistoryDescriptorsAsync returns descriptors keyed by node id; the entry for the one
            // requested node is copied into a list and exposed read-only.
            List<AttachmentPreviewDescriptor> existingMutable = [];
            existingMutable.AddRange((await HistoryDescriptorsAsync(
                    data,
                    [existingNode.Id],
                    cancellationToken)
                .ConfigureAwait(false))[existingNode.Id]);
            IReadOnlyList<AttachmentPreviewDescriptor> existingPreviews = existingMutable.AsReadOnly();
            // The retry path commits a transaction that only read, ending the call without
            // changes.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new RecordedToolResult(
                SessionRowCodec.ReadToolResult(existing, existingPayload, owner),
                SessionRowCodec.ReadTurn(existingNode) with { Previews = existingPreviews });
        }

        // The encoded payload lives in its own row, which the result row references through
        // PayloadId.
        ToolResultPayloadRow resultPayload = new()
        {
            Id = Guid.NewGuid(),
            Payload = payload
        };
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
        // The history node links back to the result through ToolResultId, which is how the retry
        // path finds it.
        HistoryNodeRow node = new()
        {
            Id = Guid.NewGuid(),
            Role = "tool",
            Text = text,
            ToolResultId = row.Id
        };
        data.ToolResultPayloads.Add(resultPayload);
        data.ToolResults.Add(row);
        // The node is appended to the principal's history and its previews are attached by node
        // id; the payload, result, node and previews then go out in a single SaveChanges.
        await AppendNodeAsync(data, principal, node, cancellationToken).ConfigureAwait(false);
        AddHistoryPreviews(data, node.Id, prepared);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The returned previews are described from the captured input rather than re-read from the
        // database.
        return new RecordedToolResult(
            SessionRowCodec.ReadToolResult(row, payload, owner),
            SessionRowCodec.ReadTurn(node) with
            {
                Previews = SessionRowCodec.Describe(prepared)
            });
    }

    /// <summary>
    /// Reads every result the owner recorded, or only those of one run when runId is given. Rows
    /// are ordered by Id; the ids come from Guid.NewGuid, so the order is stable but does not
    /// follow recording order.
    /// </summary>
    public async Task<IReadOnlyList<StoredToolResult>> ReadToolResultsAsync(
        ConversationOwner owner,
        Guid? runId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var query = data.ToolResults
            .AsNoTracking()
            .Where(row => row.OriginId == owner.Id);
        if (runId is { } run)
        {
            query = query.Where(row => row.RunId == run);
        }

        List<ToolResultRow> rows = await query
            .OrderBy(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Payloads for all rows are fetched in one query and matched by id; the indexer below
        // throws KeyNotFoundException if a referenced payload row is missing.
        Guid[] payloadIds = [.. rows.Select(row => row.PayloadId)];
        Dictionary<Guid, string> payloads = await data.ToolResultPayloads
            .AsNoTracking()
            .Where(row => payloadIds.Contains(row.Id))
            .Select(row => new { row.Id, row.Payload })
            .ToDictionaryAsync(row => row.Id, row => row.Payload, cancellationToken)
            .ConfigureAwait(false);
        return [.. rows.Select(row => SessionRowCodec.ReadToolResult(
            row,
            payloads[row.PayloadId],
            owner))];
    }

    /// <summary>
    /// Maps each invocation id the owner recorded to its result id, compared ordinally. Uniqueness
    /// is only per run, so one invocation id can occur in several runs; TryAdd keeps the first row
    /// seen, and the query sets no order, so which run's id wins is not determined here.
    /// </summary>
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
        Dictionary<string, Guid> result = new(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            result.TryAdd(row.InvocationId, row.Id);
        }

        return result;
    }

    /// <summary>
    /// The owner condition is part of the lookup, so a result belonging to another conversation
    /// raises the same KeyNotFoundException as one that does not exist. The two reads do not share
    /// a transaction.
    /// </summary>
    public async Task<StoredToolResult> ReadToolResultAsync(
        ConversationOwner owner,
        Guid resultId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(resultId);
        await using AgentDbContext data = await contexts
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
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
    /// Records where a tool result is delivered into an execution context, with a per-result
    /// sequence number and any media the projection carries. The destination context must belong to
    /// the same conversation as the result, and an exact retry returns the stored row.
    /// </summary>
    public async Task<StoredToolProjection> RecordToolProjectionAsync(Guid resultId,
        ToolProjectionDestination destination, ToolResultProjection projection,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateToolProjectionWrite(resultId, destination);
        cancellationToken.ThrowIfCancellationRequested();

        // The destination's JSON form is both stored and used as the match key, so a retry matches
        // only when it serializes to exactly the same text.
        var target = JsonSerializer.Serialize(destination);
        var (payload, fingerprint) = ToolResultCodec.EncodeProjection(projection);

        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // The result is looked up by id alone; the owning conversation is then taken from its
        // OriginId.
        var result = await context.ToolResults.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == resultId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The original tool result does not exist.");
        // Filtering on OwnerId rejects a context from another conversation with the same error as
        // a missing one.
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
        if (existing is not null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return SessionRowCodec.ReadToolProjection(existing);
        }

        // Sequences count from 0 per result: with no projections, null becomes -1 and the new row
        // gets 0; with 0 and 1 stored, it gets 2. The read and the insert share the transaction.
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
        // Media rows derived from the projection are saved in the same SaveChanges as the
        // projection row.
        context.ContextMedia.AddRange(SessionRowCodec.CaptureProjectionMedia(row, projection));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadToolProjection(row);
    }

    /// <summary>
    /// Returns the projections of one result in sequence order, or an empty list when it has none.
    /// </summary>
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
        return rows.Select(SessionRowCodec.ReadToolProjection).ToArray().AsReadOnly();
    }

    /// <summary>
    /// Batch form of the read above: duplicate ids are removed, and a result with no projections is
    /// absent from the dictionary rather than mapped to an empty list.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>>
        ReadToolProjectionsAsync(
            IReadOnlyCollection<Guid> resultIds,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resultIds);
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
        // Rows arrive sorted by result and sequence, and GroupBy keeps source order within each
        // group, so each list is in sequence order.
        Dictionary<Guid, List<StoredToolProjection>> grouped = rows
            .GroupBy(row => row.ToolResultId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(SessionRowCodec.ReadToolProjection).ToList());
        return requested.Where(grouped.ContainsKey).ToDictionary(
            id => id,
            id => (IReadOnlyList<StoredToolProjection>)grouped[id].AsReadOnly());
    }




#pragma warning disable CA1861
    /// <summary>
    /// Returns the subset of the requested source ids that have at least one stored media part;
    /// Guid.Empty anywhere in the input throws before the database is opened.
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
        Guid[] stored = await data.ContextMedia
            .AsNoTracking()
            .Where(row => requested.Contains(row.SourceId))
            .Select(row => row.SourceId)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // A source with several parts yields its id several times, which the set collapses.
        return new HashSet<Guid>(stored);
    }

    /// <summary>
    /// Returns the stored bytes of every media part of the requested sources, keyed by source id
    /// and part index; sources without parts are simply absent. ToDictionary throws if two rows
    /// share a source and index.
    /// </summary>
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
        var rows = await data.ContextMedia
            .AsNoTracking()
            .Where(row => requested.Contains(row.SourceId))
            .Select(row => new { row.SourceId, row.Index, row.Data })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.ToDictionary(
            row => (row.SourceId, row.Index),
            row => row.Data);
    }
#pragma warning restore CA1861




    /// <summary>
    /// Decides whether candidate lies on the history path ending at head, using anchors, which map
    /// every 256th position to the node on the path there, and spans, a cache of the exact node ids
    /// of each 256-position span already walked. A node below the floor is never on the path.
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
        if (candidate.Position < head.Floor)
        {
            return false;
        }

        // At an anchored position the anchor itself is the only node on the path.
        if (anchors.TryGetValue(candidate.Position, out Guid invalidated))
        {
            return invalidated == candidate.Id;
        }

        // low is the anchor below the candidate's span: position 300 gives 299 / 256 * 256 = 256,
        // and position 5 gives 0.
        int low = ((candidate.Position - 1) / 256) * 256;
        // A candidate not tagged with that anchor cannot be on the path, which rejects it without
        // walking.
        if (!anchors.TryGetValue(low, out Guid expected) || candidate.Anchor != expected)
        {
            return false;
        }

        if (!spans.TryGetValue(low, out HashSet<Guid>? exact))
        {
            // The walk starts at the span's top, the next anchor or the head itself when the head
            // lies inside this span; for head 300 and low 256 it walks 44 nodes from the head down
            // to position 257.
            int high = Math.Min(low + 256, head.Position);
            Guid parent = high == head.Position ? head.Id : anchors[high];
            exact = [];
            foreach (Guid id in (await WalkAsync(data, head, parent, high - low, low + 1, cancellationToken)
                .ConfigureAwait(false)).Select(row => row.Id))
            {
                exact.Add(id);
            }

            // The span is cached under low, so later candidates in the same span need no further
            // walk.
            spans.Add(low, exact);
        }

        return exact.Contains(candidate.Id);
#pragma warning restore CA1861
    }

    /// <summary>
    /// Built, not thrown, so callers can use it after a null-coalescing throw.
    /// </summary>
    private static System.IO.InvalidDataException Broken(Guid head) =>
        new($"The history path from node {head:D} is broken.");

    /// <summary>
    /// Returns up to limit of the most recent turns on the owner's history path as chat messages,
    /// together with the visible count for the head. A conversation with no head gives an empty
    /// window; a negative limit throws.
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
        // The head lookup, the walk and the message reads share one read transaction.
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        PathHead? head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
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

    /// <summary>
    /// Returns one page of the path plus the cursor for the next page, or null when the page is the
    /// last. Newest-first pages count back from BeforeSequence; oldest-first pages count forward
    /// from AfterSequence; neither goes below the head's floor.
    /// </summary>
    private static async Task<(List<HistoryNodeRow> Nodes, long? NextBeforeSequence)> PageHistoryAsync(
        AgentDbContext data, PathHead head, TranscriptPage page,
        CancellationToken cancellationToken)
    {
        if (page.NewestFirst)
        {
            // With no cursor the boundary is one past the head, so a head at 10 starts from 10; a
            // BeforeSequence of 7 starts from 6.
            var boundary = page.BeforeSequence ?? head.Position + 1;
            var candidate = Math.Min(boundary - 1, head.Position);
            // Nothing at or above the floor remains before the boundary, so the page is empty and
            // final.
            if (candidate < 0 || candidate < head.Floor)
                return ([], null);

            // A missing ancestor at a position the head covers means the path is broken.
            var nodeAt = await AncestorAtAsync(data, head, (int)candidate, cancellationToken)
                .ConfigureAwait(false) ?? throw Broken(head.Id);

            var nodes = await WalkAsync(data, head, nodeAt.Id, page.Limit, 0, cancellationToken)
                .ConfigureAwait(false);
            nodes.Reverse();
            // The next cursor is the position of the last entry after the reversal; it is null
            // when the page is empty or that entry is already at or below the floor.
            return (nodes, nodes.Count == 0 || nodes[^1].Position <= head.Floor
                ? null
                : nodes[^1].Position);
        }

        // With AfterSequence 4, floor 0 and limit 3, first is 5 and last is 7, so three nodes are
        // walked back from position 7 down to 5.
        var first = Math.Max((page.AfterSequence ?? -1) + 1, head.Floor);
        if (first > head.Position) return ([], null);
        var last = (int)Math.Min(first + page.Limit - 1, head.Position);
        var after = await AncestorAtAsync(data, head, last, cancellationToken).ConfigureAwait(false)
            ?? throw Broken(head.Id);
        var rows = await WalkAsync(data, head, after.Id, last - (int)first + 1, (int)first,
            cancellationToken).ConfigureAwait(false);
        // The cursor is null once the page reaches the head.
        return (rows, last >= head.Position ? null : last);
    }

    /// <summary>
    /// Returns one transcript page for the owner, each entry carrying its response, tool result,
    /// previews, provenance and fork point. The owner must exist. Responses, results and previews
    /// are batch-loaded for the page inside the read transaction, which commits before the entries
    /// are built in memory.
    /// </summary>
    public async Task<StoredTranscript> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        string? toolFeature,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(page);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
        // Only the existence check matters here; the session row itself is not used.
        await OwnerRowAsync(data, owner, "The transcript conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        PathHead? head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        if (head is null)
        {
            // A conversation with no history returns an empty last page.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new StoredTranscript([], null);
        }
        // A page that names a tool reads only that tool's results of the given feature.
        var (rows, next) = page.ToolId is { } toolId && toolFeature is not null
            ? await ReadPageAsync(data, head, toolId, toolFeature, page, cancellationToken).ConfigureAwait(false)
            : await PageHistoryAsync(data, head, page, cancellationToken).ConfigureAwait(false);
        // When page.ToolId is set but toolFeature is null, the call above falls back to ordinary
        // history paging.
        var responseIds = rows.Where(row => row.ResponseId is not null).Select(row => row.ResponseId!.Value).ToArray();
        var responses = await (from response in data.ModelResponses.AsNoTracking()
                               join message in data.ChatMessages.AsNoTracking() on response.MessageId equals message.Id
                               where responseIds.Contains(response.Id)
                               select new { response, message })
            .ToDictionaryAsync(item => item.response.Id, cancellationToken).ConfigureAwait(false);
        var resultIds = rows.Where(row => row.ToolResultId is not null).Select(row => row.ToolResultId!.Value).ToArray();
        var results = await (from result in data.ToolResults.AsNoTracking()
                             join payload in data.ToolResultPayloads.AsNoTracking() on result.PayloadId equals payload.Id
                             where resultIds.Contains(result.Id)
                             select new { result, payload.Payload })
            .ToDictionaryAsync(item => item.result.Id, cancellationToken).ConfigureAwait(false);
        // Indexing previews by each row id below requires HistoryDescriptorsAsync to return an
        // entry for every id requested.
        var previews = await HistoryDescriptorsAsync(data, [.. rows.Select(row => row.Id)], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        var entries = rows.Select(row =>
        {
            // A response or result id with no matching row produces a null response or an empty
            // result list rather than an error.
            var response = row.ResponseId is { } responseId && responses.TryGetValue(responseId, out var found)
                ? SessionRowCodec.ReadResponse(found.response, found.message, owner) : null;
            IReadOnlyList<TranscriptToolResult> toolResults = row.ToolResultId is { } resultId
                && results.TryGetValue(resultId, out var stored)
                ? [ToTranscriptResult(SessionRowCodec.ReadToolResult(stored.result, stored.Payload, owner))] : [];
            // A prompt bound to its pre-input boundary offers that boundary as its fork point.
            return new StoredTranscriptEntry(row.Id, row.Position, row.Role, row.Text, response, toolResults,
                row.BoundaryId is { } boundary ? new StoredCheckpointFork(boundary) : null)
            {
                Previews = [.. previews[row.Id]],
                Provenance = SessionRowCodec.ReadProvenance(row.Provenance),
            };
        }).ToArray();
        return new StoredTranscript(Array.AsReadOnly(entries), next);
    }

    /// <summary>
    /// Flattens the stored result's origin into separate tool id and feature fields.
    /// </summary>
    private static TranscriptToolResult ToTranscriptResult(StoredToolResult result) => new(
        result.Id, result.InvocationId, result.Result, result.RunId, result.Disposition, result.OmittedContent,
        result.Origin.ToolId, result.Origin.Feature);

    // A prompt unit's original payload is stored once per unit, in the owner's conversation.
    public async Task SavePromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyDictionary<Guid, InferencePayload> originals,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(originals);
        // All rows are encoded first, so an invalid payload throws before anything is written.
        var rows = originals.Select(pair => SessionRowCodec.WritePromptOriginal(owner, pair.Key, pair.Value)).ToArray();
        // An empty dictionary returns before a context opens, so the owner's existence is not
        // checked in that case.
        if (rows.Length == 0)
        {
            return;
        }
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The owner is checked inside the same transaction as the insert.
        await OwnerRowAsync(data, owner, "The original-prompt conversation does not exist.", cancellationToken)
            .ConfigureAwait(false);
        data.ContextPromptOriginals.AddRange(rows);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the requested unit ids that already have a stored original for this owner; units
    /// stored under other owners are not reported.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ReadPromptOriginalUnitsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        Guid[] requested = [.. unitIds.Distinct()];
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return (await data.ContextPromptOriginals.AsNoTracking()
            .Where(row => row.OwnerId == owner.Id && requested.Contains(row.UnitId))
            .Select(row => row.UnitId).ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
    }

    /// <summary>
    /// Originals are rebuilt from their stored format kind, version and content; ToDictionaryAsync
    /// throws if the owner holds two rows for the same unit.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, InferencePayload>> ReadPromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(unitIds);
        Guid[] requested = [.. unitIds.Distinct()];
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Requested units with no stored original are absent from the result.
        return await data.ContextPromptOriginals.AsNoTracking()
            .Where(row => row.OwnerId == owner.Id && requested.Contains(row.UnitId))
            .ToDictionaryAsync(row => row.UnitId, row => new InferencePayload(
                new InferencePayloadFormat(row.FormatKind, row.FormatVersion), row.Content), cancellationToken)
            .ConfigureAwait(false);
    }
}
