/*
 * Wraps an inner Claude CLI agent session in a conversation that can outlive it, forwarding each
 * turn's events with thread and turn ids rewritten to this conversation's own. A turn runs through
 * RunAsync and RunTurnCoreAsync: it opens the inner session if needed, checks the context status
 * of the SavedConversation history, records the input, and forwards the inner run. When the inner
 * run ends without a result after a requested reopen, or overflows its context, the session is
 * reopened and the turn resumes. The _sync lock guards the active turn, its inner turn id and the
 * inner session reference shared by turns, SteerAsync, InterruptAsync and BeforeResultsAsync.
 * OpenAsync must finish before ThreadId and SessionId hold values.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
	private sealed partial class ClaudeConversation : ILlmAgentSession
	{
		/// <summary>
		/// Sent as the only input when a turn resumes on a reopened session, so the model picks up
		/// from the replayed tool results instead of redoing them.
		/// </summary>
		private const string ContinueLine =
			"Continue from where you stopped. The tool results above are complete; do not repeat " +
			"finished tool calls.";

		private readonly ClaudeAgentClient _owner;
		private readonly string _connectionId;
		private readonly LlmConnection _connection;
		private readonly string _workingDirectory;
		private readonly bool _ephemeral;
		private readonly string? _resumeThreadId;
		/// <summary>
		/// Reports Unknown when asked to stop a resource; this conversation exposes no resources.
		/// </summary>
		private readonly NoAgentResources _resources = new(LlmAgentResourceStopStatus.Unknown);
		private readonly SemaphoreSlim _slot = new(1, 1);
		private readonly Lock _sync = new();
		private readonly LlmAgentToolHandler? _toolHandler;
		/// <summary>
		/// Keyed by ordinal name, built from the deduplicated tool list.
		/// </summary>
		private readonly Dictionary<string, LlmAgentToolDefinition> _toolsByName;
		/// <summary>
		/// Caller instructions joined with the MCP tools listing JSON, or either alone.
		/// </summary>
		private readonly string? _framing;
		private readonly LlmAgentExecutionOptions _execution;
		private readonly ConversationCompactor _compactor;

		private LlmAgentSessionOptions _options;
		private readonly SavedConversation _history;

		private ClaudeAgentSession? _inner;
		private IReadOnlyList<LlmModel>? _catalog;
		private int _nextGeneration;
		/// <summary>
		/// Starts at -1 while _nextGeneration starts at 0; BeforeResultsAsync gets a turn only when
		/// the generation passed to it equals this one.
		/// </summary>
		private int _generation = -1;
		private ActiveTurn? _turn;
		/// <summary>
		/// Once set, the conversation counts as disposed: SteerAsync and GetContextStatusAsync
		/// throw, and RunAsync stops turning an interruption into a normal completion.
		/// </summary>
		private Task? _retirement;
		/// <summary>
		/// When true, neither a context overflow nor a compaction need triggers a reopen; results
		/// pass through as they are.
		/// </summary>
		private bool Preserve => _execution.ContextPolicy.PreserveSuppliedContext;
		public string ThreadId { get; private set; } = string.Empty;

		public LlmCompactionResponsibility CompactionResponsibility =>
			LlmCompactionResponsibility.Provider;
		public string SessionId { get; private set; } = string.Empty;

		internal ClaudeConversation(
			ClaudeAgentClient owner,
			string connectionId,
			LlmConnection connection,
			LlmAgentSessionOptions options,
			string workingDirectory,
			bool ephemeral,
			LlmAgentContext? history,
			string? resumeThreadId)
		{
			_resumeThreadId = resumeThreadId;
			_owner = owner;
			_connectionId = connectionId;
			_connection = connection;
			_workingDirectory = workingDirectory;
			_ephemeral = ephemeral;
			_toolHandler = options.ToolHandler;
			// Duplicates are dropped, keeping the first of each name, because ToDictionary below
			// would throw on a repeated key.
			var tools = ClientTools.Functions(options.Tools)
				.DistinctBy(static tool => tool.Name, StringComparer.Ordinal)
				.ToArray();
			_toolsByName = tools.ToDictionary(static tool => tool.Name, StringComparer.Ordinal);
			var listing = tools.Length == 0 ? null : ClaudeAgentSession.McpToolsListResult(tools, LlmToolNames.Create(
				tools.Select(static tool => tool.Name),
				McpToolBridge.IsValidToolName)).ToJsonString();
			// Example: instructions "Be brief" with listing L give "Be brief\n\nL"; null or empty
			// instructions give L alone; with no tools the instructions stay as they are, null
			// included.
			_framing = listing is null ? options.Instructions :
				string.IsNullOrEmpty(options.Instructions) ? listing : options.Instructions + "\n\n" + listing;
			_execution = options.ExecutionOptions ?? new LlmAgentExecutionOptions();
			// Supplied context is cleared here because it seeds _history instead, and a non-null
			// tool handler is replaced so every tool call passes through HandleToolAsync.
			_options = options with
			{
				Context = null,
				ToolHandler = options.ToolHandler is null ? null : new LlmAgentToolHandler(HandleToolAsync)
			};
			_history = new SavedConversation(
				connectionId,
				connection,
				owner.Chat,
				owner.Learned,
				_execution,
				_framing,
				options.CallerServices?.Resources,
				Model,
				history);
			_compactor = new ConversationCompactor(
				MeasureForCompactionAsync,
				SideRequestAsync,
				EstimateTextAsync,
				options.CallerServices?.Transcript);
		}

		internal async Task OpenAsync(CancellationToken cancellationToken)
		{
			// Resuming: if the conversation is not ephemeral and the CLI reports the thread saved
			// for the normalized working directory, an empty context is passed; otherwise the
			// saved history is replayed into the new session.
			if (_resumeThreadId is { } threadId)
			{
				var saved = !_ephemeral && _owner.Processes.SessionSaved(
					CliInfrastructure.NormalizeWorkingDirectory(_workingDirectory), threadId);
				await OpenAndInstallAsync(
					saved ? new LlmAgentContext() : _history.Saved,
					false,
					cancellationToken,
					(threadId, saved));
			}
			else await EnsureOpenAsync(cancellationToken);
			// ThreadId comes from the inner session, and SessionId falls back to it when the
			// options give none.
			ThreadId = _inner!.ThreadId;
			SessionId = _options.SessionId ?? ThreadId;
		}

		public async Task SteerAsync(
			string turnId,
			IReadOnlyList<LlmAgentContent> input,
			IReadOnlyList<LlmMessageAttachment> attachments,
			CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(input);
			ArgumentNullException.ThrowIfNull(attachments);
			ObjectDisposedException.ThrowIf(_retirement is not null, this);
			var steerId = Guid.NewGuid().ToString();
			ActiveTurn turn;
			ClaudeAgentSession inner;
			string innerTurn;
			// The turn must be active and its inner run started, which holds only between the
			// inner started event and the end of ForwardAsync. The steer message is recorded
			// before sending so it is known to the turn while in flight.
			lock (_sync)
			{
				if (_turn is not { } active || active.Id != turnId ||
					active.InnerTurnId is not { } activeInner || _inner is not { } activeInnerSession)
					throw new ArgumentException("The requested turn is not active.", nameof(turnId));
				turn = active;
				inner = activeInnerSession;
				innerTurn = activeInner;
				turn.Steers.Add(steerId, ManagedAgentSession.UserMessage(new LlmAgentTurnRequest
				{
					Input = input,
					Attachments = attachments
				}));
			}
			try
			{
				await inner.SteerAsync(
					innerTurn,
					steerId,
					input,
					attachments,
					cancellationToken);
			}
			catch
			{
				// A failed send removes the recorded steer so it is not kept as input the model
				// never saw.
				lock (_sync) turn.Steers.Remove(steerId);
				throw;
			}
		}

		/// <summary>
		/// With no inner session open, this call and the two below throw through
		/// NativeAgentContract.
		/// </summary>
		public Task<LlmRequestAccounting> MeasureContextAsync(
			LlmAgentContext proposedContext,
			CancellationToken cancellationToken = default) =>
			(_inner ?? throw NativeAgentContract.UnsupportedContext(cancellationToken))
			.MeasureContextAsync(proposedContext, cancellationToken);

		public Task<LlmAgentContext> CaptureContextAsync(
			LlmAgentContextCaptureOptions? options = null,
			CancellationToken cancellationToken = default) =>
			(_inner ?? throw NativeAgentContract.UnsupportedContext(cancellationToken))
			.CaptureContextAsync(options, cancellationToken);

		public Task ReplaceContextAsync(
			LlmAgentContext context,
			long expectedRevision,
			CancellationToken cancellationToken = default) =>
			(_inner ?? throw NativeAgentContract.UnsupportedContext(cancellationToken))
			.ReplaceContextAsync(context, expectedRevision, cancellationToken);

		public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(
			LlmAgentTurnContinuation continuation,
			CancellationToken cancellationToken = default) =>
			_inner?.ContinueTurnAsync(continuation, cancellationToken) ??
			NativeAgentContract.UnsupportedContinuation(cancellationToken);

		public IAsyncEnumerable<LlmAgentEvent> ObserveAsync(
			CancellationToken cancellationToken = default) => _resources.ObserveAsync(cancellationToken);

		public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(
			CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return NoAgentResources.GetAsync();
		}

		public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
			string resourceId,
			string? cursor,
			CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
			return NoAgentResources.ReadAsync();
		}

		public Task<LlmAgentResourceStopStatus> StopResourceAsync(
			string resourceId,
			CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
			return _resources.StopAsync();
		}

		public async Task<LlmAgentContextStatus> GetContextStatusAsync(
			LlmAgentTurnRequest? prospectiveTurn = null,
			CancellationToken cancellationToken = default)
		{
			ObjectDisposedException.ThrowIf(_retirement is not null, this);
			string modelId; LlmChatMessage? pending;
			// Model choice order: the prospective turn's model, then the active turn's, then the
			// session default.
			lock (_sync) { modelId = prospectiveTurn?.ModelId ?? _turn?.ModelId ?? _options.ModelId; }
			pending = prospectiveTurn is null ? null :
				ManagedAgentSession.UserMessage(ClientTools.Snapshot(prospectiveTurn));
			return await _history.StatusAsync(modelId, pending, false, cancellationToken);
		}

		public async Task InterruptAsync(
			string turnId,
			CancellationToken cancellationToken = default)
		{
			ActiveTurn turn;
			ClaudeAgentSession? inner; string? innerTurn;
			lock (_sync)
			{
				if (_turn is not { } active || active.Id != turnId)
					throw new ArgumentException("The requested turn is not active.", nameof(turnId));
				turn = active;
				// Set under the lock before cancelling, so RunAsync can tell an interruption from
				// a failure.
				turn.Interrupted = true;
				inner = _inner;
				innerTurn = turn.InnerTurnId;
			}
			if (inner is not null && innerTurn is not null)
			{
				// The inner turn may end between leaving the lock and this call, so its
				// ArgumentException is ignored.
				try { await inner.InterruptAsync(innerTurn, cancellationToken); }
				catch (ArgumentException) { }
			}
			// The turn's cancellation source may already be disposed once the turn finished.
			try { await turn.Cancellation.CancelAsync(); }
			catch (ObjectDisposedException) { }
		}

		public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(
			LlmAgentTurnRequest request,
			CancellationToken cancellationToken = default) =>
			StreamAsync(request, cancellationToken);

		/// <summary>
		/// Completes the turn's event channel in every case: an interruption, when the consumer has
		/// not cancelled and the conversation is not retired, ends with an Interruption completion
		/// event; any other exception faults the channel.
		/// </summary>
		private async Task RunAsync(
			ActiveTurn turn,
			LlmAgentTurnRequest request,
			CancellationToken consumer)
		{
			Exception? failure = null;
			try { await RunTurnCoreAsync(turn, request); }
			catch (OperationCanceledException)
				when (turn.Interrupted && !consumer.IsCancellationRequested &&
					_retirement is null)
				{
					turn.Write(new LlmAgentTurnCompletedEvent(
						ThreadId,
						turn.Id,
						LlmAgentCompletionReason.Interruption));
				}
			catch (Exception exception) { failure = exception; }
			turn.Writer.TryComplete(failure);
		}

		private async Task RunTurnCoreAsync(
			ActiveTurn turn,
			LlmAgentTurnRequest request)
		{
			var cancellation = turn.Token;
			turn.Write(new LlmAgentTurnStartedEvent(ThreadId, turn.Id));
			await EnsureOpenAsync(cancellation).ConfigureAwait(false);
			var pending = ManagedAgentSession.UserMessage(request);
			turn.PendingInput = pending;
			// When DecideAsync declines, the turn ends here without a completion event of its own.
			if (!await DecideAsync(turn).ConfigureAwait(false)) return;
			RecordInput(turn, pending);

			var current = request;
			LlmAgentTurnCompletedEvent? completion;
			// A null completion means a reopen was requested mid-run: steers not yet started are
			// recorded, the session is reopened, and the turn continues with ContinueLine.
			while (true)
			{
				completion = await ForwardAsync(turn, current).ConfigureAwait(false);
				if (completion is null)
				{
					RecordUnstartedSteers(turn);
					if (!await ReopenAsync(turn).ConfigureAwait(false)) return;
					current = Continue(request);
					continue;
				}
				// Refused limits overflow recovery to one retry per turn; a second overflow, or
				// any result when Preserve is set, ends the loop.
				if (!completion.IsContextOverflow || Preserve || turn.Refused) break;

				turn.Refused = true;
				var midTurn = turn.Record.HasSteps;
				// The CLI treats an oversized turn as a context dead end: it
				// answers the overflow, quits, and recording a later turn onto
				// that context would answer that turn with the old overflow.
				// MCP acknowledgements of tool results already in it are not an
				// answer, so a turn that only called tools is recoverable - the
				// CLI restores the context exactly where a fresh one would
				// begin - and its record continues.
				if (!midTurn)
				{
					// A result continues the turn whose acknowledgement was lost
					// with the refusal: that turn already lives in the replayed
					// conversation, so only a turn that never started is dropped
					// to leave nothing dangling for the next one to continue from.
					_history.Remove(turn.Record.InputId);
					turn.PendingInput = pending;
				}
				await ObserveRefusalAsync(turn, completion.Error).ConfigureAwait(false);
				if (!await ReopenAsync(turn).ConfigureAwait(false)) return;
				// Example: an overflow on the first request, before any step, removes and
				// re-records the input and resends the original request; after tool steps, the
				// record stays and the turn continues with ContinueLine.
				if (!midTurn) RecordInput(turn, pending);
				current = midTurn ? Continue(request) : request;
			}
			// An overflow delivered after the retry closes the inner session so the next turn does
			// not reuse that context.
			if (completion.IsContextOverflow) await CloseInnerAsync().ConfigureAwait(false);
			turn.Write(completion with
			{
				ThreadId = ThreadId,
				TurnId = turn.Id
			});
		}

		/// <summary>
		/// Keeps every other request setting but swaps the input and drops attachments, which the
		/// first send already delivered.
		/// </summary>
		private static LlmAgentTurnRequest Continue(LlmAgentTurnRequest request) => request with
		{
			Input = [new LlmAgentTextContent(ContinueLine)],
			Attachments = []
		};

		private async Task<LlmAgentTurnCompletedEvent?> ForwardAsync(
			ActiveTurn turn,
			LlmAgentTurnRequest request)
		{
			var inner = _inner ?? throw new ObjectDisposedException(nameof(ClaudeConversation));
			LlmAgentTurnCompletedEvent? completion = null;
			try
			{
				await foreach (var item in inner.RunTurnAsync(request, turn.Token))
				{
					// Set under the lock so SteerAsync and InterruptAsync can target the inner
					// turn while it runs.
					if (item is LlmAgentTurnStartedEvent started)
					{lock (_sync) { turn.InnerTurnId = started.TurnId; }}
					else if (item is LlmAgentTurnCompletedEvent itemCompletion)
						completion = itemCompletion;
					else if (item is LlmAgentUsageEvent usage)
					{
						// The session accounts the run it produced; this client
						// carries the thread's accumulation forward and delivers one
						// per-thread view, so a later result never overwrites an
						// earlier one.
						turn.Usage.InnerTotals = usage.RunTotals;
						turn.Write(usage with
						{
							ThreadId = ThreadId,
							TurnId = turn.Id,
							RunTotals = turn.Usage.Totals(usage.RunTotals)
						});
					}
					else
					{
						turn.Write(item with
						{
							ThreadId = ThreadId,
							TurnId = turn.Id
						});
					}
				}
			}
			finally
			{
				// Cleared in finally so steers and interrupts stop reaching an ended inner run,
				// and this run's usage is folded into the turn's running totals.
				lock (_sync) { turn.InnerTurnId = null; }
				turn.Usage.FoldInner();
			}
			// A run without a result is a protocol error unless a reopen was requested, in which
			// case null tells the caller to reopen.
			if (completion is null && !turn.TakeReopen())
				throw new LlmProviderException(
					"Claude CLI ended the turn without a result.",
					LlmTransport.AnthropicClaudeCli,
					providerCode: "claude_cli_agent_protocol");
			return completion;
		}

		private async Task<bool> DecideAsync(ActiveTurn turn)
		{
			var status = await _history.StatusAsync(
				turn.ModelId, turn.PendingInput, true, turn.Token);
			turn.Write(new LlmAgentContextStatusEvent(ThreadId, turn.Id, status));
			LogStatus("turn start", turn.ModelId, status);
			// The turn proceeds when compaction is not needed, or Preserve is set; otherwise the
			// result of reopening decides whether it goes on.
			return status.NeedsCompaction != true || Preserve || await ReopenAsync(turn);
		}

		private void LogStatus(string point, string modelId, LlmAgentContextStatus status)
		{
			var (window, windowSource, resume) = _history.WindowSources(modelId);
			LogContextStatus(
				_owner.Logger, _connectionId, ThreadId, point, modelId,
				status.UsedContextTokens, status.MaxContextTokens,
				status.NeedsCompaction, window, windowSource, resume);
		}

		/// <summary>
		/// Checks context before tool results reach the model; returning true requests a reopen,
		/// which makes ForwardAsync accept the run ending without a result.
		/// </summary>
		private async ValueTask<bool> BeforeResultsAsync(
			int generation, CancellationToken cancellationToken)
		{
			ActiveTurn? turn;
			// A stale generation, or no active turn, gets no turn and nothing is checked.
			lock (_sync) turn = generation == _generation ? _turn : null;
			if (turn is null) return false;
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(
				cancellationToken, turn.Token);
			LlmAgentContextStatus status;
			try
			{
				status = await _history.StatusAsync(
					turn.ModelId, null, false, linked.Token);
			}
			catch (OperationCanceledException) when (turn.Token.IsCancellationRequested)
			{
				return false;
			}
			turn.Write(new LlmAgentContextStatusEvent(ThreadId, turn.Id, status));
			// The status event is written either way, but only a compaction need without Preserve
			// leads on to the reopen request.
			if (status.NeedsCompaction != true || Preserve) return false;
			LogStatus("model step", turn.ModelId, status);
			turn.RequestReopen();
			return true;
		}

	}
}
