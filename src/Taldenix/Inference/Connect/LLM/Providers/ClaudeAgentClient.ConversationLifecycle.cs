/*
 * Runs the conversation's resident Claude CLI process through its life: opening it, swapping it
 * for a fresh one resumed from the saved or compacted history, retiring it, and forwarding one
 * turn's events. Each opened process gets a generation number. Its callbacks (Record,
 * SteerSettled, BeforeResultsAsync) carry that number, and events whose number no longer matches
 * _generation are dropped, so a closed process cannot write into history. _sync guards _inner,
 * _generation, _turn, _catalog and _retirement. _slot keeps a between-turn compaction from
 * overlapping a turn. The helpers near the end choose a model id, measure context and keep
 * per-turn state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    private sealed partial class ClaudeConversation : ILlmAgentSession
    {
        /// <summary>
        /// Replaces the process during a turn: it closes the current one, compacts the saved
        /// history if the model has limits, and reopens from the result. Progress, usage and status
        /// are reported on the turn's channel. It returns false only when compaction throws a
        /// CompactionFailedException or LlmProviderException before cancellation; it then writes a
        /// ProviderFailure completion and leaves no process open.
        /// </summary>
        private async Task<bool> ReopenAsync(ActiveTurn turn)
        {
            var token = turn.Token;
            // A null result means no limits are known, so compaction is skipped and the saved
            // history is reopened unchanged.
            var limits = _history.Limits(turn.ModelId);
            // The close happens before compaction. On the false path _inner therefore stays null,
            // and EnsureOpenAsync would reopen from the saved history.
            await CloseInnerAsync();
            var source = _history.Saved;
            var protectedEntries = ConversationCompactor.ProtectedEntries(source, turn.Id, _toolsByName);
            // Every activity event of this reopen shares this id, including the empty-text one
            // written after the reopen.
            var itemId = Guid.NewGuid().ToString("N");

            CompactionResult? outcome = null;
            if (limits is not null)
            {
                try
                {
                    outcome = await _compactor.CompactAsync(
                        source, turn.ModelId, turn.Id, protectedEntries, limits,
                        (text, stageToken) =>
                        {
                            // The compactor's progress text is relayed as activity; the stage
                            // token is not used.
                            turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, text));
                            return ValueTask.CompletedTask;
                        },
                        token);
                }
                catch (Exception exception) when (!token.IsCancellationRequested
                    && exception is CompactionFailedException or LlmProviderException)
                {
                    // Usage from the failed attempt is still added to the turn totals before the
                    // failure is reported.
                    var usage = exception is CompactionFailedException failed
                        ? failed.Usage
                        : ((LlmProviderException)exception).Usage;
                    if (usage is not null)
                    {
                        turn.Usage.Add(usage);
                        turn.Write(new LlmAgentUsageEvent(
                            ThreadId, turn.Id, Guid.NewGuid().ToString("N"), usage, turn.Usage.Totals(null)));
                    }
                    turn.Write(new LlmAgentTurnCompletedEvent(
                        ThreadId, turn.Id, LlmAgentCompletionReason.ProviderFailure, exception.Message));
                    return false;
                }
            }

            // Covers both "no limits" (outcome null) and "compaction left the context as is". In
            // either case the process reopens from source with replaceHistory false.
            var changed = outcome is { Changed: true };
            var opening = changed ? outcome!.Context : source;
            if (changed)
            {
                turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, "Applying the compacted context"));
            }
            var revision = await OpenAndInstallAsync(
                opening, replaceHistory: changed, token, identity: null);

            turn.Record.Close();
            if (limits is not null)
            {
                // Written only when compaction was attempted, after the new process is installed.
                turn.Write(new LlmAgentActivityEvent(ThreadId, turn.Id, itemId, string.Empty));
            }

            if (changed)
            {
                LogCompaction(_owner.Logger, _connectionId, ThreadId, "during a turn", turn.ModelId,
                    outcome!.DroppedMessageCount, outcome.ShortenedToolOutputCount,
                    limits!.TargetTokens, limits.TriggerTokens, limits.Window);
                var compactedId = Guid.NewGuid().ToString("N");
                // The event carries the revision returned by Install, so it matches the installed
                // history.
                turn.Write(Compacted(turn.Id, compactedId, revision, outcome));
                if (outcome.Usage is not null)
                {
                    turn.Usage.Add(outcome.Usage);
                    turn.Write(new LlmAgentUsageEvent(
                        ThreadId, turn.Id, compactedId, outcome.Usage, turn.Usage.Totals(null)));
                }
            }

            // The pending input is passed, so the status counts a message the history does not
            // hold yet.
            var status = await _history.StatusAsync(turn.ModelId, turn.PendingInput, true, token);
            turn.Write(new LlmAgentContextStatusEvent(ThreadId, turn.Id, status));
            LogStatus("after reopen", turn.ModelId, status);
            return true;
        }

        /// <summary>
        /// Asks for a compaction between turns. The session is held for its duration, exactly as a
        /// turn holds it, so the fresh process and its record are restored as one unit.
        /// </summary>
        public async Task<LlmAgentCompactedEvent?> CompactNowAsync(CancellationToken cancellationToken = default)
        {
            // After DisposeAsync has started retirement, every later call throws here.
            ObjectDisposedException.ThrowIf(_retirement is not null, this);
            string modelId;
            using (_sync.EnterScope())
            {
                modelId = _options.ModelId;
            }
            // Capabilities depend on the model read under the lock just above.
            var caps = ClaudeCliLlmClient.ResolveCapabilities(_connection, modelId);
            if (caps.Agent.SupportsCompactNow == InferenceSupport.Unsupported)
            {
                throw new NotSupportedException("The selected connection disables this agent operation.");
            }
            // Wait(0) does not block. If a turn holds the slot, the call fails at once instead of
            // waiting.
            if (!_slot.Wait(0, cancellationToken))
            {
                throw new InvalidOperationException("The session is running or paused.");
            }
            try
            {
                // Ensures a process exists before the history is read, so the close and reopen
                // below always have one to replace.
                await EnsureOpenAsync(cancellationToken);
                var source = _history.Saved;
                string resolved;
                // The model is read again after the await; this value, not modelId, drives the
                // compaction and the logs.
                using (_sync.EnterScope())
                {
                    resolved = _options.ModelId;
                }
                var limits = _history.Limits(resolved);
                // With an empty history or unknown limits there is nothing to compact: null is
                // returned and the process is left as is.
                if (source.Entries.Count == 0 || limits is null)
                {
                    return null;
                }
                // The last entry's turn id serves as the compaction's turn and the event's turn
                // id.
                var ended = source.Entries[^1].TurnId;
                var noActivity = new Func<string, CancellationToken, ValueTask>((_, _) => ValueTask.CompletedTask);
                // Unlike the in-turn path, no entries are protected and progress text is
                // discarded.
                var outcome = await _compactor.CompactAsync(
                    source, resolved, ended, new HashSet<string>(StringComparer.Ordinal), limits,
                    noActivity, cancellationToken);
                // An unchanged result keeps the current process and returns null.
                if (!outcome.Changed)
                {
                    return null;
                }
                // The process is replaced only after compaction succeeded. A throw from the
                // compactor leaves the old process running.
                await CloseInnerAsync();
                var revision = await OpenAndInstallAsync(
                    outcome.Context, replaceHistory: true, cancellationToken, identity: null);
                LogCompaction(_owner.Logger, _connectionId, ThreadId, "manual", resolved,
                    outcome.DroppedMessageCount, outcome.ShortenedToolOutputCount,
                    limits.TargetTokens, limits.TriggerTokens, limits.Window);
                var status = await _history.StatusAsync(resolved, null, false, cancellationToken);
                LogStatus("after manual compaction", resolved, status);
                return Compacted(ended, Guid.NewGuid().ToString("N"), revision, outcome);
            }
            finally
            {
                // The slot is released on every path, including when a step above throws.
                _slot.Release();
            }
        }

        private LlmAgentCompactedEvent Compacted(
            string turnId, string requestId, long revision, CompactionResult result)
        {
            return result.ToEvent(ThreadId, turnId, requestId, revision, true);
        }

        /// <summary>
        /// Only the first call starts RetireAsync, inside the lock; every later call returns a
        /// ValueTask over that same task.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            lock (_sync)
            {
                _retirement ??= RetireAsync();
            }
            return new ValueTask(_retirement);
        }

        /// <summary>
        /// Detaches the process and sets _generation to -1, so Record and SteerSettled ignore its
        /// late callbacks. It then cancels any active turn, disposes _resources and finally
        /// disposes the detached process. _turn itself is left in place.
        /// </summary>
        private async Task RetireAsync()
        {
            ClaudeAgentSession? inner;
            ActiveTurn? turn;
            lock (_sync)
            {
                turn = _turn;
                inner = _inner;
                _inner = null;
                _generation = -1;
            }
            if (turn is not null)
            {
                // An ObjectDisposedException here is swallowed, so retirement goes on when the
                // turn's token source is already disposed.
                try { await turn.Cancellation.CancelAsync(); }
                catch (ObjectDisposedException) { }
            }
            _resources.Dispose();
            if (inner is not null)
            {
                await inner.DisposeAsync();
            }
        }

        private async Task EnsureOpenAsync(CancellationToken cancellationToken)
        {
            // Read without the lock; a non-null process is reused as is.
            if (_inner is not null)
            {
                return;
            }
            // The saved history is reopened without replacing it, and the current revision is
            // returned.
            await OpenAndInstallAsync(_history.Saved, replaceHistory: false, cancellationToken, identity: null);
        }

        /// <summary>
        /// Opens a process resumed from <paramref name="opening"/> and installs it, unless the
        /// session was retired while the process was being opened.
        /// </summary>
        private async Task<long> OpenAndInstallAsync(
            LlmAgentContext opening, bool replaceHistory, CancellationToken cancellationToken,
            (string InnerTurnId, bool Interrupted)? identity = null)
        {
            int generation;
            lock (_sync)
            {
                // The generation is taken before the await. The callbacks below capture it, so
                // events from this process count only once it is installed.
                generation = ++_nextGeneration;
            }
            var inner = await _owner.OpenInnerAsync(
                _connectionId, _connection, _options, _workingDirectory, _ephemeral, opening,
                identity,
                item => Record(generation, item),
                (steerId, started) => SteerSettled(generation, steerId, started),
                token => BeforeResultsAsync(generation, token),
                cancellationToken);
            bool released;
            long revision;
            lock (_sync)
            {
                // Checked after the open, under the same lock that DisposeAsync uses. Retirement
                // starting during the await is therefore seen here.
                released = _retirement is not null;
                if (!released)
                {
                    _inner = inner;
                    _generation = generation;
                    _catalog = inner.Connection.Catalog;
                }
                // Install's last argument is true only for an identity marked Interrupted. When
                // retired, the current saved revision stands in and is never returned.
                revision = released ? _history.Saved.Revision : _history.Install(opening, replaceHistory, identity is { Interrupted: true });
            }
            if (released)
            {
                // Retirement finished while we gathered, after its own close ran, so the process
                // is ours to release before the error reaches the caller.
                await inner.DisposeAsync();
                throw new ObjectDisposedException(nameof(ClaudeConversation));
            }
            return revision;
        }

        /// <summary>
        /// Detaches under the lock and sets _generation to -1, so events from the closing process
        /// are dropped. Disposal then runs outside the lock.
        /// </summary>
        private async Task CloseInnerAsync()
        {
            ClaudeAgentSession? inner;
            lock (_sync)
            {
                inner = _inner;
                _inner = null;
                _generation = -1;
            }
            if (inner is not null)
            {
                await inner.DisposeAsync();
            }
        }

        /// <summary>
        /// Stamps the call with this conversation's thread id and the active outer turn's id. With
        /// no active turn, the call's own turn id is kept.
        /// </summary>
        private Task<LlmToolOutput> HandleToolAsync(LlmAgentToolCall call, CancellationToken cancellationToken)
        {
            string? turnId;
            lock (_sync)
            {
                turnId = _turn?.Id;
            }
            return _toolHandler(call with
            {
                ThreadId = ThreadId,
                TurnId = turnId ?? call.TurnId,
            }, cancellationToken);
        }

        /// <summary>
        /// Files one event from the current process, dropping it when that process is no
        /// longer the one this session served.
        /// </summary>
        private void Record(int generation, LlmAgentEvent item)
        {
            lock (_sync)
            {
                // Events from a replaced process, or arriving with no active turn, are dropped.
                if (generation != _generation || _turn is not { } turn)
                {
                    return;
                }
                // Usage events are not stored as history. The last step's token counts feed the
                // history's observations, and only when an input token count is present.
                if (item is LlmAgentUsageEvent)
                {
                    if (_inner?.LastStepUsage is { InputTokens: { } inputTokens } last)
                    {
                        _history.ObserveReport(turn.ModelId, inputTokens, last.OutputTokens);
                    }
                    return;
                }
                // The turn record turns one event into any number of entries, and each one is
                // upserted.
                foreach (var entry in turn.Record.Apply(item))
                {
                    _history.Upsert(entry);
                }
            }
        }

        private void SteerSettled(int generation, string steerId, bool started)
        {
            lock (_sync)
            {
                // An unknown steer id, a stale generation or no active turn makes this a no-op.
                // Removal ensures each steer settles only once.
                if (generation != _generation || _turn is not { } turn || !turn.Steers.Remove(steerId, out var steered))
                {
                    return;
                }
                // A steer that did not start is dropped from the map without being recorded.
                if (started)
                {
                    _history.Upsert(new LlmAgentContextEntry(turn.Record.Steer(), turn.Id, steered));
                }
            }
        }

        /// <summary>
        /// Records every steer still waiting as a history entry, then clears the map. A later
        /// SteerSettled for any of them finds nothing and does nothing.
        /// </summary>
        private void RecordUnstartedSteers(ActiveTurn turn)
        {
            lock (_sync)
            {
                foreach (var steered in turn.Steers.Values)
                {
                    _history.Upsert(new LlmAgentContextEntry(
                        turn.Record.Steer(), turn.Id, steered));
                }
                turn.Steers.Clear();
            }
        }

        private void RecordInput(ActiveTurn turn, LlmChatMessage input)
        {
            lock (_sync)
            {
                // The input is stored under the record's InputId. PendingInput is cleared in the
                // same lock, so measurements never count it twice.
                _history.Upsert(new LlmAgentContextEntry(turn.Record.InputId, turn.Id, input));
                turn.PendingInput = null;
            }
        }

        /// <summary>
        /// Measures a context for the active turn's model, or for the options' model between turns.
        /// A pending input is included as a one-element array; otherwise the array is empty.
        /// </summary>
        private ValueTask<long> MeasureForCompactionAsync(
            LlmAgentContext context, CancellationToken cancellationToken)
        {
            string modelId;
            LlmChatMessage[] pending;
            lock (_sync)
            {
                modelId = _turn?.ModelId ?? _options.ModelId;
                var input = _turn?.PendingInput;
                pending = input is null ? [] : [input];
            }
            return _history.MeasureAsync(context, modelId, pending, cancellationToken);
        }

        private async Task ObserveRefusalAsync(ActiveTurn turn, string detail)
        {
            LlmChatMessage[] pending;
            lock (_sync)
            {
                var input = turn.PendingInput;
                pending = input is null ? [] : [input];
            }
            // The saved history plus the pending input are estimated, then compared with the
            // actual and window sizes parsed from the refusal text.
            var estimate = await _history.EstimateAsync(
                _history.Saved, turn.ModelId, pending, turn.Token);
            var (actual, window) = ReadRefusalSizes(detail);
            await _owner.Learned.ObserveRefusalAsync(
                _connectionId, turn.ModelId, estimate, actual, window, Model(turn.ModelId).MaxContextTokens,
                turn.Token);
        }

        /// <summary>
        /// Runs one non-agent provider request as a logged side effect. The stopwatch covers every
        /// outcome; the entry sizes are counted in characters.
        /// </summary>
        private async Task<LlmChatResult> SideRequestAsync(LlmChatRequest request, CancellationToken cancellationToken)
        {
            // Summed as long, so many large messages cannot overflow an int count.
            var entryCharacters = request.Messages.Sum(static m => (long)m.Content.Length);
            var started = Stopwatch.GetTimestamp();
            LogSummaryStarted(_owner.Logger, _connectionId, ThreadId, entryCharacters);
            // Stays "failed" for any exception other than cancellation; the finally block logs
            // whichever value was reached.
            var outcome = "failed";
            try
            {
                var result = await SummaryRequest.ReadAsync(_owner.Chat.StreamAsync(_connection, request, cancellationToken), cancellationToken);
                outcome = $"completed with {result.Text.Length} characters";
                return result;
            }
            catch (OperationCanceledException)
            {
                outcome = "cancelled";
                throw;
            }
            finally
            {
                var elapsedSeconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
                LogSummaryEnded(_owner.Logger, _connectionId, ThreadId, entryCharacters, elapsedSeconds, outcome);
            }
        }

        /// <summary>
        /// Uses the same model choice as MeasureForCompactionAsync: the active turn's model,
        /// otherwise the options' model.
        /// </summary>
        private ValueTask<long?> EstimateTextAsync(string text, CancellationToken cancellationToken)
        {
            string modelId;
            lock (_sync)
            {
                modelId = _turn?.ModelId ?? _options.ModelId;
            }
            return _history.EstimateTextAsync(modelId, text, cancellationToken);
        }

        private LlmModel Model(string modelId)
        {
            // _catalog is written under _sync but read here without it, hence the volatile read.
            var catalog = Volatile.Read(ref _catalog);
            // An exact Id match in the catalog wins. Otherwise a model is built from
            // ClaudeModelLimits for that id.
            if (catalog?.FirstOrDefault(candidate => candidate.Id == modelId) is { } model)
            {
                return model;
            }
            var limit = ClaudeModelLimits.Get(modelId);
            return new LlmModel(modelId, modelId)
            {
                MaxContextTokens = limit.ContextTokens,
                MaxOutputTokens = limit.OutputTokens,
            };
        }

        /// <summary>
        /// Per-turn state shared between the turn loop and the process callbacks. Mutable members
        /// are read and written under _sync by the conversation, except the reopen flag, which uses
        /// atomic operations.
        /// </summary>
        private sealed class ActiveTurn
        {
            public ActiveTurn(
                string id,
                TurnRecord record,
                ChannelWriter<LlmAgentEvent> writer,
                CancellationTokenSource cancellation)
            {
                Id = id;
                Record = record;
                Writer = writer;
                Cancellation = cancellation;
                Token = cancellation.Token;
                // Empty until the turn sets it; helpers that read it assume it has been set.
                ModelId = string.Empty;
                Steers = new Dictionary<string, LlmChatMessage>(StringComparer.Ordinal);
                Usage = new TurnUsage();
            }

            public CancellationToken Token { get; }

            public string Id { get; }

            public TurnRecord Record { get; }
            public ChannelWriter<LlmAgentEvent> Writer { get; }
            public CancellationTokenSource Cancellation { get; }

            public string ModelId { get; set; }
            public string? InnerTurnId { get; set; }

            /// <summary>Steers written to the resident process but not yet processed, keyed by the id the CLI answers with.</summary>
            public Dictionary<string, LlmChatMessage> Steers { get; }

            public bool Interrupted { get; set; }

            public bool Refused { get; set; }

            public LlmChatMessage? PendingInput { get; set; }

            public TurnUsage Usage { get; }

            /// <summary>
            /// TryWrite never waits, and its result is ignored.
            /// </summary>
            public void Write(LlmAgentEvent item)
            {
                Writer.TryWrite(item);
            }

            public void RequestReopen()
            {
                // A volatile write, so a TakeReopen on another thread sees the request.
                Volatile.Write(ref _reopen, 1);
            }

            public bool TakeReopen()
            {
                // Exchange reads and resets the flag in one step. Of two takers, only one gets
                // true, and a request is consumed exactly once.
                return Interlocked.Exchange(ref _reopen, 0) == 1;
            }

            private int _reopen;
        }

        /// <summary>
        /// Sends one turn through the resident process and forwards its events, stamped with this
        /// conversation's thread and turn ids.
        /// </summary>
        private async Task<LlmAgentTurnCompletedEvent?> RunTurnAsync(
            LlmAgentTurnRequest request, ActiveTurn turn)
        {
            // Read without the lock. A null here means the process was closed or the session
            // retired.
            var inner = _inner ?? throw new ObjectDisposedException(nameof(ClaudeConversation));
            LlmAgentTurnCompletedEvent? completed = null;
            IAsyncEnumerable<LlmAgentEvent>? events = inner.RunTurnAsync(request, turn.Token);
            var drain = events.GetAsyncEnumerator();
            try
            {
                while (await drain.MoveNextAsync())
                {
                    var item = drain.Current;
                    // The inner process's turn start is not forwarded. Its id is kept only while
                    // the loop runs.
                    if (item is LlmAgentTurnStartedEvent started)
                    {
                        lock (_sync)
                        {
                            turn.InnerTurnId = started.TurnId;
                        }
                        continue;
                    }
                    if (item is LlmAgentTurnCompletedEvent done)
                    {
                        // The completion is held back and returned to the caller instead of being
                        // forwarded.
                        completed = done;
                        continue;
                    }
                    if (item is LlmAgentUsageEvent usage)
                    {
                        // The inner run totals are kept, and the forwarded event's RunTotals is
                        // replaced by Totals combining them with this turn's other usage.
                        turn.Usage.InnerTotals = usage.RunTotals;
                        turn.Write(usage with { ThreadId = ThreadId, TurnId = turn.Id, RunTotals = turn.Usage.Totals(usage.RunTotals) });
                        continue;
                    }
                    // Every other event is forwarded with this conversation's thread id and outer
                    // turn id.
                    turn.Write(item with { ThreadId = ThreadId, TurnId = turn.Id });
                }
            }
            finally
            {
                if (events is not null)
                {
                    await drain.DisposeAsync();
                }
                lock (_sync)
                {
                    // Cleared even when draining throws, so no stale inner id survives the loop.
                    turn.InnerTurnId = null;
                }
                // Folds the inner totals into the turn's usage on every exit path.
                turn.Usage.FoldInner();
            }
            // Ending without a completion is a protocol error unless a reopen was requested. In
            // that case null is returned and the request is consumed.
            if (completed is null && !turn.TakeReopen())
            {
                throw new LlmProviderException(
                    "Claude CLI ended the turn without a result.", LlmTransport.AnthropicClaudeCli, providerCode: "claude_cli_agent_protocol");
            }
            return completed;
        }
    }
}
