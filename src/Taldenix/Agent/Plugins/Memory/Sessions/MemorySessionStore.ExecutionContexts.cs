/*
 * Handles execution contexts, checkpoints, model responses, session attention and open human
 * questions for the session store. Most public methods validate their arguments locally, forward a
 * named "sessions.*" call through CallAsync, and turn the returned DTOs into stored snapshot types
 * with Row<T> and SessionRowCodec. Two paths run inside a transaction instead.
 * SettleToolReturnsAsync edits the prompt queue through QueueTransactionAsync. CommitContextAsync
 * runs PrepareCommitAsync, which checks the current context row, settles usage and can move the
 * session's selection, and then sends those tracked changes with the commit call.
 */
using System.Collections.Concurrent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore
    : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
        IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Settles runtime-only return rows and removes their prompt rows in one
    /// committed transaction.
    /// </summary>
    public async Task<StoredPromptQueueSnapshot> SettleToolReturnsAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(runId);
        // Enum.IsDefined also rejects integers cast to InputRunOutcome that match no named member,
        // so only real outcomes reach the codec.
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }
        // The lambda returns whether any tool-return row matched this run. The caller gets only
        // the Queue snapshot from the transaction result.
        return (await QueueTransactionAsync(
            "SettleToolReturns",
            owner,
            (_, queue) =>
            {
                var changed = false;
                // Only rows whose Kind is ToolReturn are looked at. Input rows of other kinds keep
                // their prompts untouched.
                foreach (var row in queue.Inputs.Values.Where(row =>
                    IsToolReturnKind(row.Kind)))
                {
                    // QueuedOf may give null. The codec decides both flags from the row, this
                    // prompt, runId and outcome.
                    var prompt = queue.QueuedOf(row.Id);
                    var (matched, remove) = SessionRowCodec
                        .SettleToolReturnRow(row, prompt, runId, outcome);
                    if (remove) queue.Remove(prompt!);
                    // changed stays true once any row matched, even if later rows match nothing.
                    changed |= matched;
                }
                // The queue advances at most once per call, after every return row is settled, and
                // not at all when nothing matched.
                if (changed) queue.Advance();
                return changed;
            },
            cancellationToken)
            .ConfigureAwait(false)).Queue;
    }

    public async Task<IReadOnlyList<HumanQuestionSnapshot>>
        ReadOpenHumanQuestionsAsync(
            string pluginId,
            CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        // Each returned row is converted to a HumanQuestionRow and decoded, keeping the order the
        // call returned them in.
        return Array.AsReadOnly((await CallAsync<PluginArguments, HumanQuestionList>(
            "sessions.ReadOpenHumanQuestions",
            new PluginArguments(pluginId),
            cancellationToken).ConfigureAwait(false))
            .Questions.Select(row =>
                SessionRowCodec.ReadHumanQuestion(
                    Row<HumanQuestionRow>(row))).ToArray());
    }

    public async Task<IReadOnlyList<Guid>> TouchHumanQuestionSessionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        // The ids come back exactly as the call returned them, with no local filtering.
        return (await CallAsync<PluginArguments, IdList>(
            "sessions.TouchHumanQuestionSessions",
            new PluginArguments(pluginId),
            cancellationToken).ConfigureAwait(false)).Ids;
    }

    public async Task<IReadOnlyDictionary<Guid, SessionAttentionEvidence>>
        ReadSessionAttentionAsync(
            IReadOnlySet<string> hiddenPluginIds,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hiddenPluginIds);
        // A null session id asks about all sessions, unlike the single-session overload below.
        // ToDictionary throws if the call returns the same SessionId twice.
        return (await CallAsync<AttentionArguments, AttentionList>(
            "sessions.ReadSessionAttention",
            new AttentionArguments(null, hiddenPluginIds.ToArray()),
            cancellationToken).ConfigureAwait(false)).Sessions.ToDictionary(
            row => row.SessionId,
            row => new SessionAttentionEvidence(
                row.Activity,
                row.OpenQuestion));
    }

    public async Task<SessionAttentionEvidence?> ReadSessionAttentionAsync(
        Guid sessionId,
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        ArgumentNullException.ThrowIfNull(hiddenPluginIds);
        // SingleOrDefault gives null when no row matches sessionId. It throws if more than one row
        // matches.
        var row = (await CallAsync<AttentionArguments, AttentionList>(
            "sessions.ReadSessionAttentionOfSession",
            new AttentionArguments(sessionId, hiddenPluginIds.ToArray()),
            cancellationToken).ConfigureAwait(false)).Sessions.SingleOrDefault(
            candidate => candidate.SessionId == sessionId);
        return row is null
            ? null
            : new SessionAttentionEvidence(row.Activity, row.OpenQuestion);
    }

    static bool IsToolReturnKind(InputOriginKind kind) => kind
        is InputOriginKind.ToolReturn;

    /// <summary>
    /// Bumps the session's activity counter inside tx and returns the new value, e.g. 41 becomes
    /// 42. The checked addition throws OverflowException at long.MaxValue instead of wrapping
    /// negative. A missing session row throws KeyNotFoundException.
    /// </summary>
    static long NextActivity(SessionTransaction tx, Guid owner)
    {
        var session = tx.Get<SessionRow>(owner) ??
            throw new KeyNotFoundException(
                "The conversation does not exist.");
        session.ActivitySequence = checked(
            session.ActivitySequence + 1);
        return session.ActivitySequence;
    }

    public async Task<StoredExecutionContext> CreateExecutionContextAsync(
        ConversationOwner owner,
        ExecutionContextConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateConfiguration(configuration);
        // The configuration is serialized together with the current format version, so the stored
        // text records which format wrote it.
        var row = Row<ExecutionContextRow>(await CallAsync<CreateContextArguments,
            ExecutionContextRowDto>("sessions.CreateExecutionContext",
            new CreateContextArguments(
                owner.Id,
                StoredExecutionConfiguration.Write(configuration),
                StoredExecutionConfiguration.CurrentFormatVersion),
            cancellationToken).ConfigureAwait(false));
        return SessionRowCodec.ExecutionContextOf(row, null, null);
    }

    public async Task<IReadOnlyList<StoredExecutionContext>> ListContextsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // Each context state is converted with no prepared context, the same as in
        // ReadContextAsync.
        return Array.AsReadOnly((await CallAsync<OwnerArguments, ContextList>(
            "sessions.ListContexts",
            new OwnerArguments(owner.Id),
            cancellationToken).ConfigureAwait(false)).Contexts.Select(
                state => ContextOf(state, null)).ToArray());
    }

    public async Task<StoredExecutionContext?> ReadContextAsync(
        Guid contextId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(contextId);
        var result = await CallAsync<IdArguments, ContextResult>(
            "sessions.ReadContext", new IdArguments(contextId),
            cancellationToken).ConfigureAwait(false);
        // A null Context in the result means no such context, and the caller gets null rather than
        // an exception.
        return result.Context is null
            ? null
            : ContextOf(result.Context, null);
    }

    public async Task<IReadOnlyList<ExecutionContextSnapshot>>
        ListExecutionContextSnapshotsAsync(
            ConversationOwner owner,
            CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var snapshots = await CallAsync<OwnerArguments, ContextSnapshots>(
            "sessions.ListExecutionContextSnapshots",
            new OwnerArguments(owner.Id),
            cancellationToken).ConfigureAwait(false);
        // Every snapshot is decoded against the CurrentContextId from the same response, so at
        // most the rows matching that id are marked current.
        return Array.AsReadOnly(snapshots.Contexts.Select(row =>
            SessionRowCodec.ReadContextSnapshot(
                Row<ExecutionContextRow>(row),
                snapshots.CurrentContextId)).ToArray());
    }

    public async Task<StoredModelContext?> ReadModelContextAsync(
        ConversationOwner owner,
        Guid contextId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        var read = await CallAsync<OwnerContextArguments, ModelContextRows>(
            "sessions.ReadModelContext",
            new OwnerContextArguments(owner.Id, contextId),
            cancellationToken).ConfigureAwait(false);
        // A missing context gives null, even if responses were returned.
        if (read.Context is null) return null;
        var context = ContextOf(read.Context, null);
        // Combines three parts: the snapshot judged against SelectedContextId, the portable
        // context from ContextOf, and each response's Execution decoded in the order returned.
        return new StoredModelContext(
            SessionRowCodec.ReadContextSnapshot(
                Row<ExecutionContextRow>(read.Context.Context),
                read.SelectedContextId),
            context.CurrentPortableContext,
            Array.AsReadOnly(read.Responses.Select(row =>
                SessionRowCodec.Decode<ResponseExecutionIdentity>(
                    row.Execution)).ToArray()));
    }

    public async Task<StoredContextSelection> ReadCurrentContextAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var selection = await CallAsync<OwnerArguments,
            ContextSelectionDto>("sessions.ReadCurrentContext",
            new OwnerArguments(owner.Id), cancellationToken)
            .ConfigureAwait(false);
        // The revision is returned even when no context is selected, so a caller can still pass it
        // as the expected revision later.
        return new StoredContextSelection(
            owner,
            selection.Revision,
            selection.Context is null
                ? null
                : ContextOf(selection.Context, null));
    }

    public async Task<StoredContextSelection> ActivateContextAsync(
        ConversationOwner owner,
        long expectedSelectionRevision,
        Guid contextId,
        long expectedStoreVersion,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        // Both expected values are sent to the call for comparison. Only negative values are
        // rejected here.
        ArgumentOutOfRangeException.ThrowIfNegative(
            expectedSelectionRevision);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedStoreVersion);
        var selection = await CallAsync<ActivateContextArguments,
            ContextSelectionDto>("sessions.ActivateContext",
            new ActivateContextArguments(
                owner.Id,
                expectedSelectionRevision,
                contextId,
                expectedStoreVersion),
            cancellationToken).ConfigureAwait(false);
        return new StoredContextSelection(
            owner,
            selection.Revision,
            selection.Context is null
                ? null
                : ContextOf(selection.Context, null));
    }

    public Task<StoredExecutionContext> CommitContextAsync(
        ContextCommit commit,
        CancellationToken cancellationToken = default)
    {
        // Preparing the commit happens before the transaction opens, so bad commit input throws
        // before any store call.
        var prepared = SessionRowCodec.PrepareContextCommit(commit);
        return TransactAsync(async (tx, token) =>
        {
            // No expected owner is passed, so the ownership check is skipped. mirrorSelection is
            // false, so the session's selection is not changed inside the transaction, though
            // ExpectedSelectionRevision still travels in the request.
            var request = await PrepareCommitAsync(
                tx, prepared, null, token, false).ConfigureAwait(false);
            // Any usage rows written during preparation are taken from tx and sent in this same
            // call. null is sent when preparation changed nothing.
            var state = await tx
                .CallAsync<CommitContextArguments, ContextStateDto>(
                    "sessions.CommitContext",
                    new CommitContextArguments(
                        request,
                        tx.Changed ? tx.TakeChanges() : null),
                    token).ConfigureAwait(false);
            return ContextOf(state, prepared.Context);
        }, cancellationToken);
    }

    public async Task<StoredContextCheckpoint?> ReadCheckpointAsync(
        Guid checkpointId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(checkpointId);
        var result = await CallAsync<IdArguments, CheckpointResult>(
            "sessions.ReadCheckpoint", new IdArguments(checkpointId),
            cancellationToken).ConfigureAwait(false);
        return CheckpointOf(result.Checkpoint, result.Context, null);
    }

    public async Task<StoredNativeCheckpoint?> ReadNativeCheckpointAsync(
        ConversationOwner owner,
        Guid contextId,
        string? boundaryId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        if (boundaryId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(boundaryId);
        }
        var result = await CallAsync<NativeCheckpointArguments,
            NativeCheckpointResult>("sessions.ReadNativeCheckpoint",
            new NativeCheckpointArguments(owner.Id, contextId, boundaryId),
            cancellationToken).ConfigureAwait(false);
        return NativeOf(result.Checkpoint, result.Context, null);
    }

    async Task<ContextCommitDto> PrepareCommitAsync(
        SessionTransaction tx,
        SessionRowCodec.PreparedContextCommit prepared,
        ConversationOwner? expectedOwner,
        CancellationToken token,
        bool mirrorSelection = true)
    {
        var commit = prepared.Commit;
        // A history cutoff is accepted only when the commit carries a context and its
        // configuration is host-owned.
        if (commit.HistoryBeforeTurnId is not null &&
            (prepared.Context is null || commit.Configuration.Ownership !=
                LlmAgentOwnership.Host))
            throw new ArgumentException(
                "A history cutoff requires a host-owned context " +
                "checkpoint.", nameof(prepared));
        // The current row is read through tx, so the version checks below run against the state
        // this transaction sees.
        var currentRow = (await tx.CallAsync<IdArguments, ContextResult>(
            "sessions.ReadContext", new IdArguments(
                commit.ExecutionContextId), token)
            .ConfigureAwait(false)).Context?.Context;
        if (currentRow is null)
            throw new KeyNotFoundException(
                $"Context {commit.ExecutionContextId} does not exist.");
        var row = Row<ExecutionContextRow>(currentRow);
        tx.Untrack<ExecutionContextRow>(row.Id);
        // The owner check applies only when the caller supplies an owner. CommitContextAsync
        // passes null here.
        if (expectedOwner is not null &&
            row.OwnerId != expectedOwner.Id)
            throw new ArgumentException(
                "The completed context belongs to a different " +
                "conversation.", nameof(prepared));
        // Optimistic concurrency check: if the row is at store version 7 and the commit expects 6,
        // this throws before any usage is settled.
        if (row.StoreVersion != commit.ExpectedStoreVersion)
            throw new SessionStoreConcurrencyException(
                $"Context {row.Id} is at store version {row.StoreVersion}, " +
                $"not {commit.ExpectedStoreVersion}.");
        var owner = new ConversationOwner(row.OwnerId);
        var usage = commit.Usage;
        if (usage is not null)
        {
            // Usage rows are loaded into tx first, because SettleUsage and WriteUsageSummary work
            // on the rows tracked there.
            await ReadUsageRowsAsync(tx, owner, token)
                .ConfigureAwait(false);
            SettleUsage(tx, owner, usage);
            WriteUsageSummary(tx, owner);
        }
        // The configuration stored on the row and the commit's configuration are handed to
        // ValidateSameContext, which decides whether they describe the same context.
        var stored = SessionRowCodec.ReadConfiguration(row);
        SessionRowCodec.ValidateSameContext(
            stored,
            commit.Configuration);
        // The selection moves only when mirroring is on and the commit names an expected revision.
        // If the session row is missing, this step is skipped without error.
        if (mirrorSelection &&
            commit.ExpectedSelectionRevision is { } expectedSelection)
        {
            var session = tx.Get<SessionRow>(row.OwnerId);
            if (session is not null)
            {
                if (session.ContextSelectionRevision !=
                    expectedSelection)
                    throw new SessionStoreConcurrencyException(
                        "The conversation's selected context changed before " +
                        "activation.");
                // The revision goes up only when the selection really changes. For example,
                // revision 3 with another context selected becomes 4 with this one, while
                // reselecting the same context leaves it at 3.
                if (session.CurrentContextId != row.Id)
                {
                    session.CurrentContextId = row.Id;
                    session.ContextSelectionRevision = checked(
                        session.ContextSelectionRevision + 1L);
                }
            }
        }
        // Each call puts two new Guids into the request, so no two prepared commits share them.
        return new ContextCommitDto(
            row.Id,
            commit.ExpectedStoreVersion,
            expectedOwner?.Id,
            prepared.Configuration,
            prepared.Context is null ? null
                : Split(prepared.Context),
            prepared.NativeHandle,
            commit.NativeHandle?.BoundaryId,
            commit.ClearsNativeHandle,
            commit.ExpectedSelectionRevision,
            commit.HistoryBeforeTurnId,
            Guid.NewGuid(),
            Guid.NewGuid());
    }

    /// <summary>
    /// Forwards to RecordResponseAsync with the arguments reordered, and plainText goes last.
    /// </summary>
    public Task<RecordedResponse> RecordModelResponseAsync(
        ConversationOwner owner,
        ResponseExecutionIdentity execution,
        InferencePayload message,
        string text,
        IReadOnlyList<PreparedAttachmentPreview> previews,
        Guid? responseId,
        string? plainText,
        CancellationToken cancellationToken = default)
        => RecordResponseAsync(owner, execution, text, responseId, message, previews, cancellationToken, plainText);

    public async Task<IReadOnlyList<StoredResponse>> ReadModelResponsesAsync(
        ConversationOwner owner,
        Guid? contextId = null,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // A null contextId is allowed and is passed to the call as null. Only a supplied id is
        // validated.
        if (contextId is not null) SessionRowCodec.ValidateId(contextId.Value);
        var rows = await CallAsync<ResponsesArguments, ResponseRows>(
            "sessions.ReadModelResponses",
            new ResponsesArguments(owner.Id, contextId),
            cancellationToken).ConfigureAwait(false);
        // A response whose message row is missing throws, as in the transcript read.
        var messages = rows.Messages.Select(Row<ChatMessageRow>).ToDictionary(row => row.Id);
        // Responses keep the order the call returned them in. ToDictionary above throws if two
        // message rows share an Id.
        return Array.AsReadOnly(rows.Responses.Select(Row<ModelResponseRow>)
            .Select(row => SessionRowCodec.ReadResponse(row, messages[row.MessageId], owner)).ToArray());
    }

    /// <summary>
    /// Converts each attachment preview's inner Preview into a row DTO through the codec, one DTO
    /// per preview, in input order.
    /// </summary>
    static PreviewRecordRowDto[] HistoryPreviews(
        IEnumerable<PreparedAttachmentPreview> previews) => previews
        .Select(preview => Dto<PreviewRecordRowDto>(
            SessionRowCodec.WritePreview(preview.Preview)))
        .ToArray();
}
