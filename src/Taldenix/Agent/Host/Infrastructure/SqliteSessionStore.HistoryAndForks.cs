/*
 * Reads a conversation's history by walking node rows back from the session's head, forks a
 * session into a new one at a checkpoint, clears history by moving a start floor past the head,
 * and deletes released node subtrees. Each public operation opens its own context and transaction
 * from the context factory. The private helpers take that context, so their LINQ queries and raw
 * commands run inside the caller's transaction. HeadAsync resolves the head node and its floor,
 * and WalkAsync and AncestorAtAsync then run raw SQL bounded by that floor, so nodes below
 * HistoryStart stay out of reach after a clear. Raw SQL compares identifiers as the uppercase
 * hyphenated text produced by Key.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Invocation = Taldenix.Agent.Sdk.InvocationId;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore :
    ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Walks from the head with an unlimited count (int.MaxValue) and a minimum position of 0,
    /// which WalkAsync raises to the head's floor. A conversation with no head skips the walk and
    /// passes an empty row list to the message reader. The head lookup, the walk and the message
    /// read share one read transaction.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> ReadTurnsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data =
            await contexts.CreateDbContextAsync(cancellationToken)
                .ConfigureAwait(false);
        await using var transaction =
            await BeginReadAsync(data, cancellationToken)
                .ConfigureAwait(false);
        var head = await HeadAsync(data, owner, cancellationToken)
            .ConfigureAwait(false);
        var rows = head is null ? [] : await WalkAsync(
            data, head, head.Id, int.MaxValue, 0, cancellationToken)
            .ConfigureAwait(false);
        var messages = await ReadTurnMessagesAsync(
            data, owner, rows, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return messages;
    }

    /// <summary>
    /// Uses the same walk as ReadTurnsAsync but maps each node row through ReadTurn instead of
    /// loading messages, and returns a read-only array.
    /// </summary>
    public async Task<IReadOnlyList<StoredTurn>> ReadTurnPointsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data =
            await contexts.CreateDbContextAsync(cancellationToken)
                .ConfigureAwait(false);
        await using var transaction =
            await BeginReadAsync(data, cancellationToken)
                .ConfigureAwait(false);
        var head = await HeadAsync(data, owner, cancellationToken)
            .ConfigureAwait(false);
        var rows = head is null ? [] : await WalkAsync(
            data, head, head.Id, int.MaxValue, 0, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(SessionRowCodec.ReadTurn).ToArray().AsReadOnly();
    }

    /// <summary>
    /// Passes no native fork, so ForkCoreAsync resolves the checkpoint from stored fork boundaries
    /// or owned checkpoints. A null or whitespace title is rejected inside ForkCoreAsync.
    /// </summary>
    public Task<StoredSession> ForkAsync(
        Guid sessionId,
        Guid checkpointId,
        string? title,
        CancellationToken cancellationToken = default) => ForkCoreAsync(
            sessionId, checkpointId, title, null, cancellationToken);

    public Task<StoredSession> ForkAsync(
        Guid sessionId,
        NativeForkCommit fork,
        string? title,
        CancellationToken cancellationToken = default)
    {
        // The native fork is prepared by the codec before ForkCoreAsync opens a context, so codec
        // failures surface before any database work.
        var prepared = SessionRowCodec.PrepareNativeFork(fork);
        return ForkCoreAsync(
            sessionId, fork.CheckpointId, title, prepared, cancellationToken);
    }

    /// <summary>
    /// Creates a new session that shares the source's history up to the checkpoint's head node,
    /// along with a child execution context and a checkpoint row pointing at the source's context
    /// delta. Returns null when the source session does not exist. All rows are written and the
    /// context selection is applied within one transaction.
    /// </summary>
    private async Task<StoredSession?> ForkCoreAsync(
        Guid sessionId, Guid checkpointId, string title,
        SessionRowCodec.PreparedNativeFork? nativeFork = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        SessionRowCodec.ValidateId(checkpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var source = await context.Sessions.AsNoTracking().FirstOrDefaultAsync(
            row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        if (source is null) return null;
        // SessionStoreChecks decides from the source's Kind whether it may be forked, before any
        // rows are built.
        SessionStoreChecks.RequireSessionFork(source.Kind);
        var owner = new Taldenix.Agent.Sdk.ConversationOwner(sessionId);
        // This re-read supplies the ActivitySequence copied onto the new session row further down.
        var current = await context.Sessions.AsNoTracking()
            .SingleAsync(row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        // The copy carries the fork title and the current UTC time, and its Position is replaced
        // below once the top position in the project is known.
        var copy = SessionRowCodec.CopyForkSession(source, title, DateTimeOffset.UtcNow);
        ExecutionContextRow child;
        Guid? head;
        if (nativeFork is not null)
        {
            // Requires the checkpoint to belong to this session, and yields its source context and
            // the head node and delta ids recorded with it.
            var (sourceContext, ids) = await OwnedNativeForkCheckpointAsync(context, sessionId,
                checkpointId, nativeFork, cancellationToken).ConfigureAwait(false);
            // The source context's sequence goes to RequireForkAfterClear, which checks it against
            // the source session, whose cleared sequence ClearSessionHistoryAsync sets.
            SessionRowCodec.RequireForkAfterClear(source, sourceContext.Sequence, checkpointId);
            head = ids.HeadNodeId;
            child = SessionRowCodec.WriteForkContext(
                copy.Id, sourceContext.Id, nativeFork.Configuration, nativeFork.NativeHandle);
            var initial = nativeFork.Context;
            // ToArray gives the written delta its own content array instead of the caller's
            // buffer. No initial context means no delta id.
            var deltaId = initial is null ? (Guid?)null
                : await deltas.WriteAsync(context, initial with { Content = initial.Content.ToArray() },
                    ids.ContextDeltaId, cancellationToken).ConfigureAwait(false);
            context.NativeContextCheckpoints.Add(SessionRowCodec.WriteNativeForkCheckpoint(
                child, nativeFork.Fork.Handle.BoundaryId, deltaId, head));
            // A plain context checkpoint is added only when a delta was written, while the native
            // checkpoint is always added in this branch.
            if (deltaId is { } replicatedDelta)
                context.ContextCheckpoints.Add(SessionRowCodec.WriteForkCheckpoint(
                    child.Id, replicatedDelta, head));
        }
        else
        {
            // In the non-native branch the checkpoint id is first tried as a fork boundary id, and
            // only if none matches as an owned checkpoint.
            var boundary = await context.ForkBoundaries.AsNoTracking().SingleOrDefaultAsync(
                row => row.Id == checkpointId, cancellationToken).ConfigureAwait(false);
            Guid sourceDeltaId;
            Guid sourceContextId;
            ExecutionContextConfiguration configuration;
            if (boundary is not null)
            {
                var node = await context.HistoryNodes.AsNoTracking().SingleOrDefaultAsync(
                    row => row.BoundaryId == boundary.Id, cancellationToken).ConfigureAwait(false);
                // The boundary's node must lie on the current head's path. A session with no head
                // gives a null head, OnPathAsync returns false, and the fork is refused with
                // ArgumentException.
                if (node is null || !await OnPathAsync(context, await HeadAsync(context, owner, cancellationToken)
                        .ConfigureAwait(false), node, cancellationToken).ConfigureAwait(false))
                    throw new ArgumentException("The fork boundary belongs to a different conversation.",
                        nameof(checkpointId));
                // The sequence is nullable here: a boundary whose source context row is absent
                // passes null to RequireForkAfterClear.
                SessionRowCodec.RequireForkAfterClear(source, await context.ExecutionContexts
                    .AsNoTracking().Where(row => row.Id == boundary.SourceContextId)
                    .Select(row => (long?)row.Sequence)
                    .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false), checkpointId);
                sourceDeltaId = boundary.ContextDeltaId;
                sourceContextId = boundary.SourceContextId;
                // The boundary's stored configuration is decoded using its own format version.
                configuration = StoredExecutionConfiguration.Read(boundary.Configuration,
                    boundary.ConfigurationFormatVersion, boundary.Id);
                head = boundary.HeadNodeId;
            }
            else
            {
                var (sourceContext, stored) = await OwnedForkCheckpointAsync(context, sessionId, checkpointId,
                    cancellationToken).ConfigureAwait(false);
                SessionRowCodec.RequireForkAfterClear(source, sourceContext.Sequence, checkpointId);
                sourceDeltaId = stored.ContextDeltaId;
                sourceContextId = sourceContext.Id;
                // Without a boundary, the configuration is derived from the source context by the
                // codec.
                configuration = SessionRowCodec.DetachedForkConfiguration(sourceContext);
                head = stored.HeadNodeId;
            }
            // Both non-native paths create the child context with no native handle.
            child = SessionRowCodec.WriteForkContext(
                copy.Id, sourceContextId, StoredExecutionConfiguration.Write(configuration), null);
            context.ContextCheckpoints.Add(SessionRowCodec.WriteForkCheckpoint(child.Id, sourceDeltaId, head));
        }
        // The new session is placed at the top position among the sessions of the same project.
        copy = copy with
        {
            Position = await TopPositionAsync(context, context.Sessions.Where(
                row => row.ProjectId == copy.ProjectId), Guid.Empty, cancellationToken).ConfigureAwait(false),
        };
        var row = SessionRowCodec.WriteSession(copy);
        // The new session's head is the checkpoint's head node, so it walks the existing node
        // chain of the source and no history nodes are copied.
        row.HeadNodeId = head; row.ActivitySequence = current.ActivitySequence;
        context.Sessions.Add(row); context.ExecutionContexts.Add(child);
        // The session and child context rows are saved before ApplyContextSelectionAsync runs
        // against the child with 0L, and the changes it makes are saved separately. Both saves
        // commit together.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await ApplyContextSelectionAsync(context, child, 0L, cancellationToken).ConfigureAwait(false);
        await SaveContextChangesAsync(context, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return copy;
    }

    /// <summary>
    /// Does nothing when the project is missing or already in the requested state. Otherwise it
    /// flips the flag, bumps the revision and moves the project to the top position. When
    /// archiving, it also resolves unavailable questions for each session in the project.
    /// </summary>
    private async Task SetProjectArchivedAsync(
        Guid projectId, bool archived, CancellationToken cancellationToken)
    {
        if (projectId == Guid.Empty)
            throw new ArgumentException(
                "An identity cannot be empty.", nameof(projectId));
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(
            cancellationToken).ConfigureAwait(false);
        var row = await data.Projects.FirstOrDefaultAsync(
            value => value.Id == projectId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null || row.Archived == archived) return;
        row.Archived = archived;
        // checked makes a revision at its maximum throw OverflowException instead of wrapping to a
        // negative value.
        row.Revision = checked(row.Revision + 1);
        row.Position = await TopPositionAsync(
            data, data.Projects, projectId, cancellationToken).ConfigureAwait(false);
        if (archived)
        {
            var sessions = await data.Sessions.Where(value => value.ProjectId == projectId)
                .Select(value => value.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
            var workers = await data.Sessions.Where(value => value.ProjectId == projectId)
                .Select(value => value.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var session in sessions)
                await ResolveUnavailableQuestionsAsync(
                    data, new ConversationOwner(session), cancellationToken).ConfigureAwait(false);
            foreach (var worker in workers)
                await ResolveUnavailableQuestionsAsync(
                    data, new ConversationOwner(worker), cancellationToken).ConfigureAwait(false);
        }
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts EF Core's optimistic concurrency failure into the store's own
    /// SessionStoreConcurrencyException.
    /// </summary>
    private static async Task SaveMetadataChangesAsync(AgentDbContext data, CancellationToken cancellationToken)
    {
        try { await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        catch (DbUpdateConcurrencyException)
        { throw new SessionStoreConcurrencyException("The metadata changed before the write committed."); }
    }

    /// <summary>
    /// Joins the owner's session to its head node. Returns null when the session is missing or has
    /// no head. Yields the head id, its position narrowed to int, and HistoryStart as the floor
    /// that walks and seeks may not go below.
    /// </summary>
    private static Task<PathHead?> HeadAsync(
        AgentDbContext data,
        ConversationOwner owner,
        CancellationToken cancellationToken) => (
            from principal in data.Sessions.AsNoTracking()
            where principal.Id == owner.Id && principal.HeadNodeId != null
            join node in data.HistoryNodes.AsNoTracking()
                on principal.HeadNodeId equals node.Id
            select new PathHead(node.Id, (int)node.Position, principal.HistoryStart))
            .SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Links the node under the current head and saves at once. On a concurrency conflict it clears
    /// the change tracker so the context keeps no pending rows, then throws the store's exception.
    /// </summary>
    private static async Task AppendNodeAsync(
        AgentDbContext data,
        SessionRow principal,
        HistoryNodeRow node,
        CancellationToken cancellationToken)
    {
        await AppendHistoryNodeAsync(data, principal, node, cancellationToken).ConfigureAwait(false);
        try { await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        catch (DbUpdateConcurrencyException error)
        {
            data.ChangeTracker.Clear();
            throw new SessionStoreConcurrencyException(
                "The conversation advanced before the update committed.");
        }
    }

    /// <summary>
    /// Loads the session with tracking, so edits to the returned row are saved by the caller's
    /// SaveChanges. A missing session throws KeyNotFoundException with the caller's message.
    /// </summary>
    private static async Task<SessionRow> OwnerRowAsync(
        AgentDbContext data,
        ConversationOwner owner,
        string missing,
        CancellationToken cancellationToken) =>
        await data.Sessions.SingleOrDefaultAsync(
            row => row.Id == owner.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException(missing);

    /// <summary>
    /// A limit of zero or less returns an empty list without querying. The lower bound is the
    /// larger of minimumPosition and the floor: for example, minimumPosition 0 with HistoryStart 12
    /// passes 12.
    /// </summary>
    private static Task<List<HistoryNodeRow>> WalkAsync(
        AgentDbContext data,
        PathHead head,
        Guid startId,
        int limit,
        int minimumPosition,
        CancellationToken cancellationToken) => limit <= 0
            ? Task.FromResult(new List<HistoryNodeRow>())
            : data.HistoryNodes.FromSqlRaw(WalkQuery, Key(startId), limit,
                    Math.Max(minimumPosition, head.Floor))
                .AsNoTracking().ToListAsync(cancellationToken);

    /// <summary>
    /// Positions below zero or below the floor return null without querying. The result counts only
    /// when the seek returns exactly one row.
    /// </summary>
    private static async Task<HistoryNodeRow?> AncestorAtAsync(
        AgentDbContext data, PathHead head, int position,
        CancellationToken cancellationToken)
    {
        if (position < 0 || position < head.Floor) return null;
        var rows = await data.HistoryNodes.FromSqlRaw(SeekQuery, Key(head.Id), position)
            .AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows?.Count == 1 ? rows[0] : null;
    }

    /// <summary>
    /// True only when the node's position lies between the floor and the head's position and the
    /// head's ancestor at that position is the node itself. With the head at 9 and floor 3, a node
    /// at 5 on a sibling branch fails the id match and returns false.
    /// </summary>
    private static async Task<bool> OnPathAsync(AgentDbContext data,
        PathHead head, HistoryNodeRow node, CancellationToken cancellationToken) =>
        head is not null && node.Position <= head.Position &&
            node.Position >= head.Floor &&
            (await AncestorAtAsync(
                data, head, node.Position, cancellationToken)
                .ConfigureAwait(false))?.Id == node.Id;

    /// <summary>
    /// Gathers the nodes UnreachedAsync reports for each distinct former head, grows a subtree from
    /// the former heads through parent links among those nodes, deletes the dependent rows and then
    /// the nodes in one raw batch, and returns the deleted ids.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>> ReleaseHistoryAsync(
        AgentDbContext data, IEnumerable<Guid> formerHeads,
        CancellationToken cancellationToken)
    {
        var doomed = new HashSet<Guid>();
        foreach (var head in formerHeads.Distinct())
        {
            var unreached = new HashSet<Guid>(
                await UnreachedAsync(data, head, cancellationToken)
                    .ConfigureAwait(false));
            foreach (var child in await data.HistoryNodes.AsNoTracking()
                .Where(row => row.ParentId != null &&
                    row.Id == row.ParentId &&
                    !unreached.Contains(row.Id))
                .Select(row => row.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false))
                unreached.Add(child);
            doomed.UnionWith(unreached);
        }

        var edges = await data.HistoryNodes.AsNoTracking()
            .Where(row => row.ParentId != null && doomed.Contains(row.Id))
            .Select(row => new { row.Id, row.ParentId })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var children = edges.GroupBy(row => row.ParentId!.Value)
            .ToDictionary(row => row.Key, row => row.Select(item => item.Id).ToArray());
        // The loop rereads subtree.Length after each append, so appended children are expanded in
        // turn. For A with child B and B with child C, the list grows from [A] to [A, B, C].
        var subtree = formerHeads.Distinct().ToArray();
        for (var index = 0; index < subtree.Length; index += 1)
        {
            if (!children.TryGetValue(subtree[index], out var next)) continue;
            var missing = next.Where(id => !subtree.Contains(id)).ToArray();
            subtree = [.. subtree, .. missing];
        }
        // The connection is opened explicitly because the raw command runs on the underlying
        // DbConnection, not through EF Core.
        await data.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The temp table is rebuilt on each call, and INSERT OR IGNORE drops duplicate ids.
        // External sources, checkpoints and execution contexts that reference a released id are
        // deleted before the history_nodes rows themselves.
        await using var command = Command(data, """
            DROP TABLE IF EXISTS temp.release_ids;
            CREATE TEMP TABLE release_ids (id TEXT NOT NULL PRIMARY KEY) WITHOUT ROWID;
            INSERT OR IGNORE INTO release_ids (id)
            SELECT value FROM json_each($ids);
            DELETE FROM external_sources WHERE node_id IN (
                SELECT id FROM release_ids);
            DELETE FROM context_checkpoints WHERE node_id IN (
                SELECT id FROM release_ids)
                OR anchor_node_id IN (SELECT id FROM release_ids);
            DELETE FROM execution_contexts WHERE carrier_output_id IN (
                    SELECT id FROM release_ids)
                OR prompt_anchor_message_id IN (SELECT id FROM release_ids)
                OR anchor_node_id IN (SELECT id FROM release_ids);
            DELETE FROM history_nodes WHERE id IN (SELECT id FROM release_ids);
            """);
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$ids";
        // The ids go in as one JSON array of Key-formatted strings, which json_each expands into
        // rows.
        parameter.Value = JsonSerializer.Serialize(subtree.Select(Key));
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return subtree;
    }

    /// <summary>
    /// Reuses one command and rebinds its single parameter for each id, deleting in the list's
    /// order.
    /// </summary>
    private static async Task DeleteNodesAsync(
        AgentDbContext data, List<Guid> newestFirst, CancellationToken cancellationToken)
    {
        await using var command = Command(data, "DELETE FROM history_nodes WHERE Id = $id;");
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$id";
        command.Parameters.Add(parameter);
        foreach (var id in newestFirst)
        {
            parameter.Value = Key(id);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Binds the context's current transaction, if any, so raw commands join it. It does not open
    /// the connection, so callers open it first.
    /// </summary>
    private static DbCommand Command(AgentDbContext data, string text)
    {
        var connection = data.Database.GetDbConnection();
        var command = connection.CreateCommand();
        command.CommandText = text;
        command.Transaction = data.Database.CurrentTransaction?.GetDbTransaction();
        return command;
    }

    /// <summary>
    /// Runs UnreachedQuery for one head and parses the first column of each row as a Guid.
    /// </summary>
    private static async Task<List<Guid>> UnreachedAsync(AgentDbContext data, Guid head, CancellationToken cancellationToken)
    {
        await data.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = Command(data, UnreachedQuery);
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$head"; parameter.Value = Key(head);
        command.Parameters.Add(parameter);
        var ids = new List<Guid>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            ids.Add(Guid.Parse(reader.GetString(0)));
        return ids;
    }

    /// <summary>
    /// Formats ids as hyphenated uppercase text, the form the raw queries and the JSON id list
    /// compare against.
    /// </summary>
    private static string Key(Guid id) => id.ToString("D").ToUpperInvariant();

    public async Task<StoredSession> ClearSessionHistoryAsync(
        ConversationOwner owner,
        string? notice,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // A null notice means no notice node, but an empty or whitespace notice is rejected.
        if (notice is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(notice);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var principal = await OwnerRowAsync(data, owner, "The conversation does not exist.", cancellationToken).ConfigureAwait(false);
        var head = await HeadAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // With the head at position 41, HistoryStart becomes 42, so later walks and seeks skip
        // positions 0 through 41. No head leaves HistoryStart unchanged.
        if (head is not null) principal.HistoryStart = checked(head.Position + 1);
        var latest = await data.ExecutionContexts.AsNoTracking().Where(row => row.OwnerId == owner.Id)
            .MaxAsync(row => (long?)row.Sequence, cancellationToken).ConfigureAwait(false);
        // Records the owner's latest context sequence as cleared, which fork checks read later. An
        // owner with no contexts keeps its previous value.
        if (latest is { } sequence) principal.ClearedContextSequence = sequence;
        principal.CurrentContextId = null;
        principal.ContextSelectionRevision = checked(principal.ContextSelectionRevision + 1);
        // The notice becomes the new head at the head's position plus one, which equals the new
        // HistoryStart, so it is the first visible node. AppendNodeAsync also saves the session
        // changes made above.
        if (notice is not null)
            await AppendNodeAsync(data, principal, new HistoryNodeRow
            {
                Id = Guid.NewGuid(),
                Role = "notice",
                Text = notice,
            }, cancellationToken).ConfigureAwait(false);
        // Persists the session changes when no notice was appended.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadSession(principal);
    }

    /// <summary>
    /// Makes the node a child of the current head without saving. The caller saves it, and the
    /// session's HeadNodeId moves to the new node.
    /// </summary>
    private static async Task AppendHistoryNodeAsync(
        AgentDbContext data,
        SessionRow principal,
        HistoryNodeRow node,
        CancellationToken cancellationToken)
    {
        if (principal.HeadNodeId is Guid headId)
        {
            var parent = await data.HistoryNodes
                .AsNoTracking()
                .Where(row => row.Id == headId)
                .Select(row => new { row.Id, row.Position, row.Anchor })
                .SingleAsync(cancellationToken)
                .ConfigureAwait(false);
            node.ParentId = parent.Id;
            node.Position = checked(parent.Position + 1);
            // Anchors point to the nearest ancestor at a multiple of 256. A parent at 512 becomes
            // the anchor of the node at 513, and a node at 514 inherits that same anchor from its
            // parent at 513.
            node.Anchor = parent.Position % 256 == 0 ? parent.Id : parent.Anchor;
        }
        else
        {
            // The first node of an empty conversation is a root at position 0 with no anchor.
            node.ParentId = null;
            node.Position = 0;
            node.Anchor = null;
        }
        node.OriginKind = principal.Kind;
        node.OriginId = principal.Id;
        data.HistoryNodes.Add(node);
        principal.HeadNodeId = node.Id;
    }
}
