/*
 * Manages the agent side of a native session: it builds execution contexts for a live agent
 * session, retires and releases agents, rebuilds conversation context from a transcript or from
 * the agent, refreshes model listings, applies configuration edits and handles progress reported
 * for the current run. Mutable session state is read and written under the `guard` lock, while
 * awaited calls such as disposal, store writes and usage recording run outside it. Every public
 * setter validates its input and then funnels a `SessionConfigurationEdit` into
 * `ChangeConfigurationAsync`. Model refreshes carry a read ticket, so an older listing never
 * overwrites a newer one.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Common.Workspaces;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using System.Text.Json;
using ITaldenixLoop = Taldenix.Agent.Host.Core.Agent.IAgentHost;
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;
using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;
using LlmAgentContextStatus = Taldenix.Inference.Connect.LLM.LlmAgentContextStatus;
using LlmAttachment = Taldenix.Inference.Common.LLM.LlmAttachment;
using LlmChatMessage = Taldenix.Inference.Connect.LLM.LlmChatMessage;
using LlmReasoningLevel = Taldenix.Inference.Common.LLM.LlmReasoningLevel;
using LlmServiceTier = Taldenix.Inference.Connect.LLM.LlmServiceTier;

using InferenceSupport = Taldenix.Inference.Common.InferenceSupport;
using LlmAgentRuntimePolicyKind = Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind;
using LlmToolCall = Taldenix.Inference.Common.LLM.LlmToolCall;
using LlmToolResult = Taldenix.Inference.Common.LLM.LlmToolResult;
using LlmToolOutputText = Taldenix.Inference.Common.LLM.LlmToolOutputText;
using LlmBinaryKind = Taldenix.Inference.Common.LLM.LlmBinaryKind;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, ITaldenixLoop
{
	private async Task PrepareAgentContextAsync(
		ILlmAgentSession live,
		LlmAgentCapabilities capabilities,
		AgentRunOptions options,
		CancellationToken cancellationToken,
		Action? activate = null,
		Guid? beforeTurnId = null)
	{
		// A native runtime binding is created only when the connection supports context capture,
		// the run is not managed and the policy is provider-configured. In every other case the execution
		// context carries a null binding.
		NativeRuntimeBinding? nativeRuntime = capabilities.SupportsContextCapture == InferenceSupport.Supported
			&& !options.ManagedRuntime
			&& options.RuntimePolicy == LlmAgentRuntimePolicyKind.ProviderConfigured
			? new NativeRuntimeBinding(
				InferenceMirror.ToSdk(options.RuntimePolicy),
				options.Context.WorkingDirectory)
			: null;
		// The model selection pairs the connection, provider and model route with the reasoning
		// level and service tier converted by `InferenceMirror`. Ownership comes from the
		// capabilities, and the session and thread ids come from the live agent.
		await PrepareExecutionContextAsync(
			new ExecutionContextConfiguration(
				new ModelSelection(
					new ModelRoute(options.ConnectionId, options.ProviderId, options.ModelId),
					InferenceMirror.ToSdk(options.ReasoningLevel))
				{ ServiceTier = InferenceMirror.ToSdk(options.ServiceTier) },
				ConnectionAbilities.OwnershipOf(capabilities),
				live.SessionId,
				live.ThreadId,
				nativeRuntime),
			cancellationToken,
			capabilities,
			activate,
			beforeTurnId).ConfigureAwait(false);
	}
	/// <summary>
	/// The agent is snapshotted and added to `retiringAgents` under the lock, so it stays tracked
	/// while disposal runs outside the lock.
	/// </summary>
	private async Task RetireAgentAsync()
	{
		ILlmAgentSession? previous;
		lock (guard)
		{
			previous = agent;
			if (previous is not null) retiringAgents.Add(previous);
		}
		// With no current agent, nothing is released and resource coverage is left as it is.
		if (previous is not null)
		{
			await ReleaseAgentAsync(previous).ConfigureAwait(false);
			lock (guard)
			{
				// The agent and its fingerprint are cleared only after the release has finished.
				agent = null;
				agentFingerprint = null;
			}
			ClearResourceCoverage();
		}
	}
	/// <summary>
	/// Disposes the agent, ends its resource watch, and then drops it from `retiringAgents`. It
	/// also clears `restoredProvider` when that provider holds this exact instance, compared by
	/// reference.
	/// </summary>
	private async Task ReleaseAgentAsync(ILlmAgentSession previous)
	{
		await previous.DisposeAsync().ConfigureAwait(false);
		await EndResourceWatchAsync(previous).ConfigureAwait(false);
		lock (guard)
		{
			retiringAgents.Remove(previous);
			if (ReferenceEquals(restoredProvider?.Agent, previous)) restoredProvider = null;
		}
	}
	/// <summary>
	/// Attachment data is requested as well. Only `NotSupportedException` is turned into null; any
	/// other exception propagates.
	/// </summary>
	internal static async Task<LlmAgentContext?> TryCaptureContextAsync(ILlmAgentSession live, CancellationToken cancellationToken)
	{
		try { return await live.CaptureContextAsync(new() { IncludeAttachmentData = true }, cancellationToken).ConfigureAwait(false); }
		catch (NotSupportedException) { return null; }
	}
	internal static async Task<LlmAgentContextStatus?> TryGetContextStatusAsync(ILlmAgentSession live, CancellationToken cancellationToken)
	{
		// Null is passed as the options argument; an unsupported status query yields null instead
		// of throwing.
		try { return await live.GetContextStatusAsync(null, cancellationToken).ConfigureAwait(false); }
		catch (NotSupportedException) { return null; }
	}
	private static async Task<bool> ClearsNativeHandleAsync(ILlmAgentSession live, StoredExecutionContext context)
	{
		// Returns true only for provider-owned contexts whose agent reports native resume support.
		// Because `&&` short-circuits, the capabilities query is skipped when the context is not
		// provider-owned, and it cannot be cancelled.
		bool providerOwned = context.Configuration.Ownership == Taldenix.Agent.Sdk.Inference.LlmAgentOwnership.Provider;
		return providerOwned
			&& (await live.GetCapabilitiesAsync(CancellationToken.None).ConfigureAwait(false)).SupportsNativeResume == InferenceSupport.Supported;
	}
	/// <summary>
	/// Counts content length, the JSON argument length of each tool call, and the length of each
	/// text part in tool results; non-text parts add nothing. For example, 10 content characters,
	/// one 20-character argument string and one "abc" output give 33.
	/// </summary>
	private static long Characters(LlmChatMessage message) => message.Content.Length
		+ message.ToolCalls.OfType<LlmToolCall>().Sum(call=>call.ArgumentsJson.Length)
		+ message.ToolResults.OfType<LlmToolResult>().SelectMany(result=>result.Output.Parts).OfType<LlmToolOutputText>().Sum(output=>output.Text.Length);
	/// <summary>
	/// The compacted context is restored one revision above the current one, so a capture at
	/// revision 4 is restored as revision 5. The addition is checked and throws on overflow.
	/// </summary>
	private void AdoptCompactedContext(LlmAgentContext compacted)
		=> conversation.Restore(compacted with { Revision = checked(conversation.Capture().Revision + 1) });
	private async Task<(LlmAgentContext Context, NativeContextHandle? Native)> CaptureNativeContextAsync(
		ILlmAgentSession live,
		LlmAgentCapabilities capabilities,
		string? boundaryId = null,
		NativeTranscript? transcript = null)
	{
		// The live agent is asked to reconstruct the context only when the connection does not
		// support context capture; otherwise the local conversation is extended from the
		// transcript.
		LlmAgentContext? reconstructed = capabilities.SupportsContextCapture == InferenceSupport.Supported
			? null
			: await TryCaptureContextAsync(live, CancellationToken.None).ConfigureAwait(false);
		// A reconstructed context replaces the local conversation wholesale, and any transcript is
		// ignored.
		if (reconstructed is not null) conversation.Restore(reconstructed);
		else
		{
			// When the transcript carries a compaction, its compacted context is adopted first,
			// and the retained later messages are appended under the compaction's turn id.
			if (transcript?.Compaction is { } compactedBase)
			{
				AdoptCompactedContext(compactedBase.Context);
				IReadOnlyList<LlmChatMessage> retained = transcript.Messages();
				foreach (LlmChatMessage message in retained)
					conversation.Append(message, compactedBase.TurnId);
				Log.Information("Session {SessionId} retains a compacted context of {CompactedEntries} entries ({CompactedCharacters} characters) and {AfterEntries} later entries of the turn ({AfterCharacters} characters)",
					Id, compactedBase.Context.Entries.Count, compactedBase.Context.Entries.Sum(entry=>Characters(entry.Message)), retained.Count, retained.Sum(Characters));
			}
			else if (transcript?.Messages() is { } messages)
			{
				// The first message is appended under `boundaryId`. The transcript must hold at
				// least one message, because `messages[0]` throws on an empty list.
				conversation.Append(messages[0], boundaryId);
				// The remaining messages are appended under whatever turn id is current right
				// after that first append.
				string checkpointId = conversation.CurrentTurnId;
				foreach (LlmChatMessage message in messages.Skip(1)) conversation.Append(message, checkpointId);
			}
		}
		LlmAgentContext context = reconstructed ?? conversation.Capture();
		// A native handle carrying the session, thread and boundary ids exists only when context
		// capture is supported.
		NativeContextHandle? native = capabilities.SupportsContextCapture == InferenceSupport.Supported
			? new NativeContextHandle(live.SessionId, live.ThreadId,boundaryId)
			: null;
		return (context, native);
	}
	private async Task<ConnectionAbilities> AbilitiesAsync(ModelRoute route, CancellationToken cancellationToken)
		=> await abilities(route, cancellationToken).ConfigureAwait(false);
	/// <summary>Compacts the retained conversation through the shared session manager.</summary>
	public async Task CompactAsync(CancellationToken cancellationToken = default)
	{
		// The delegate is read under the lock together with the disposal check, then awaited
		// outside it; the compaction result is discarded.
		Func<CancellationToken, Task<SessionCompactionResult>> compactAsync;
		lock (guard)
		{
			ObjectDisposedException.ThrowIf(disposal is not null, this);
			compactAsync = compact
				?? throw new InvalidOperationException("Compaction requires the shared session manager.");
		}
		await compactAsync(cancellationToken).ConfigureAwait(false);
	}
	/// <summary>
	/// Refused attachments are removed with `Except`, which also drops duplicates. `Document` maps
	/// to the document kind and every other kind maps to image.
	/// </summary>
	private static IReadOnlyList<LlmAttachment> Sending(IReadOnlyList<Attachment> files,IReadOnlyList<Attachment> refused)
		=> [.. files.Except(refused).Select(file=>new LlmAttachment{Kind=file.Kind == AttachmentKind.Document ? LlmBinaryKind.Document : LlmBinaryKind.Image,FileName=file.Name,Data=file.Data})];
	/// <summary>Requests that every in-flight turn be aborted, without waiting for it to complete.</summary>
	public Task AbortAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Only policy-sensitive operations are cancelled. The sequence is enumerated by
		// `Task.WhenAll` while `guard` is held, so every cancellation request starts under the
		// lock.
		lock (guard) return Task.WhenAll(operations.Where(operation => operation.PolicySensitive).Select(operation => operation.RequestCancellation()));
	}
	internal async Task<IReadOnlyList<ConnectionModels>> RefreshModelsAsync(CancellationToken cancellationToken)
	{
		// Since it is not policy-sensitive, AbortAsync does not cancel a model refresh.
		Operation operation = BeginOperation(cancellationToken, policySensitive: false);
		// The `finally` ends the operation even on failure or cancellation. The core receives the
		// operation's own token rather than the caller's.
		try { return await RefreshModelsCoreAsync(operation.Cancellation.Token).ConfigureAwait(false); }
		finally { await EndOperationAsync(operation).ConfigureAwait(false); }
	}
	private async Task<IReadOnlyList<ConnectionModels>> RefreshModelsCoreAsync(CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		IReadOnlyList<ConnectionModels>? listings = null;
		long read;
		// Each read takes an increasing ticket under the lock.
		lock (guard) read = ++modelReadsStarted;
		try
		{
			listings = await readModels(cancellationToken).ConfigureAwait(false);
			IReadOnlyList<ModelChoice> choices=[.. listings.SelectMany(connection=>connection.Models)];
			lock (guard)
			{
				// A read that finishes after a later one has been applied returns its listings
				// without applying them and without raising a change. For example, if reads 1 and
				// 2 start and read 2 applies first, read 1 sees 1 < 2 and is skipped.
				if (read < modelReadApplied) return listings;
				modelReadApplied = read;
				Models = choices;
				// Holds the ids of connections whose `Listed` flag is false.
				ListingConnections=[.. listings.Where(connection=>!connection.Listed).Select(connection=>connection.ConnectionId)];
				// The selected model is re-pointed to the refreshed choice with the same route; if
				// no choice matches, the selection is kept.
				if (Model is { } selected)
					if (choices.FirstOrDefault(choice => choice.Route == selected.Route) is { } current) Model = current;
			}
		}
		catch (InvalidOperationException exception) { ErrorMessage = exception.Message; }
		// Only `InvalidOperationException` is stored in `ErrorMessage`; other exceptions propagate
		// before this change notification.
		Raise();
		return listings!;
	}
	public Task SetModelAsync(ModelChoice choice, CancellationToken cancellationToken = default)
		=> ApplySelectionAsync(choice, null, cancellationToken);
	internal Task ApplySelectionAsync(ModelChoice choice, LlmReasoningLevel? thinkingLevel, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(choice);
		// The route and reasoning level are validated as a pair before any edit is queued.
		ModelSelectionRules.Validate(new ModelSelection(choice.Route, InferenceMirror.ToSdk(thinkingLevel)));
		// The edit sets the model, marks thinking as changed with the given level, and marks the
		// tier as changed with a null value. `SetModelAsync` therefore also writes a null thinking
		// level.
		return ChangeConfigurationAsync(new SessionConfigurationEdit(choice, HasThinking: true, thinkingLevel, null, null, null, null, false, null, HasTier: true, null, null, null), cancellationToken);
	}
	public Task SetThinkingLevelAsync(LlmReasoningLevel? level, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// A null level is accepted, and only values outside the enum are rejected.
		if (level is { } value && !Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(level), level, "The thinking level is not a known reasoning level.");
		return ChangeConfigurationAsync(new SessionConfigurationEdit(null, true, level, null, null, null, null, false, null, false, null, null, null), cancellationToken);
	}
	public Task SetServiceTierAsync(LlmServiceTier? tier, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (tier is { } value && !Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(tier), tier, "The service tier is not a known tier.");
		return ChangeConfigurationAsync(new SessionConfigurationEdit(null, false, null, null, null, null, null, false, null, true, tier, null, null), cancellationToken);
	}
	public Task SetModeAsync(PermissionMode mode, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Unlike the level and tier, the mode cannot be null.
		if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
		return ChangeConfigurationAsync(new SessionConfigurationEdit(null, false, null, mode, null, null, null, false, null, false, null, null, null), cancellationToken);
	}
	/// <summary>Records whether runtime-owned work may launch outside an active turn.</summary>
	public Task SetRuntimeBackgroundWorkAsync(bool allowed, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Only the background-work flag is set; every other field of the edit is left unchanged.
		return ChangeConfigurationAsync(new SessionConfigurationEdit(null, false, null, null, null, null, allowed, false, null, false, null, null, null), cancellationToken);
	}
	private async Task BindInputBoundaryAsync(Guid sourceCheckpointId, InputForkCheckpoint checkpoint, CancellationToken cancellationToken)
	{
		// The store binds the checkpoint and returns the forked session id, which is then recorded
		// on the shown message of the same turn.
		Guid forkedSessionId = await store.BindForkCheckpointAsync(Id, sourceCheckpointId, checkpoint, cancellationToken).ConfigureAwait(false);
		lock (guard)
		{
			int index=shown.FindIndex(message => message.Id == checkpoint.TurnId);
			// When no shown message matches the turn, `shown` is left unchanged, but a change is
			// still raised.
			if (index >= 0) shown[index] = shown[index] with { ForkCheckpointId = forkedSessionId };
		}
		Raise();
	}
	async ValueTask ITaldenixLoop.ProgressAsync(AgentProgress progress, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(progress);
		AgentCompactionProgress? compacted;
		UsageRecorder? recorder;
		lock (guard)
		{
			Guid? runId=currentRun?.RunId;
			// Progress is dropped, with no change raised, when no run is active or it belongs to
			// another run.
			if (runId is not { } id || id != progress.RunId) return;
			recorder = activeUsage;
			switch (progress)
			{
				case AgentUsageProgress direct:
					// Run totals replace the stored usage rather than add to it.
					usage = direct.RunTotals;
					break;
				case AgentContextProgress context:
					// Each context update bumps the generation, with overflow checked, before the
					// status is published under the lock.
					contextGeneration = checked(contextGeneration + 1);
					PublishContextUnderLock(context.Status);
					break;
				case AgentCompactionProgress:
					break;
				default:
					// Progress types outside the three handled ones throw.
					throw new ArgumentException("Unknown agent progress.", nameof(progress));
			}
			compacted = progress as AgentCompactionProgress;
		}
		// The compaction notice is added after the lock is released and cannot be cancelled.
		if (compacted is not null) await AddAsync("compaction", ReplacementNotice(compacted.Compacted), CancellationToken.None).ConfigureAwait(false);
		// Whenever a usage recorder is active, usage is refreshed for every accepted progress
		// kind, but only usage progress that carries a request id is recorded.
		if (recorder is not null)
		{
			string? requestId = (progress as AgentUsageProgress)?.RequestId;
			try
			{
				if (progress is AgentUsageProgress recorded && recorded.RequestId is { } recordedRequestId)
					await recorder.RecordAsync(recordedRequestId, InferenceMirror.Optional(recorded.RequestUsage, InferenceMirror.ToSdk)).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				lock (guard) usageWriteFailed = true;
				Log.Warning(exception, "Usage for session {SessionId} request {RequestId} on connection {ConnectionId} could not be recorded; totals may be incomplete", Id, requestId, recorder.Operation.Route.ConnectionId);
			}
			await RefreshUsageAsync(CancellationToken.None).ConfigureAwait(false);
		}
		Raise();
	}
}
