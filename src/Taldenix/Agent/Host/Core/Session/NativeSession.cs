/*
 * Turns runtime activity events into the session's live reply, reasoning and progress text and its
 * shown transcript entries, and binds the settings, compaction and configuration services that
 * other session code reads. Events enter through ActivityAsync: text and reasoning deltas build up
 * in buffers read by Streaming, Reasoning and Progress, a tool start writes pending reasoning and
 * then a tool-call message, and tool ends or progress rewrite the matching shown entry. Fields are
 * changed inside guard scopes, and Raise or RaiseLive runs after the scope is left. Configuration
 * edits go either to a bound writer or are applied locally inside an operation, after which
 * ReconcileRunPolicy cancels policy-sensitive operations if the new permission no longer covers
 * the executing policy.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using LlmAgentContextStatus = Taldenix.Inference.Connect.LLM.LlmAgentContextStatus;
using LlmReasoningLevel = Taldenix.Inference.Common.LLM.LlmReasoningLevel;
using LlmServiceTier = Taldenix.Inference.Connect.LLM.LlmServiceTier;
using LlmUsage = Taldenix.Inference.Common.LLM.LlmUsage;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The one native session behind every profile.</summary>
public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost {
    /// <summary>
    /// Set once by BindCompaction; a second bind throws.
    /// </summary>
    private Func<CancellationToken, Task<SessionCompactionResult>> compact;
    /// <summary>
    /// Null until BindContextServices runs; until then the Read…Async helpers return fixed
    /// defaults.
    /// </summary>
    private CoreSettings contextSettings;
    /// <summary>
    /// When set, ChangeConfigurationAsync hands each edit to this writer and applies nothing
    /// locally.
    /// </summary>
    private Func<SessionConfigurationEdit, CancellationToken, Task> configurationWriter;
    private readonly PluginResponseDispatcher responseDispatcher;
    private readonly PluginToolRunFactory pluginTools;
    private StoredSession worker;
    private readonly Func<CancellationToken, Task<IReadOnlyList<ConnectionModels>>> readModels;
    private long modelReadsStarted;
    private long modelReadApplied;
    private readonly Func<ModelRoute, CancellationToken, Task<ConnectionAbilities>> abilities;
    private readonly AgentSessionRunner runner;
    private readonly SessionResourceAccess resources;
    private readonly ISessionStore store;
    private readonly IInferencePayloadCodec codec;
    private readonly ICoreTools tools;
    private int shownOffset;
    private bool busy;
    /// <summary>
    /// Non-null once disposal has begun; binding a configuration writer then throws, and applying a
    /// saved configuration returns null.
    /// </summary>
    private TaskCompletionSource disposal;
    private ILlmAgentSession agent;
    private AgentSessionFingerprint agentFingerprint;
    private StoredExecutionContext executionContext;
    private long selectionRevision;
    private bool restored;
    private int toolCalls;
    private SessionRunIdentity currentRun;
    private TaskCompletionSource runSettled;
    private LlmUsage usage;
    private LlmAgentContextStatus contextStatus;
    private SessionAttentionEvidence attentionEvidence;
    private ChangeFeed<bool> changes;
    /// <summary>The only plugin-host role this session consults for static access rules.</summary>
    public const string ApplicationRole = "application";
    /// <summary>
    /// Message recorded when ReconcileRunPolicy cancels running work because the permission no
    /// longer covers it.
    /// </summary>
    private string revocation;
    internal const string OpeningInstructionsHeading = "Project instructions for this session";
    private ILlmAgentSession unintroducedAgent;
    /// <summary>
    /// Second in the order of policies ReconcileRunPolicy checks, after the current run's policy
    /// and before the idle model preparation's.
    /// </summary>
    private ExecutionPolicy forkPolicy;
    private PreparedBinding preparedBinding;
    private IdleModelPreparation idleModelPreparation;
    private ModelSelection preparedModel;
    private long modelRequestRevision;
    private ConfigurationChangeState modelChangeState;
    private string modelChangeDiagnostic;
    private OperationSuspension operationSuspension;
    private RestoredProvider restoredProvider;
    internal const string EndedRuntime = "The runtime session that owned this resource has ended.";
    private const string NoRuntime = "No runtime is running.";
    private UsageRecorder activeUsage;
    private bool usageWriteFailed;
    private long contextGeneration;
    private SteeringRun steeringRun;
    private long transcriptPublicationSequence;
    /// <summary>
    /// 0 or 1; set with Interlocked so that at most one delayed live flush is pending at a time.
    /// </summary>
    private int liveRaiseScheduled;
    /// <summary>The reply text available while the runtime turn is still running.</summary>
    public string Streaming { get { using (guard.EnterScope()) { return streamingReply.ToString(); } } }
    /// <summary>
    /// Item id of the text now held in streamingReply; a delta with another id starts the buffer
    /// over.
    /// </summary>
    private string streamingItem;
    /// <summary>
    /// Created by the first text delta of a response and kept for later deltas; recovery and the
    /// end of streaming reset it to null.
    /// </summary>
    private Guid? activeResponseId;
    /// <summary>The reasoning available while the runtime turn is still running.</summary>
    public string Reasoning { get { using (guard.EnterScope()) { return liveReasoning.ToString(); } } }
    /// <summary>
    /// Item id of the last reasoning delta; a new id gets a blank-line separator.
    /// </summary>
    private string reasoningItem;
    /// <summary>What the runtime is doing between those snapshots: the tool call arguments
    /// it is assembling, else the plugin's own account of its request.</summary>
    public string Progress { get { using (guard.EnterScope()) { return writingTool.Length > 0 ? writingTool : liveProgress; } } }
    /// <summary>Receives one renderable runtime event under the session operation guard.</summary>
    async ValueTask IAgentHost.ActivityAsync(AgentActivity activity, CancellationToken cancellationToken) {
        // Argument-writing events only record the tool name and return early, so unlike every
        // other event they do not clear writingTool.
        if (activity is AgentToolCallWriting writing) {
            using (guard.EnterScope()) { writingTool = writing.Name; }
            RaiseLive();
            return;
        }
        bool hadProgress;
        // Every other event clears writingTool. hadProgress records whether that cleared
        // something, so branches that change nothing else still raise once and Progress can fall
        // back to liveProgress.
        using (guard.EnterScope()) { hadProgress = writingTool.Length > 0; writingTool = string.Empty; }
        switch (activity) {
            // A retry discards the partial reply and reasoning. liveProgress shows the retry
            // notice, or is emptied when there is no next attempt.
            case AgentResponseRecovery recovery:
                using (guard.EnterScope()) {
                    streamingReply.Clear();
                    streamingItem = null;
                    activeResponseId = null;
                    liveReasoning.Clear();
                    reasoningItem = null;
                    liveProgress = recovery.NextAttempt is null ? string.Empty : $"Retrying—attempt {recovery.NextAttempt} in {RetryWaitSeconds(recovery.Delay)} s.";
                }
                // Raise rather than RaiseLive, so the cleared buffers are announced without the
                // live delay.
                Raise();
                break;
            case AgentTextDelta text:
                Guid responseId;
                using (guard.EnterScope()) {
                    responseId = activeResponseId ?? Guid.NewGuid();
                    activeResponseId = responseId;
                    // A new item id replaces the visible text rather than appending to it, so
                    // Streaming holds only the latest item.
                    if (streamingItem != text.ItemId) streamingReply.Clear();
                    streamingItem = text.ItemId; streamingReply.Append(text.Delta);
                }
                RaiseLive();
                break;
            case AgentReasoningDelta reasoning:
                using (guard.EnterScope()) {
                    // Reasoning from several items is kept and joined with a blank line; the first
                    // item gets no leading separator.
                    if (reasoningItem != reasoning.ItemId && liveReasoning.Length > 0) liveReasoning.Append("\n\n");
                    reasoningItem = reasoning.ItemId; liveReasoning.Append(reasoning.Delta);
                }
                RaiseLive();
                break;
            case AgentRuntimeProgress live:
                using (guard.EnterScope()) { liveProgress = live.Text; }
                RaiseLive();
                break;
            case AgentToolStarted started:
                bool duplicate;
                // Add returns false for a call id already started in this turn.
                using (guard.EnterScope()) { duplicate = !startedCalls.Add(started.CallId); }
                // A re-run of the same round (a same-second rewind replay) opens nothing new
                // and duplicates no notice that already arrived.
                if (duplicate) { if (hadProgress) Raise(); break; }
                // Reasoning gathered so far is written to the transcript first, so it comes before
                // the tool call it led to.
                await WriteReasoningAsync().ConfigureAwait(false);
                var opened = new ChatToolCall(started.CallId, started.Name, started.Arguments, true) { DisplayName = started.DisplayName };
                await AddAsync("tool-call", opened.ToText(), CancellationToken.None, null, null, opened, null, null).ConfigureAwait(false);
                break;
            case AgentToolEnded ended:
                // EndCall returns false when no shown message has this call id; a raise is then
                // needed only if writingTool was cleared above.
                if (!EndCall(ended.CallId, ended.Success) && hadProgress) Raise();
                break;
            case AgentToolProgress progress:
                if (!ShowProgress(progress) && hadProgress) Raise();
                break;
        }
    }

    /// <summary>
    /// Takes the trimmed reasoning and clears the buffer under the guard, then writes it outside
    /// the guard; whitespace-only reasoning writes nothing.
    /// </summary>
    private async Task WriteReasoningAsync() {
        string reasoning;
        using (guard.EnterScope()) { reasoning = liveReasoning.ToString().Trim(); liveReasoning.Clear(); reasoningItem = null; }
        if (reasoning.Length > 0) await AddAsync("reasoning", reasoning, CancellationToken.None, null, null, null, null, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes pending reasoning first, then drops the streamed reply text and its ids without
    /// writing the reply here.
    /// </summary>
    private async Task EndStreamingReplyAsync() {
        await WriteReasoningAsync().ConfigureAwait(false);
        using (guard.EnterScope()) { streamingReply.Clear(); streamingItem = null; activeResponseId = null; writingTool = string.Empty; }
    }

    private bool ShowProgress(AgentToolProgress progress) {
        bool shown = false;
        using (guard.EnterScope()) {
            // Only a call started in this turn and still running can take progress; otherwise
            // index stays -1 and nothing changes.
            var index = startedCalls.Contains(progress.CallId) ? this.shown.FindIndex(message => message.Call is { Running: true } call && call.CallId == progress.CallId) : -1;
            if (index >= 0) {
                // Shown messages are records replaced by with-copies, so the entry in the list is
                // swapped rather than changed in place.
                this.shown[index] = this.shown[index] with { Call = this.shown[index].Call! with { Progress = progress.Progress } };
                shown = true;
            }
        }
        // The result tells ActivityAsync whether a raise already happened.
        if (shown) RaiseLive();
        return shown;
    }
    /// <summary>
    /// The view is stored by (runId, invocationId) even when no shown message matches yet, so
    /// KeptQuestion can return it later; a matching tool message gets it at once.
    /// </summary>
    internal void ShowQuestion(Guid runId, string invocationId, HumanQuestionView view) {
        bool shown = false;
        using (guard.EnterScope()) {
            questionViews[(runId, invocationId)] = view;
            var index = this.shown.FindIndex(message => message.Tool is { RunId: var owner, InvocationId: var pending } && owner == runId && pending == invocationId);
            if (index >= 0) {
                this.shown[index] = this.shown[index] with { Tool = this.shown[index].Tool!with { Question = view } };
                shown = true;
            }
        }
        if (shown) Raise();
    }
    /// <summary>
    /// Returns null when no question was stored for that pair.
    /// </summary>
    private HumanQuestionView KeptQuestion(Guid runId, string invocationId) {
        using (guard.EnterScope()) return questionViews.GetValueOrDefault((runId, invocationId));
    }
    /// <summary>
    /// Same as ShowQuestion but for peer questions, kept in their own dictionary and set on the
    /// PeerQuestion property.
    /// </summary>
    internal void ShowPeerQuestion(Guid runId, string invocationId, PeerQuestionView view) {
        bool shown = false;
        using (guard.EnterScope()) {
            peerQuestionViews[(runId, invocationId)] = view;
            var index = this.shown.FindIndex(message => message.Tool is { RunId: var owner, InvocationId: var pending } && owner == runId && pending == invocationId);
            if (index >= 0) {
                this.shown[index] = this.shown[index] with { Tool = this.shown[index].Tool!with { PeerQuestion = view } };
                shown = true;
            }
        }
        if (shown) Raise();
    }
    private PeerQuestionView KeptPeerQuestion(Guid runId, string invocationId) {
        using (guard.EnterScope()) return peerQuestionViews.GetValueOrDefault((runId, invocationId));
    }

    /// <summary>
    /// Closes the first shown message with this call id: it stops running, progress is cleared, and
    /// a null success keeps the earlier Success value.
    /// </summary>
    private bool EndCall(string callId, bool? success) {
        bool done = false;
        using (guard.EnterScope()) {
            var index = shown.FindIndex(message => message.Call?.CallId == callId);
            if (index >= 0 && shown[index].Call is { } call) { shown[index] = shown[index] with { Call = call with { Running = false, Success = success ?? call.Success, Progress = null } }; done = true; }
        }
        if (done) Raise();
        return done;
    }

    /// <summary>
    /// Ends a turn: writes pending reasoning, clears live progress and the started-call set, and
    /// marks any still-running call as stopped without changing its Success. After this a reused
    /// call id opens a new entry.
    /// </summary>
    private async Task SettleActivityAsync() {
        await EndStreamingReplyAsync().ConfigureAwait(false);
        using (guard.EnterScope()) {
            liveProgress = string.Empty; startedCalls.Clear();
            for (var index = 0; index < shown.Count; index++)
                if (shown[index].Call is { Running: true } call) shown[index] = shown[index] with { Call = call with { Running = false, Progress = null } };
        }
        Raise();
    }

    private void RaiseLive() {
        // The first caller sets the flag and starts a flush; later callers return until that flush
        // resets it.
        if (Interlocked.Exchange(ref liveRaiseScheduled, 1) == 1) return;
        _ = FlushLiveAsync();
    }

    /// <summary>
    /// Rounds up and never goes below 1: a delay of 2.3 s gives 3, and a null or zero delay gives
    /// 1.
    /// </summary>
    private static long RetryWaitSeconds(TimeSpan? delay) => Math.Max(1, (long)Math.Ceiling((delay ?? TimeSpan.Zero).TotalSeconds));

    private async Task FlushLiveAsync() {
        // The flag is reset only after the wait and before Raise, so an event arriving during
        // Raise schedules a new flush.
        await Task.Delay(LiveInterval, LiveClock).ConfigureAwait(false);
        Volatile.Write(ref liveRaiseScheduled, 0);
        Raise();
    }
    /// <summary>Binds the shared settings document once continuity has durably attached.</summary>
    internal void BindContextServices(CoreSettings settings) {
        ArgumentNullException.ThrowIfNull(settings);
        using (guard.EnterScope()) {
            if (contextSettings is not null) throw new InvalidOperationException("Context settings already have an owner.");
            contextSettings = settings;
        }
    }

    internal async Task<LlmAgentContextPolicy> ReadContextPolicyAsync() {
        // The field is read once into a local, so the null check and the call use the same
        // instance.
        CoreSettings settings = contextSettings;
        // Fixed fallback policy used while no settings are bound.
        if (settings is null) return new() { CompactionTargetRatio = 0.35d, ReservedOutputTokens = 8000 };
        AgentContextPolicy policy = await settings.ReadContextPolicyAsync(CancellationToken.None).ConfigureAwait(false);
        // Converts the stored percentage to a ratio: 35 becomes 0.35.
        return new() { CompactionTargetRatio = policy.CompactionTargetPercent / 100d, ReservedOutputTokens = policy.ReservedOutputTokens };
    }

    private async Task<long> ReadRuntimeOutputRetentionAsync() {
        CoreSettings settings = contextSettings;
        return settings is null ? 1024L * 1024L : await settings.ReadRuntimeOutputRetentionAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task<string> ReadAttachmentsFolderAsync(CancellationToken cancellationToken) {
        CoreSettings settings = contextSettings;
        return settings is null ? UserAttachmentSnapshots.DefaultDirectory : await settings.ReadAttachmentsFolderAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<int> ReadMaxToolRoundsAsync() {
        CoreSettings settings = contextSettings;
        return settings is null ? 200 : await settings.ReadMaxToolRoundsAsync(CancellationToken.None).ConfigureAwait(false);
    }
    /// <summary>Binds the runtime compaction seam once the final admission can belong to it.</summary>
    internal void BindCompaction(Func<CancellationToken, Task<SessionCompactionResult>> compact) {
        ArgumentNullException.ThrowIfNull(compact);
        using (guard.EnterScope()) {
            if (this.compact is not null) throw new InvalidOperationException("Compaction already has an owner.");
            this.compact = compact;
        }
    }

    /// <summary>
    /// Compaction stages appear through liveProgress and are raised at once rather than through
    /// RaiseLive.
    /// </summary>
    private void ShowCompactionStage(string stage) { using (guard.EnterScope()) liveProgress = stage; Raise(); }

    /// <summary>
    /// Builds the notice from the counts that are positive; for 12 dropped messages, 3 tool outputs
    /// and 0 images it gives "Summarized 12 messages. Removed 3 old tool outputs from context." A
    /// null dropped count fails the pattern, and all-zero counts give an empty string.
    /// </summary>
    internal static string ReplacementNotice(LlmAgentCompactedEvent compacted) {
        List<string> parts = [];
        if (compacted.DroppedMessageCount is > 0) parts.Add($"Summarized {compacted.DroppedMessageCount} messages.");
        if (compacted.ShortenedToolOutputCount > 0) parts.Add($"Removed {compacted.ShortenedToolOutputCount} old tool outputs from context.");
        if (compacted.RemovedImageCount > 0) parts.Add($"Removed {compacted.RemovedImageCount} old images from context.");
        return string.Join(" ", parts);
    }

    /// <summary>Binds the one durable configuration writer before a supervised runtime exists.</summary>
    internal void BindConfigurationWriter(Func<SessionConfigurationEdit, CancellationToken, Task> writer) {
        ArgumentNullException.ThrowIfNull(writer);
        using (guard.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposal is not null, this);
            if (configurationWriter is not null) throw new InvalidOperationException("The session already has a configuration owner.");
            configurationWriter = writer;
        }
    }

    /// <summary>
    /// Admission is checked under the guard first. With a writer bound, the edit goes only to the
    /// writer, and this method neither applies it nor raises.
    /// </summary>
    private async Task ChangeConfigurationAsync(SessionConfigurationEdit edit, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        Func<SessionConfigurationEdit, CancellationToken, Task> writer;
        using (guard.EnterScope()) { RequireOperationAdmissionUnderLock(); writer = configurationWriter; }
        if (writer is not null) { await writer(edit, cancellationToken).ConfigureAwait(false); return; }
        Operation operation = BeginOperation(cancellationToken);
        try {
            using (guard.EnterScope()) {
                // Checked again because disposal may begin between admission and this point.
                ObjectDisposedException.ThrowIf(disposal is not null, this);
                // A null Model or Mode in the edit keeps the current value; the HasThinking and
                // HasTier flags tell "set to null" apart from "leave unchanged".
                ApplyConfigurationUnderLock(edit.Model ?? Model!, edit.HasThinking ? edit.Thinking : ThinkingLevel, edit.HasTier ? edit.Tier : ServiceTier, edit.Mode ?? Mode!);
                if (edit.BackgroundWork is { } background) AllowRuntimeBackgroundWork = background;
            }
            // Called outside the guard because ReconcileRunPolicy takes the guard itself and
            // resolves the policy between its two scopes.
            ReconcileRunPolicy();
        } finally { await EndOperationAsync(operation).ConfigureAwait(false); }
        // Raised only after the operation has ended.
        Raise();
    }

    /// <summary>Installs a loaded session's durable settings without disguising it as a user edit.</summary>
    internal Action ApplySavedConfiguration(StoredSession saved, ModelChoice displayHint, IReadOnlyList<FileRoot> directories, IReadOnlyList<DenyRule> rules, string instructions) {
        using (guard.EnterScope()) {
            if (saved.Id != Id) throw new ArgumentException("Configuration belongs to another session.", nameof(saved));
            if (disposal is not null) return null;
            // Looks up the saved route in order: the display hint, the current model, the Models
            // list, and otherwise a new choice that uses the model id as its display name.
            ModelChoice model = saved.Model is null ? null
                : displayHint?.Route == saved.Model.Route ? displayHint
                : Model?.Route == saved.Model.Route ? Model
                : Models.FirstOrDefault(candidate => candidate.Route == saved.Model.Route)
                    ?? new(saved.Model.Route.ConnectionId, saved.Model.Route.ProviderId, saved.Model.Route.ModelId, saved.Model.Route.ModelId, null, null, null);
            // Going through ApplyConfigurationUnderLock means a changed route, thinking level or
            // tier also requests a model transition.
            ApplyConfigurationUnderLock(model, InferenceMirror.ToLibrary(saved.Model?.ThinkingLevel), InferenceMirror.ToLibrary(saved.Model?.ServiceTier), saved.Mode);
            Title = saved.Title;
            AllowRuntimeBackgroundWork = saved.AllowRuntimeBackgroundWork;
            ApplyProjectUnderLock(directories, rules, instructions);
        }
        ReconcileRunPolicy();
        return Raise;
    }

    private void ApplyConfigurationUnderLock(ModelChoice model, LlmReasoningLevel? thinking, LlmServiceTier? tier, PermissionMode mode) {
        // Mode is not compared, so an edit that changes only the permission mode requests no model
        // transition.
        bool modelChanged = Model?.Route != model?.Route || ThinkingLevel != thinking || ServiceTier != tier;
        Model = model;
        ThinkingLevel = thinking;
        ServiceTier = tier;
        Mode = mode;
        if (modelChanged) RequestModelTransitionUnderLock();
    }

    private void ReconcileRunPolicy() {
        // Nothing is checked while worker is set.
        if (worker is not null) return;
        // Reads its inputs under the guard, resolves the policy outside it, then checks under the
        // guard that nothing changed; if something did, it starts again.
        while (true) {
            ExecutionPolicy desired;
            PermissionMode mode;
            IReadOnlyList<FileRoot> directories;
            IReadOnlyList<string> extras, inAnyMode;
            using (guard.EnterScope()) {
                // The executing policy is the current run's, else the fork's, else the idle model
                // preparation's; with none of them there is nothing to check.
                ExecutionPolicy executing = currentRun?.Policy ?? forkPolicy ?? idleModelPreparation?.Policy;
                if (executing is null) return;
                desired = executing;
                mode = Mode;
                directories = Roots;
                extras = writableExtras;
                inAnyMode = writableInAnyMode;
            }
            ExecutionPolicy requested = ExecutionPolicyResolver.Resolve(mode, directories, null, extras, inAnyMode);
            using (guard.EnterScope()) {
                ExecutionPolicy executing = currentRun?.Policy ?? forkPolicy ?? idleModelPreparation?.Policy;
                // Compared by reference, so any replaced list or policy object counts as a change
                // and causes a retry.
                if (!ReferenceEquals(desired, executing) || mode != Mode || !ReferenceEquals(directories, Roots) || !ReferenceEquals(extras, writableExtras) || !ReferenceEquals(inAnyMode, writableInAnyMode)) continue;
                // If the newly resolved policy does not cover the executing one, records a
                // revocation message, logs it, and asks only policy-sensitive operations to
                // cancel; other operations keep running.
                if (!ExecutionPolicyResolver.Covers(requested, desired)) {
                    revocation = $"Stopped: the session's {mode} permission over its directories no longer covers what this turn was "
                        + "prepared to read or write.";
                    Log.Warning("Session {SessionId} cancels its running work: the requested {Mode} policy (writes {Requested}) does not cover the executing {ExecutingMode} policy (writes {Executing})", Id, mode, requested.WritableRoots, desired.Mode, desired.WritableRoots);
                    foreach (Operation operation in operations.Where(operation => operation.PolicySensitive)) operation.RequestCancellation();
                }
                return;
            }
        }
    }
}
