/*
 * Forks sessions, runs the prepare, accept and reject lifecycle of context replacements, and
 * passes history clearing, turn appends and turn reads to named "sessions." service calls. Forks
 * and replacement changes run inside TransactAsync: they first load the rows they need with
 * tx.ReadForkSourceAsync, look them up with tx.Get, insert or change rows, and finish with
 * tx.WriteAsync under an operation name. Reads, appends and history clearing use CallAsync with
 * argument DTOs and turn the result DTOs back into rows through Row<T> and SessionRowCodec. A
 * replacement is prepared first, which commits the original and inserts a replacement row. It is
 * then either accepted, which commits the accepted payload and marks the row Accepted, or
 * rejected.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
    IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{

    /// <summary>
    /// Ids and title are checked before the transaction opens, so bad arguments never start one. A
    /// missing source session yields null rather than an exception. A non-null nativeFork picks the
    /// native checkpoint path; otherwise checkpointId is resolved as a fork boundary or as a
    /// portable checkpoint owned by the session.
    /// </summary>
    Task<StoredSession?> ForkCoreAsync(
        string method,
        Guid sessionId, Guid checkpointId,
        string title,
        SessionRowCodec.PreparedNativeFork? nativeFork,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateId(sessionId);
        SessionRowCodec.ValidateId(checkpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        return TransactAsync(
            async (tx, ct) =>
            {
                // Loads the source rows into the transaction so that the tx.Get calls below can
                // find them. Its TurnOnPath flag is only consulted in the fork boundary branch.
                var source = await tx.ReadForkSourceAsync(
                    new ForkSourceReadArguments(sessionId, checkpointId, null, null, null, null),
                    ct).ConfigureAwait(false);
                var sourceSession = tx.Get<SessionRow>(sessionId);
                if (sourceSession is null) return null;
                SessionStoreChecks.RequireSessionFork(sourceSession.Kind);
                var now = timeProvider.GetUtcNow();
                var session = SessionRowCodec.CopyForkSession(sourceSession, title, now);
                ExecutionContextRow fork;
                Guid? lineageHead;
                // Checkpoint rows are gathered here so they are inserted after the session row and
                // the fork context they refer to.
                var pending = new List<object>();
                if (nativeFork is not null)
                {
                    // On this path checkpointId must name a native checkpoint; any other kind of
                    // id raises KeyNotFoundException.
                    var cp = tx.Get<NativeContextCheckpointRow>(checkpointId)
                        ?? throw new KeyNotFoundException("The native fork checkpoint does not exist.");
                    var sourceContext = tx.Get<ExecutionContextRow>(cp.ExecutionContextId)
                        ?? throw new InvalidDataException($"Context {cp.ExecutionContextId:D} is missing.");
                    SessionRowCodec.RequireNativeForkSource(sourceContext, cp, sourceSession, sessionId, checkpointId, nativeFork);
                    SessionRowCodec.RequireForkAfterClear(sourceSession, sourceContext.Sequence, checkpointId);
                    // The checkpoint's head node becomes the head of the new session's history.
                    lineageHead = cp.HeadNodeId;
                    fork = SessionRowCodec.WriteForkContext(
                        session.Id, sourceContext.Id, nativeFork.Configuration, nativeFork.NativeHandle);
                    Guid? replacement = null;
                    // A native fork that carries a portable context gets a context delta of its own,
                    // written on top of the checkpoint's delta before the fork checkpoints are added.
                    if (nativeFork.Context is { } context)
                    {
                        replacement = Guid.NewGuid();
                        tx.WriteContext(replacement.Value, cp.ContextDeltaId, Split(context));
                    }
                    // The native checkpoint records the boundary id and the replacement delta id,
                    // which stays null when no portable context was supplied.
                    pending.Add(SessionRowCodec.WriteNativeForkCheckpoint(
                        fork, nativeFork.Fork.Handle.BoundaryId, replacement, lineageHead));
                    if (replacement is { } id)
                        // The fork's portable checkpoint then points at that branch-owned delta.
                        pending.Add(SessionRowCodec.WriteForkCheckpoint(fork.Id, id, lineageHead));
                }
                else
                {
                    Guid deltaId, sourceContextId;
                    ExecutionContextConfiguration configuration;
                    // A fork boundary is tried first; only when none has this id is checkpointId
                    // treated as a checkpoint owned by the source session.
                    var boundary = tx.Get<ForkBoundaryRow>(checkpointId);
                    if (boundary is not null)
                    {
                        if (!source.TurnOnPath)
                            throw new ArgumentException("The fork boundary belongs to a different conversation.", nameof(checkpointId));
                        SessionRowCodec.RequireForkAfterClear(
                            sourceSession, tx.Get<ExecutionContextRow>(boundary.SourceContextId)?.Sequence, checkpointId);
                        deltaId = boundary.ContextDeltaId;
                        sourceContextId = boundary.SourceContextId;
                        configuration = StoredExecutionConfiguration.Read(
                            boundary.Configuration, boundary.ConfigurationFormatVersion, boundary.Id);
                        lineageHead = boundary.HeadNodeId;
                    }
                    else
                    {
                        var owned = OwnedForkCheckpoint(tx, sessionId, checkpointId);
                        var sourceContext = owned.Context;
                        var checkpoint = owned.Checkpoint;
                        SessionRowCodec.RequireForkAfterClear(sourceSession, sourceContext.Sequence, checkpointId);
                        deltaId = checkpoint.ContextDeltaId;
                        sourceContextId = sourceContext.Id;
                        // With no boundary row, the configuration is derived from the source
                        // context itself and not read from stored bytes.
                        configuration = SessionRowCodec.DetachedForkConfiguration(sourceContext);
                        lineageHead = checkpoint.HeadNodeId;
                    }
                    fork = SessionRowCodec.WriteForkContext(
                        session.Id, sourceContextId, StoredExecutionConfiguration.Write(configuration));
                    // Both non-native branches end with exactly one portable checkpoint over the
                    // chosen delta.
                    pending.Add(SessionRowCodec.WriteForkCheckpoint(fork.Id, deltaId, lineageHead));
                }
                var row = SessionRowCodec.WriteSession(session);
                row.HeadNodeId = lineageHead;
                // The fork keeps the source session's activity sequence instead of starting a new
                // one.
                row.ActivitySequence = sourceSession.ActivitySequence;
                // Rows go in parent first: session, then fork context, then the pending
                // checkpoints.
                tx.Insert(row);
                tx.Insert(fork);
                foreach (var value in pending)
                    tx.Insert(value);

                // These values are set on the row object after it was inserted, before the write.
                // The revision starts at 1, and RequireSelectedReplacement later compares captured
                // revisions against this field.
                row.CurrentContextId = fork.Id;
                row.ContextSelectionRevision = 1;
                await tx.WriteAsync(method, [], ct, forkSessionId: row.Id).ConfigureAwait(false);
                // The result is read back inside the same transaction, so it reflects the rows
                // just written.
                return await ReadSessionCoreAsync(tx, row.Id, ct).ConfigureAwait(false);
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns the checkpoint and its context only when the context belongs to the given session. A
    /// missing checkpoint raises KeyNotFoundException, while a checkpoint whose context row is
    /// absent raises InvalidDataException.
    /// </summary>
    static (ExecutionContextRow Context, ContextCheckpointRow Checkpoint) OwnedForkCheckpoint(
        SessionTransaction tx, Guid sessionId, Guid checkpointId)
    {
        SessionRowCodec.ValidateId(checkpointId);
        var checkpoint = tx.Get<ContextCheckpointRow>(checkpointId)
            ?? throw new KeyNotFoundException("The fork checkpoint does not exist.");
        var context = tx.Get<ExecutionContextRow>(checkpoint.ExecutionContextId)
            ?? throw new InvalidDataException($"Context {checkpoint.ExecutionContextId:D} is missing.");
        SessionRowCodec.RequirePortableForkOwner(context, sessionId, checkpointId);
        return (context, checkpoint);
    }

    public Task<StoredContextReplacement> PrepareContextReplacementAsync(
        ContextCommit original, InferencePayload proposal, CancellationToken cancellationToken = default)
    {
        // Both inputs are captured before the transaction. The proposal's content is copied into a
        // new array, so later changes to the caller's sequence cannot reach the stored row.
        var captured = SessionRowCodec.PrepareReplacementCommit(original);
        // The returned text is discarded here; the call runs before any transaction is opened.
        SessionRowCodec.PayloadText(proposal);
        var capturedProposal = proposal with { Content = proposal.Content.ToArray() };
        return TransactAsync(async (tx, token) =>
        {
            // The original is committed first, as the checkpoint the proposal replaces.
            var commit = await PrepareCommitAsync(tx, captured, null, token).ConfigureAwait(false);
            // Any changes already pending in the transaction are taken and sent along with the
            // commit, and null is sent when there are none.
            var state = await tx.CallAsync<CommitContextArguments, ContextStateDto>(
                "sessions.CommitContext", new(commit, tx.Changed ? tx.TakeChanges() : null), token).ConfigureAwait(false);
            // The replacement row is built from the context state the service returned for the
            // original commit.
            var row = SessionRowCodec.WriteReplacement(ContextOf(state, captured.Context), captured, capturedProposal);
            tx.Insert(row);
            await tx.WriteAsync("PrepareContextReplacement", [], token).ConfigureAwait(false);
            // The row is read back through ReplacementAsync so the result carries the stored
            // original checkpoint.
            return ReplacementOf(tx, await ReplacementAsync(tx, row.Id, token).ConfigureAwait(false));
        }, cancellationToken);
    }

    /// <summary>
    /// Accepting is repeatable: a replacement that already produced a context returns that context
    /// again. Otherwise the captured selection revision must still be current before the accepted
    /// payload is committed.
    /// </summary>
    public Task<StoredExecutionContext> AcceptContextReplacementAsync(
        Guid replacementId, InferencePayload acceptedContext, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(replacementId);
        SessionRowCodec.PayloadText(acceptedContext);
        var captured = acceptedContext with { Content = acceptedContext.Content.ToArray() };
        return TransactAsync(async (tx, token) =>
        {
            var row = await ReplacementAsync(tx, replacementId, token).ConfigureAwait(false);
            var replacement = ReplacementOf(tx, row);
            var source = tx.Get<ExecutionContextRow>(row.ExecutionContextId)
                ?? throw new InvalidDataException($"Context {row.ExecutionContextId:D} is missing.");
            if (SessionRowCodec.ReadAcceptedReplacement(source, replacement, captured) is { } recovered)
                // A replacement that was already accepted returns the context it produced.
                return recovered;
            // Throws when no session still selects this context at the revision captured with the
            // replacement.
            RequireSelectedReplacement(tx, row.ExecutionContextId, row.SelectionRevision);
            // The new commit reuses the original's store version and the replacement's
            // configuration, pairing them with the accepted payload.
            var prepared = SessionRowCodec.PrepareContextCommit(new ContextCommit(
                row.ExecutionContextId, replacement.Original.StoreVersion,
                replacement.Configuration, captured, null, row.SelectionRevision));
            var commit = await PrepareCommitAsync(tx, prepared, null, token).ConfigureAwait(false);
            var state = await tx.CallAsync<CommitContextArguments, ContextStateDto>(
                "sessions.CommitContext", new(commit, tx.Changed ? tx.TakeChanges() : null), token).ConfigureAwait(false);
            var accepted = ContextOf(state, prepared.Context);
            row.State = ContextReplacementState.Accepted;
            // Links the replacement to the checkpoint created by this commit, which ReplacementOf
            // later reads as its accepted checkpoint.
            row.AcceptedCheckpointId = accepted.Checkpoint.Id;
            await tx.WriteAsync("AcceptContextReplacement", [], token).ConfigureAwait(false);
            return accepted;
        }, cancellationToken);
    }

    public Task<StoredContextReplacement> RejectContextReplacementAsync(
        Guid replacementId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(replacementId);
        return TransactAsync(async (tx, token) =>
        {
            var row = await ReplacementAsync(tx, replacementId, token).ConfigureAwait(false);
            // A write happens only when RejectReplacement reports that the row changed; otherwise
            // the row is returned as it was.
            if (SessionRowCodec.RejectReplacement(row))
                await tx.WriteAsync("RejectContextReplacement", [], token).ConfigureAwait(false);
            return ReplacementOf(tx, row);
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<StoredContextReplacement>> ReadContextReplacementsAsync(
        ConversationOwner owner, Guid? contextId = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // The context filter is optional, and it is validated only when one is given.
        if (contextId is { } id) SessionRowCodec.ValidateId(id);
        var list = await CallAsync<ReplacementsArguments, ReplacementList>(
            "sessions.ReadContextReplacements", new(owner.Id, contextId), cancellationToken).ConfigureAwait(false);
        // Original and accepted checkpoints come from the service's reply. The accepted one stays
        // null while the replacement is unresolved.
        return list.Replacements.Select(item => SessionRowCodec.ReadReplacement(
            Row<ContextReplacementRow>(item.Replacement),
            CheckpointOf(item.Original.Checkpoint, item.Original.Context, null),
            item.Accepted is null ? null : CheckpointOf(item.Accepted.Checkpoint, item.Accepted.Context, null)))
            .ToArray().AsReadOnly();
    }

    public async Task<IReadOnlyList<UnresolvedContextReplacement>> ReadUnresolvedContextReplacementsAsync(
        CancellationToken cancellationToken = default)
    {
        var list = await CallAsync<NoArguments, UnresolvedReplacementList>(
            "sessions.ReadUnresolvedContextReplacements", new(), cancellationToken).ConfigureAwait(false);
        // Each entry keeps only ids: owner, replacement, context and original checkpoint.
        return list.Replacements.Select(item => new UnresolvedContextReplacement(
            new ConversationOwner(item.OwnerId), item.ReplacementId, item.ContextId, item.OriginalCheckpointId))
            .ToArray().AsReadOnly();
    }

    /// <summary>
    /// Loads the replacement's rows into the transaction by replacement id, then raises
    /// KeyNotFoundException if no such row exists.
    /// </summary>
    static async Task<ContextReplacementRow> ReplacementAsync(
        SessionTransaction tx, Guid replacementId, CancellationToken token)
    {
        await tx.ReadForkSourceAsync(new(null, null, replacementId, null, null, null), token)
            .ConfigureAwait(false);
        return tx.Get<ContextReplacementRow>(replacementId)
            ?? throw new KeyNotFoundException("The context replacement does not exist.");
    }

    /// <summary>
    /// Builds the stored form from rows already in the transaction. Each checkpoint's content comes
    /// from the delta chain keyed by its ContextDeltaId.
    /// </summary>
    static StoredContextReplacement ReplacementOf(SessionTransaction tx, ContextReplacementRow row)
    {
        StoredContextCheckpoint Checkpoint(Guid id)
        {
            // A referenced checkpoint that is absent is reported as corrupt data rather than as
            // not found.
            var value = tx.Get<ContextCheckpointRow>(id)
                ?? throw new InvalidDataException($"Context checkpoint {id:D} is missing.");
            return SessionRowCodec.CheckpointOf(value, ReadChain(tx.Chains[value.ContextDeltaId]));
        }
        return SessionRowCodec.ReadReplacement(row, Checkpoint(row.OriginalCheckpointId),
            row.AcceptedCheckpointId is { } id ? Checkpoint(id) : null);
    }

    /// <summary>
    /// Example: for context C captured at revision 3, a session with CurrentContextId C and
    /// ContextSelectionRevision 3 lets the call pass. Once that session moves to revision 4, or to
    /// another context, the call throws a concurrency error. A missing context row fails first with
    /// KeyNotFoundException.
    /// </summary>
    static void RequireSelectedReplacement(SessionTransaction tx, Guid contextId, long selectionRevision)
    {
        if (tx.Get<ExecutionContextRow>(contextId) is null)
            throw new KeyNotFoundException("The replacement context does not exist.");
        if (tx.All<SessionRow>().All(row
            => row.CurrentContextId != contextId || row.ContextSelectionRevision != selectionRevision))
            throw new SessionStoreConcurrencyException("The captured context selection is no longer current.");
    }

    public async Task<StoredSession> ClearSessionHistoryAsync(
        ConversationOwner owner, string? notice, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // The notice may be null, but a notice that is given must not be empty or whitespace.
        if (notice is not null) ArgumentException.ThrowIfNullOrWhiteSpace(notice);
        return SessionRowCodec.ReadSession(Row<SessionRow>(await CallAsync<ClearHistoryArguments, SessionRowDto>(
            "sessions.ClearSessionHistory", new(owner.Id, notice), cancellationToken).ConfigureAwait(false)));
    }

    /// <summary>
    /// Builds a history node and, when a message is given, a separate message row linked to it.
    /// Both go to the service, which returns the saved node with its previews and grants. Text must
    /// not be null, but an empty string passes.
    /// </summary>
    public async Task<StoredTurn> AppendTurnAsync(
        ConversationOwner owner, string role, string? text, Guid? inputId,
        InferencePayload? message, PeerMessageView? peer,
        string? plainText, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        ArgumentNullException.ThrowIfNull(text);
        // A user or other role may carry an input message, but assistant and tool nodes may not.
        if (message is not null && role is "assistant" or "tool")
            throw new ArgumentException("A response or tool result node holds its own content, not an input message.", nameof(message));
        var node = new HistoryNodeRow
        {
            Id = Guid.NewGuid(), Role = role, Text = text,
            Peer = peer is null ? null : System.Text.Json.JsonSerializer.Serialize(peer),
        };
        ChatMessageRow? content = null;
        if (message is not null)
        {
            content = new ChatMessageRow
            {
                Id = Guid.NewGuid(), Message = SessionRowCodec.PayloadText(message),
                MessageFormatKind = message.Format.Kind, MessageFormatVersion = message.Format.Version, PlainText = plainText,
            };
            // The node points to the message row by id; without a message MessageId stays unset.
            node.MessageId = content.Id;
        }
        // The service links the queued input's activity, provenance and previews to the node.
        var appended = await CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn",
            new(owner.Id, Dto<HistoryNodeRowDto>(node), inputId, content is null ? null! : Dto<ChatMessageRowDto>(content)),
            cancellationToken).ConfigureAwait(false);
        var saved = Row<HistoryNodeRow>(appended.Node);
        // Previews are described against the saved node's id, and the returned grants are
        // converted and attached.
        return SessionRowCodec.ReadTurn(saved) with
        {
            Previews = DescribeHolder(appended.Previews, saved.Id),
            AttachmentGrants = Grants(appended.Grants),
        };
    }

    public async Task<IReadOnlyList<ChatMessage>> ReadTurnsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        return MessagesOf(await CallAsync<OwnerArguments, TurnWindow>(
            "sessions.ReadTurns", new(owner.Id), cancellationToken).ConfigureAwait(false));
    }

    public async Task<StoredTurnWindow> ReadRecentTurnsAsync(
        ConversationOwner owner, int limit, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // Zero is accepted as a limit here, whereas ReadTurnsBeforeAsync requires at least one.
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        var window = await CallAsync<TurnWindowArguments, TurnWindow>(
            "sessions.ReadRecentTurns", new(owner.Id, limit, null, 0), cancellationToken).ConfigureAwait(false);
        // The checked conversion raises OverflowException if the service count does not fit an
        // int.
        return new(MessagesOf(window), checked((int)window.Count));
    }

    public async Task<IReadOnlyList<ChatMessage>> ReadTurnsBeforeAsync(
        ConversationOwner owner, Guid beforeTurnId, int limit, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(beforeTurnId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        return MessagesOf(await CallAsync<TurnWindowArguments, TurnWindow>(
            "sessions.ReadTurnsBefore", new(owner.Id, limit, beforeTurnId, 0), cancellationToken).ConfigureAwait(false));
    }

    public async Task<StoredTurnWindow> ReadTurnsFromAsync(
        ConversationOwner owner, int fromSequence, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentOutOfRangeException.ThrowIfNegative(fromSequence);
        var window = await CallAsync<TurnWindowArguments, TurnWindow>(
            "sessions.ReadTurnsFrom", new(owner.Id, int.MaxValue, null, fromSequence),
            cancellationToken).ConfigureAwait(false);
        return new(MessagesOf(window), checked((int)window.Count));
    }

    public async Task<IReadOnlyList<StoredTurn>> ReadTurnPointsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var window = await CallAsync<OwnerArguments, TurnWindow>(
            "sessions.ReadTurnPoints", new(owner.Id), cancellationToken).ConfigureAwait(false);
        // Turn points are read as plain nodes, without the previews and grants that
        // AppendTurnAsync attaches.
        return window.Nodes.Select(node => SessionRowCodec.ReadTurn(Row<HistoryNodeRow>(node))).ToArray().AsReadOnly();
    }

}
