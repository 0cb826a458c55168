/*
 * Adapts a native agent session to the ILlmAgentSession contract while keeping this conversation's
 * own identity, saved history and usage totals. A turn runs as a background task that pushes
 * events into an unbounded channel, and the caller's enumeration drains that channel. Before each
 * turn the saved history's context status is checked. Unless supplied context must be preserved,
 * history is compacted, the inner session is closed, and a new one is opened seeded with the
 * compacted context. A semaphore admits one turn or compaction at a time. A lock guards the inner
 * session, the active turn and the retirement task.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Wraps a native Antigravity agent session. The backend session may be replaced after
/// compaction while the conversation keeps its own identity and saved history.
/// </summary>
internal sealed class AntigravityConversation : ILlmAgentSession
{
    private readonly LlmConnection _connection;
    private readonly AntigravityCliLlmClient _chat;
    /// <summary>
    /// Session factory taking the opening context and an optional conversation id to resume;
    /// OpenAsync passes the resume id, OpenNewAsync always passes null.
    /// </summary>
    private readonly Func<LlmAgentContext, string?, CancellationToken, Task<AntigravityAgentSession>> _open;
    private readonly string _modelId;
    private readonly LlmAgentExecutionOptions _execution;
    private readonly string? _resumeConversationId;
    /// <summary>
    /// Event observation is served from this object rather than the inner session, so observers
    /// survive session replacement.
    /// </summary>
    private readonly NoAgentResources _resources = new(LlmAgentResourceStopStatus.Unsupported);
    /// <summary>
    /// The conversation's own record of entries and revisions; it outlives every replacement of
    /// _inner and seeds each new one.
    /// </summary>
    private readonly SavedConversation _history;
    private readonly ConversationCompactor _compactor;
    /// <summary>
    /// Admits one turn or compaction; callers use Wait(0), so a second caller fails immediately
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _slot = new(1, 1);
    /// <summary>
    /// Guards _inner, _turn and _retirement; it is held only for field reads and writes, never
    /// across an await.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Null before opening, between CloseInnerAsync and the next install, and after retirement;
    /// Inner() throws in all those windows.
    /// </summary>
    private AntigravityAgentSession? _inner;
    /// <summary>
    /// Non-null marks the conversation as disposed; every public entry that checks it throws
    /// ObjectDisposedException.
    /// </summary>
    private Task? _retirement;
    /// <summary>
    /// The running turn, read by the compaction callbacks so measurement uses that turn's model and
    /// pending input.
    /// </summary>
    private ActiveTurn? _turn;

    internal AntigravityConversation(string connectionId, LlmConnection connection,
        AntigravityCliLlmClient chat, LearnedModelContext learned, string modelId,
        LlmAgentExecutionOptions execution, ILlmConversationTranscript transcript, LlmAgentContext history,
        string? resumeConversationId,
        Func<LlmAgentContext, string?, CancellationToken, Task<AntigravityAgentSession>> open)
    {
        _connection = connection;
        _chat = chat;
        _open = open;
        _modelId = modelId;
        // A null options object falls back to defaults, so Preserve can always read ContextPolicy.
        _execution = execution ?? new LlmAgentExecutionOptions();
        _resumeConversationId = resumeConversationId;
        // History gets an empty framing and no resources; per-model limits come from the static
        // limits lookup passed as the model delegate.
        _history = new SavedConversation(connectionId, connection, chat, learned,
            _execution, framing: string.Empty, resources: null, model: AntigravityModelLimits.Get,
            history: history);
        // The compactor's measure, side-request and estimate callbacks are bound to this instance,
        // and two of them read _turn at call time.
        _compactor = new ConversationCompactor(
            MeasureForCompactionAsync,
            SideRequestAsync,
            EstimateTextAsync,
            transcript);
    }

    /// <summary>The conversation thread identifier assigned by the agent session.</summary>
    public string ThreadId { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string SessionId => ThreadId;
    /// <inheritdoc />
    public LlmCompactionResponsibility CompactionResponsibility =>
        LlmCompactionResponsibility.Provider;
    /// <summary>
    /// When true, the automatic pre-turn compaction is skipped even if the status reports it is
    /// needed; CompactNowAsync does not consult it.
    /// </summary>
    private bool Preserve => _execution.ContextPolicy.PreserveSuppliedContext;

    /// <summary>Opens the first native thread or resumes a specific one at construction.</summary>
    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        // A resume opens with an empty context and installs without replacing saved history.
        // Otherwise a fresh session is opened from the saved history.
        if (_resumeConversationId is { } conversationId)
        {
            var resumed = await _open(new LlmAgentContext(), conversationId, cancellationToken)
                .ConfigureAwait(false);
            await InstallAsync(resumed, new LlmAgentContext(), replaceHistory: false, resumedNatively: true)
                .ConfigureAwait(false);
        }
        else await EnsureOpenAsync(cancellationToken).ConfigureAwait(false);
        // ThreadId is assigned only here, so later sessions installed by compaction never change
        // it and every event keeps the original id.
        ThreadId = Inner().ThreadId;
    }

    /// <inheritdoc />
    public Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        AntigravityAgentSession? inner;
        LlmAgentCapabilities adapter = AntigravityNativeAgent.Capabilities;
        using (_sync.EnterScope()) inner = _inner;
        // Native resume is advertised only while the installed session still owns the original
        // thread; after compaction swaps sessions, or with no session, it is reported unsupported.
        var report = inner is not null && inner.ThreadId == ThreadId
            ? adapter
            : adapter with { SupportsNativeResume = InferenceSupport.Unsupported };
        return Task.FromResult(report);
    }

    /// <inheritdoc />
    public Task<LlmAgentContextStatus> GetContextStatusAsync(
        LlmAgentTurnRequest? prospectiveTurn = null, CancellationToken cancellationToken = default)
    {
        // Status is computed from saved history alone with observe: false; the turn path uses
        // observe: true instead.
        ObjectDisposedException.ThrowIf(_retirement is not null, this);
        var modelId = string.IsNullOrWhiteSpace(prospectiveTurn?.ModelId) ? _modelId : prospectiveTurn.ModelId;
        LlmChatMessage? pending = prospectiveTurn is null ? null :
            ManagedAgentSession.UserMessage(ClientTools.Snapshot(prospectiveTurn));
        return _history.StatusAsync(modelId, pending, observe: false, cancellationToken);
    }

    /// <inheritdoc />
    public Task<LlmRequestAccounting> MeasureContextAsync(LlmAgentContext proposedContext,
        CancellationToken cancellationToken = default)
        => Inner().MeasureContextAsync(proposedContext, cancellationToken);

    /// <inheritdoc />
    public Task<LlmAgentContext> CaptureContextAsync(LlmAgentContextCaptureOptions? options = null,
        CancellationToken cancellationToken = default) => throw NativeAgentContract.UnsupportedContext(cancellationToken);

    /// <inheritdoc />
    public Task ReplaceContextAsync(LlmAgentContext context, long expectedRevision,
        CancellationToken cancellationToken = default) => throw NativeAgentContract.UnsupportedContext(cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(LlmAgentTurnContinuation continuation,
        CancellationToken cancellationToken = default) => NativeAgentContract.UnsupportedContinuation(cancellationToken);

    /// <inheritdoc />
    public Task SteerAsync(string turnId, IReadOnlyList<LlmAgentContent> input,
        IReadOnlyList<LlmMessageAttachment> attachments,
        CancellationToken cancellationToken = default)
        => Inner().SteerAsync(turnId, input, attachments, cancellationToken);

    /// <inheritdoc />
    public Task InterruptAsync(string turnId, CancellationToken cancellationToken = default)
        => Inner().InterruptAsync(turnId, cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
        CancellationToken cancellationToken = default) => _resources.ObserveAsync(cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(CancellationToken cancellationToken = default)
        => Inner().GetResourcesAsync(cancellationToken);

    /// <inheritdoc />
    public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(string resourceId, string? cursor,
        CancellationToken cancellationToken = default)
        => Inner().ReadResourceOutputAsync(resourceId, cursor, cancellationToken);

    /// <inheritdoc />
    public Task<LlmAgentResourceStopStatus> StopResourceAsync(string resourceId,
        CancellationToken cancellationToken = default)
        => Inner().StopResourceAsync(resourceId, cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(LlmAgentTurnRequest request,
        CancellationToken cancellationToken = default) => ProduceTurnAsync(request, cancellationToken);

    /// <summary>
    /// Because this is an async iterator, the null check, the disposal check and the slot
    /// acquisition run only when the caller starts enumerating.
    /// </summary>
    private async IAsyncEnumerable<LlmAgentEvent> ProduceTurnAsync(LlmAgentTurnRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Snapshot small arguments before a client continuation or any uncertain
        // message-send boundary can let a caller mutate them.
        request = ClientTools.Snapshot(request);
        ObjectDisposedException.ThrowIf(_retirement is not null, this);
        // A zero timeout makes a busy session fail at once; a canceled token throws here before
        // anything is allocated.
        if (!_slot.Wait(0, cancellationToken))
            throw new InvalidOperationException("The session is running or paused.");

        // Unbounded so the background writer's TryWrite never fails for capacity; this enumerator
        // is the only reader.
        var events = Channel.CreateUnbounded<LlmAgentEvent>(new UnboundedChannelOptions { SingleReader = true });
        // The linked source lets the finally block stop background work when the consumer quits
        // early, even if the caller's token never fires.
        var token = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var turn = new ActiveTurn(Guid.NewGuid().ToString("N"),
            string.IsNullOrWhiteSpace(request.ModelId) ? _modelId : request.ModelId, events.Writer, token.Token);
        Task running;
        try
        {
            using (_sync.EnterScope()) _turn = turn;
            running = RunAsync(turn, request);
        }
        catch { token.Dispose(); _slot.Release(); throw; }
        try
        {
            // Enumeration ends when RunAsync completes the writer; a failure passed to TryComplete
            // is rethrown here to the consumer.
            await foreach (var item in events.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return item;
        }
        finally
        {
            // Runs on normal end, error or early disposal by the consumer. It cancels, then awaits
            // the background task, which never faults. Only then does it clear _turn and release
            // the slot, so no new turn starts before cleanup finishes.
            await token.CancelAsync().ConfigureAwait(false);
            await running.ConfigureAwait(false);
            using (_sync.EnterScope()) _turn = null;
            token.Dispose();
            _slot.Release();
        }
    }

    /// <summary>
    /// Every exception, including cancellation, is routed into the channel's completion rather than
    /// faulting the returned task.
    /// </summary>
    private async Task RunAsync(ActiveTurn turn, LlmAgentTurnRequest request)
    {
        Exception? failure = null;
        try { await RunTurnCoreAsync(turn, request).ConfigureAwait(false); }
        catch (Exception ex) { failure = ex; }
        turn.Writer.TryComplete(failure);
    }

    private async Task RunTurnCoreAsync(ActiveTurn turn, LlmAgentTurnRequest request)
    {
        var token = turn.Token;
        // The started event is written before the inner session is ensured, stamped with the
        // conversation's ThreadId.
        turn.Write(new LlmAgentTurnStartedEvent(ThreadId, turn.Id));
        // Reopens from saved history if a previous compaction closed the inner session and failed
        // to install its replacement.
        await EnsureOpenAsync(token).ConfigureAwait(false);
        // Held as pending so the status check and any compaction measurement count the upcoming
        // message before it enters history.
        turn.PendingInput = ManagedAgentSession.UserMessage(request);
        var pending = await _history.StatusAsync(turn.ModelId, turn.PendingInput, observe: true,
            token).ConfigureAwait(false);
        turn.Write(new LlmAgentContextStatusEvent(ThreadId, turn.Id, pending));
        // A false result means CompactAsync already wrote a ProviderFailure completion, so the
        // turn ends without reaching the inner session.
        if (pending is { NeedsCompaction: true } && !Preserve && !await CompactAsync(turn).ConfigureAwait(false))
            return;
        // The user message is recorded only after compaction, so it is never folded into the
        // summary.
        _history.Upsert(new LlmAgentContextEntry(turn.Record.InputId, turn.Id, turn.PendingInput));
        turn.PendingInput = null;
        var inner = Inner();
        LlmAgentTurnCompletedEvent? completed = null;
        try
        {
            // Each inner event is first applied to the turn record, whose resulting entries are
            // upserted into history. The event is then re-stamped with this conversation's ids.
            await foreach (var item in inner.RunTurnAsync(request, token).ConfigureAwait(false))
            {
                foreach (var entry in turn.Record.Apply(item)) _history.Upsert(entry);
                switch (item)
                {
                    // Dropped, because the started event for this turn was already written.
                    case LlmAgentTurnStartedEvent:
                        break;
                    case LlmAgentTurnCompletedEvent finished:
                        // Held back until step usage has been reported to history, then emitted
                        // last.
                        completed = finished;
                        break;
                    case LlmAgentUsageEvent reported:
                        // The inner run totals are stored, and the emitted totals are widened to
                        // include usage this turn added earlier, such as compaction.
                        turn.Usage.InnerTotals = reported.RunTotals;
                        turn.Write(reported with { ThreadId = ThreadId, TurnId = turn.Id,
                            RunTotals = turn.Usage.Totals(reported.RunTotals) });
                        break;
                    case LlmAgentCompactedEvent compacted:
                        // The compacted event carries this conversation's history revision rather
                        // than the inner session's.
                        turn.Write(compacted with { ThreadId = ThreadId, TurnId = turn.Id,
                            ContextRevision = _history.Saved.Revision });
                        break;
                    default:
                        turn.Write(item with { ThreadId = ThreadId, TurnId = turn.Id });
                        break;
                }
            }
        }
        finally
        {
            // Folded in finally so the inner usage is counted even when the stream fails or is
            // canceled.
            turn.Usage.FoldInner();
        }
        // First and last step token counts are passed to history as observed reports for this
        // turn's model.
        if (inner.FirstStepUsage?.InputTokens is { } firstInput)
            _history.ObserveReport(turn.ModelId, firstInput, inner.FirstStepUsage.OutputTokens);
        if (inner.LastStepUsage?.InputTokens is { } lastInput)
            _history.ObserveReport(turn.ModelId, lastInput, inner.LastStepUsage.OutputTokens);
        // A stream that ends without a completed event becomes a provider exception, which reaches
        // the consumer through the channel.
        if (completed is null)
            throw new LlmProviderException("Antigravity CLI ended the turn without a result.",
                LlmTransport.GoogleAntigravityCli, null, "antigravity_cli_invalid_response");
        turn.Write(completed with { ThreadId = ThreadId, TurnId = turn.Id });
    }

    private async Task<bool> CompactAsync(ActiveTurn turn)
    {
        var token = turn.Token;
        var limits = _history.Limits(turn.ModelId);
        var itemId = Guid.NewGuid().ToString("N");
        CompactionResult result;
        try
        {
            // Progress text from the compactor becomes activity events that share one item id for
            // the whole compaction.
            result = await _compactor.CompactAsync(_history.Saved, turn.ModelId, turn.Id, new HashSet<string>(StringComparer.Ordinal),
                limits!, (text, _) =>
                {
                    turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, text));
                    return ValueTask.CompletedTask;
                }, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!token.IsCancellationRequested
            && (ex is CompactionFailedException or LlmProviderException))
        {
            // Usage carried by the failure is still added to the turn totals and reported before
            // the turn completes as a provider failure.
            if ((ex is CompactionFailedException failed ? failed.Usage : ((LlmProviderException)ex).Usage) is { } unknown)
            {
                turn.Usage.Add(unknown);
                turn.Write(new LlmAgentUsageEvent(ThreadId, turn.Id, Guid.NewGuid().ToString("N"), unknown,
                    turn.Usage.Totals(null)));
            }
            turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, string.Empty));
            turn.Write(new LlmAgentTurnCompletedEvent(ThreadId, turn.Id,
                LlmAgentCompletionReason.ProviderFailure, ex.Message));
            return false;
        }
        // An unchanged result keeps the current session. A changed one closes it and opens a new
        // session seeded with the compacted context, replacing saved history.
        if (result.Changed)
        {
            turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, "Applying the compacted context"));
            // If the reopen below throws, _inner stays null; the next turn's EnsureOpenAsync
            // reopens from saved history.
            await CloseInnerAsync().ConfigureAwait(false);
            var revision = await OpenNewAsync(result.Context, true, token).ConfigureAwait(false);
            var compactionId = Guid.NewGuid().ToString("N");
            // The revision returned by the install stamps the compacted event.
            turn.Write(result.ToEvent(ThreadId, turn.Id, compactionId, revision, carriesContext: true));
            if (result.Usage is not null)
            {
                turn.Usage.Add(result.Usage);
                turn.Write(new LlmAgentUsageEvent(ThreadId, turn.Id, compactionId, result.Usage, turn.Usage.Totals(null)));
            }
        }
        turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, string.Empty));
        // Recomputed against the new history, still counting the pending user message.
        var recomputed = await _history.StatusAsync(turn.ModelId, turn.PendingInput, observe: true, token)
            .ConfigureAwait(false);
        turn.Write(new LlmAgentContextStatusEvent(ThreadId, turn.Id, recomputed));
        return true;
    }

    /// <inheritdoc />
    public async Task<LlmAgentCompactedEvent?> CompactNowAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_retirement is not null, this);
        // The per-connection capability check rejects the call before the slot is taken.
        if (AntigravityCliLlmClient.ResolveCapabilities(_connection, _modelId)
            .Agent.SupportsCompactNow == InferenceSupport.Unsupported)
            throw new NotSupportedException("The selected connection disables this agent operation.");
        if (!_slot.Wait(0, cancellationToken)) throw new InvalidOperationException("The session is running or paused.");
        try
        {
            var snapshot = _history.Saved;
            var limits = _history.Limits(_modelId);
            // An empty history or an unknown limit for the model yields null with nothing changed.
            if (snapshot.Entries.Count == 0 || limits is null) return null;
            // The manual compaction is attributed to the last recorded turn. Since no turn holds
            // the slot, the callbacks fall back to _modelId.
            var lastTurnId = snapshot.Entries[^1].TurnId;
            var result = await _compactor.CompactAsync(snapshot, _modelId, lastTurnId, new HashSet<string>(StringComparer.Ordinal), limits, static (_, _) => ValueTask.CompletedTask,
                cancellationToken).ConfigureAwait(false);
            if (!result.Changed) return null;
            await CloseInnerAsync().ConfigureAwait(false);
            // A failed native replacement aborts the public compaction instead of
            // returning a context the restored Antigravity thread cannot continue.
            var revision = await OpenNewAsync(result.Context, replaceHistory: true, cancellationToken)
                .ConfigureAwait(false);
            return result.ToEvent(ThreadId, lastTurnId, Guid.NewGuid().ToString("N"),
                revision, carriesContext: true);
        }
        finally { _slot.Release(); }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The ??= under the lock makes disposal idempotent; concurrent callers all await the same
        // retirement task.
        using (_sync.EnterScope())
            _retirement ??= RetireAsync();
        return new ValueTask(_retirement);
    }

    private async Task RetireAsync()
    {
        AntigravityAgentSession? session;
        // The session is detached under the lock and disposed outside it, so no await happens
        // while the lock is held.
        using (_sync.EnterScope()) { session = _inner; _inner = null; }
        _resources.Dispose();
        if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Also throws in the gap between closing and reinstalling a session, not only after disposal.
    /// </summary>
    private AntigravityAgentSession Inner()
    {
        using (_sync.EnterScope())
            return _inner ?? throw new ObjectDisposedException(nameof(AntigravityConversation));
    }

    private async Task EnsureOpenAsync(CancellationToken cancellationToken)
    {
        using (_sync.EnterScope())
            if (_inner is not null) return;
        await OpenNewAsync(_history.Saved, replaceHistory: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<long> OpenNewAsync(LlmAgentContext opening, bool replaceHistory,
        CancellationToken cancellationToken)
    {
        var session = await _open(opening, null, cancellationToken).ConfigureAwait(false);
        return await InstallAsync(session, opening, replaceHistory, resumedNatively: false).ConfigureAwait(false);
    }

    private async Task<long> InstallAsync(AntigravityAgentSession session, LlmAgentContext opening,
        bool replaceHistory, bool resumedNatively)
    {
        // A session opened while disposal was starting is disposed here instead of installed, and
        // the caller gets ObjectDisposedException.
        using (_sync.EnterScope())
            if (_retirement is null)
            {
                _inner = session;
                // Returns the history revision produced by the install, which compaction events
                // report.
                return _history.Install(opening, replaceHistory, resumedNatively);
            }
        await session.DisposeAsync().ConfigureAwait(false);
        throw new ObjectDisposedException(nameof(AntigravityConversation));
    }

    private async Task CloseInnerAsync()
    {
        AntigravityAgentSession? session;
        using (_sync.EnterScope()) { session = _inner; _inner = null; }
        if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
    }

    private ValueTask<long> MeasureForCompactionAsync(LlmAgentContext context, CancellationToken cancellationToken)
    {
        ActiveTurn? turn;
        using (_sync.EnterScope()) turn = _turn;
        // Measures with the active turn's model and pending message, or with the conversation
        // model and no extra message when idle.
        return _history.MeasureAsync(context, turn?.ModelId ?? _modelId,
            turn?.PendingInput is null ? [] : [turn.PendingInput], cancellationToken);
    }

    private Task<LlmChatResult> SideRequestAsync(LlmChatRequest request, CancellationToken cancellationToken)
        => SummaryRequest.ReadAsync(_chat.StreamAsync(_connection, request, cancellationToken), cancellationToken);

    private ValueTask<long?> EstimateTextAsync(string text, CancellationToken cancellationToken)
    {
        ActiveTurn? turn;
        using (_sync.EnterScope()) turn = _turn;
        return _history.EstimateTextAsync(turn?.ModelId ?? _modelId, text, cancellationToken);
    }
    /// <summary>
    /// Per-turn state shared between the consuming enumerator, the background run and the
    /// compaction callbacks.
    /// </summary>
    private sealed class ActiveTurn(string id, string modelId,
        ChannelWriter<LlmAgentEvent> writer, CancellationToken token)
    {
        public string Id { get; } = id;
        public string ModelId { get; } = modelId;
        /// <summary>
        /// Converts this turn's events into history entries; the input id it exposes keys the user
        /// message entry.
        /// </summary>
        public TurnRecord Record { get; } = new(id, false);
        public ChannelWriter<LlmAgentEvent> Writer { get; } = writer;
        public CancellationToken Token { get; } = token;
        public TurnUsage Usage { get; } = new();
        public LlmChatMessage? PendingInput { get; set; }

        /// <summary>
        /// The TryWrite result is ignored, so writes after the channel completes are silently
        /// dropped.
        /// </summary>
        public void Write(LlmAgentEvent item) => Writer.TryWrite(item);
    }
}
