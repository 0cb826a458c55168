/*
 * Holds the live state of one agent session and the entry points that restore it, start a worker,
 * page displayed messages and publish changes. Most shared fields are read and written under the
 * single guard lock, and slow store or scope calls run outside it. A restore is bracketed by
 * BeginOperation and EndOperationAsync, and the handoff variant refuses to run unless its own
 * operation is the only one in flight. The displayed messages form a sliding window over the
 * stored turns: shownOffset counts the older turns that are not held in memory.
 */
using System.Collections.Immutable;
using System.Text;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using System.Text.Json;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    private readonly StringBuilder streamingReply = new();
    private readonly StringBuilder liveReasoning = new();
    /// <summary>
    /// Ordinal comparison, so call identifiers match only when their characters match exactly.
    /// </summary>
    private readonly HashSet<string> startedCalls = new(StringComparer.Ordinal);
    private string liveProgress = string.Empty;
    private string writingTool = string.Empty;
    /// <summary>
    /// Keyed by call id plus identifier, so a single call can hold several open questions at once.
    /// </summary>
    private readonly Dictionary<(Guid CallId, string Identifier), HumanQuestionView> questionViews = new();
    private readonly Dictionary<(Guid CallId, string Identifier), PeerQuestionView> peerQuestionViews = new();
    private readonly HashSet<PluginToolRun> toolRuns = new();
    private readonly AgentConversation conversation = new();
    private readonly List<ChatMessage> shown = [];
    /// <summary>
    /// Lock taken by the property getters, the restore steps and the message-window methods, so
    /// readers never see a half-applied update.
    /// </summary>
    private readonly Lock guard = new();
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting idleness from running inline inside the
    /// Busy setter when it calls TrySetResult.
    /// </summary>
    private TaskCompletionSource idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// RestoreContextHandoffAsync requires this set to hold exactly one entry, the operation it has
    /// just begun.
    /// </summary>
    private readonly HashSet<Operation> operations = [];
    private readonly HashSet<Guid> unconfirmedRunCompletions = [];
    /// <summary>
    /// Reference equality, so distinct agent instances are tracked separately even if they would
    /// compare equal.
    /// </summary>
    private readonly HashSet<ILlmAgentSession> retiringAgents = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Cached copies of the scope's writable lists, refreshed under guard each time
    /// WithReadScopeAsync runs.
    /// </summary>
    private IReadOnlyList<string> writableExtras = [], writableInAnyMode = [];
    /// <summary>
    /// All six payloads are decoded and validated before any session field changes, so a malformed
    /// handoff throws without leaving a partial restore. The core restore then runs, the decoded
    /// state is applied in one locked block, and the provider binding is restored last.
    /// </summary>
    internal async Task RestoreContextHandoffAsync(
        SessionContextHandoff handoff,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        var operation = BeginOperation(cancellationToken);
        try
        {
            lock (guard)
            {
                if (handoff.Owner != Owner)
                {
                    throw new ArgumentException(
                        "Conversation handoff belongs to another owner.",
                        nameof(handoff));
                }

                // The single allowed operation is the one begun above; a restored session or any
                // concurrent operation makes the handoff invalid.
                if (restored || operations.Count != 1)
                {
                    throw new InvalidOperationException(
                        "Conversation handoff requires a fresh, unpublished runtime.");
                }
            }

            // Decoded into a separate conversation so that a bad context payload throws before the
            // live conversation is touched.
            var captured = new AgentConversation();
            captured.Restore(codec.DecodeContext(
                handoff.Conversation ??
                throw new InvalidDataException("Conversation handoff has no context payload.")));
            var display = ReadHandoff(handoff.DisplayJson, SessionsJson.Default.SessionDisplayHandoff,
                "Conversation handoff has no display payload.");
            var configuration = ReadHandoff(handoff.ConfigurationJson, SessionsJson.Default.SessionConfigurationHandoff,
                "Conversation handoff has no configuration payload.");
            configuration.Validate();
            var observations = ReadHandoff(handoff.ObservationsJson, SessionsJson.Default.SessionObservationsHandoff,
                "Conversation handoff has no observations payload.");
            observations.Validate();
            var resources = ReadHandoff(handoff.ResourcesJson, SessionsJson.Default.SessionResourcesHandoff,
                "Conversation handoff has no native resource payload.");
            resources.Validate(codec);
            var provider = ReadHandoff(handoff.ProviderJson, SessionsJson.Default.SessionProviderHandoff,
                "Conversation handoff has no provider payload.");
            AgentSessionConfiguration? opening = null;
            SessionPreparedProviderHandoff? prepared = null;
            // An inactive provider must carry neither opening options nor binding bytes. An active
            // one needs both, and the binding is checked against the provider record.
            if (provider.Restoration == SessionProviderRestoration.None)
            {
                if (handoff.ProviderConfiguration is not null ||
                    handoff.ProviderBindingJson.Length != 0)
                {
                    throw new InvalidDataException(
                        "An inactive provider cannot carry effective opening options.");
                }
            }
            else
            {
                opening = AgentSessionConfiguration.Read(
                    handoff.ProviderConfiguration,
                    provider,
                    codec);
                prepared = ReadHandoff(handoff.ProviderBindingJson,
                    SessionsJson.Default.SessionPreparedProviderHandoff,
                    "Provider handoff has no prepared binding.");
                prepared.RequireBinding(provider);
            }

            await RestoreCoreAsync(operation, observations).ConfigureAwait(false);
            lock (guard)
            {
                // Checked after the await, inside the lock, so a cancelled operation never
                // overwrites the session's state.
                operation.Cancellation.Token.ThrowIfCancellationRequested();
                conversation.Restore(captured.Capture());
                // Import receives the current window and offset and returns their replacement; the
                // list is cleared and refilled in place rather than swapped for a new one.
                var (replay, offset) = display.Import(shown, shownOffset);
                shown.Clear();
                shown.AddRange(replay);
                shownOffset = offset;
                toolCalls = display.ToolCalls;
                Title = configuration.Title;
                Workspace = configuration.Workspace;
                // Each list is copied into a new array behind a read-only wrapper, so later
                // changes to the configuration's collections do not reach the session.
                Roots = configuration.Roots.ToArray().AsReadOnly();
                Rules = configuration.Rules.ToArray().AsReadOnly();
                Models = configuration.Models.ToArray().AsReadOnly();
                Model = configuration.Model;
                ThinkingLevel = InferenceMirror.ToLibrary(configuration.ThinkingLevel);
                ServiceTier = InferenceMirror.ToLibrary(configuration.ServiceTier);
                Instructions = configuration.Instructions;
                Mode = configuration.Mode;
                AllowRuntimeBackgroundWork = configuration.AllowRuntimeBackgroundWork;
                ErrorMessage = configuration.ErrorMessage;
                modelRequestRevision = configuration.ModelRequestRevision;
                modelChangeState = configuration.ModelChangeState;
                modelChangeDiagnostic = configuration.ModelChangeDiagnostic;
                // Missing usage or context status in the observations clears the session's value
                // instead of keeping an older one.
                usage = observations.Usage is { } native ? InferenceMirror.ToLibrary(native) : null;
                contextStatus = observations.ContextStatus is { } liveStatus
                    ? InferenceMirror.ToLibrary(liveStatus)
                    : null;
                contextReading = observations.Context;
                contextGeneration = observations.ContextGeneration;
                PublishResources(resources.Restore(codec));
            }

            if (prepared is not null)
            {
                // Runs after the lock is released but still inside the operation, so
                // EndOperationAsync waits for it to finish.
                await RestoreProviderHandoffAsync(provider, prepared, opening, captured.Capture(), operation)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            await EndOperationAsync(operation).ConfigureAwait(false);
        }

        // Deserializes with the generated metadata. A payload holding JSON null becomes
        // InvalidDataException carrying the caller's message instead of a null result.
        static T ReadHandoff<T>(
            ReadOnlyMemory<byte> json,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> metadata,
            string missing)
            where T : class
        {
            var value = JsonSerializer.Deserialize(json.Span, metadata);
            return value ?? throw new InvalidDataException(missing);
        }
    }

    internal ConversationOwner Owner { get; }
    /// <summary>
    /// Each getter takes guard so it sees the value as written by the locked update blocks.
    /// </summary>
    internal SessionRunIdentity? CurrentRun { get { lock (guard) return currentRun; } }
    internal LlmUsage? Usage { get { lock (guard) return usage; } }
    internal LlmAgentContextStatus? ContextStatus { get { lock (guard) return contextStatus; } }
    internal IEnginePreparation? Engines { get; init; }
    public required AttachmentPreviewPreparer Previews { get; init; }
    internal ExportedServiceIdentity InferenceSource { get; init; }
    internal AgentReadScope ReadScope { get; init; }
    internal Func<ConversationOwner, IReadOnlyList<AttachmentGrant>, ValueTask>? GrantsPresented { get; set; }
    internal Func<IReadOnlyList<string>>? ReadAttachedReads { get; set; }
    private async Task<AgentToolContext> WithReadScopeAsync(
        AgentToolContext context,
        CancellationToken cancellationToken)
    {
        // The host's extra readable and writable folders, the temporary files location and the
        // data store come from the read scope; the attached reads from the live reader.
        IReadOnlyList<string> attached = ReadAttachedReads?.Invoke() ?? [];
        // Without a scope, only the attached reads are added. For example, readable [A] with
        // attached [B] gives [A, B], and the writable fields are left unchanged.
        if (ReadScope is null)
            return context with { ReadableExtras = [.. context.ReadableExtras ?? [], .. attached] };
        // The four scope lookups are awaited outside the lock; only the cache update below holds
        // guard.
        var readable = await ReadScope.ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        var writable = await ReadScope.WritableExtrasAsync(cancellationToken).ConfigureAwait(false);
        var inAnyMode = await ReadScope.WritableInAnyModeAsync(cancellationToken).ConfigureAwait(false);
        var dataStore = await ReadScope.DataStoreAsync(cancellationToken).ConfigureAwait(false);
        lock (guard)
        {
            writableExtras = writable;
            writableInAnyMode = inAnyMode;
        }
        // Here the context's own readable extras are replaced by the scope's list plus the
        // attached reads, not appended to.
        return context with
        {
            ReadableExtras = [.. readable, .. attached],
            WritableExtras = writable,
            WritableInAnyMode = inAnyMode,
            DataStore = dataStore
        };
    }

    /// <summary>
    /// Starts from the run's own tool context and overwrites only the scope lists, data store,
    /// owner and tool results with the session's values; every other field of the run context is
    /// kept.
    /// </summary>
    private static AgentToolContext WithSessionScope(PluginToolRun run, AgentToolContext session)
        => run.ToolContext with
        {
            ReadableExtras = session.ReadableExtras,
            WritableExtras = session.WritableExtras,
            WritableInAnyMode = session.WritableInAnyMode,
            DataStore = session.DataStore,
            Owner = session.Owner,
            ToolResults = session.ToolResults
        };
    internal AgentInstructionFiles InstructionFiles { get; init; }
    internal BaseInstructionComposer BaseInstructions { get; init; }

    /// <summary>
    /// The role text for Kind always comes first. Blank instructions add nothing, so the result is
    /// the role text alone; otherwise they follow after a blank line.
    /// </summary>
    private string WithRoleInstructions(string instructions)
        => ConversationRoleInstructions.For(Kind) +
           (string.IsNullOrWhiteSpace(instructions) ? "" : "\n\n" + instructions);

    /// <summary>
    /// Builds the runtime identity from the stored record and then takes its status. Only
    /// worker-kind records keep a private snapshot; every other kind leaves worker null.
    /// </summary>
    public NativeSession(StoredSession identity,
        ICoreTools tools,
        IInferencePayloadCodec codec,
        Func<CancellationToken, Task<IReadOnlyList<ConnectionModels>>> readModels,
        ISessionStore store,
        ILlmAgentRuntime runtime,
        Func<ModelRoute, CancellationToken, Task<ConnectionAbilities>>? abilities = null,
        PluginResponseDispatcher? responseDispatcher = null,
        PluginToolRunFactory? pluginTools = null)
        : this(RuntimeIdentity.ForSession(identity),
               tools, codec, readModels, abilities, store, runtime, responseDispatcher, pluginTools)
    {
        Status = identity.Status;
        worker = identity.Kind == ConversationKind.Worker ? Captured(identity) : null;
    }

    /// <summary>
    /// Copies the roots and writable roots into new read-only arrays so the snapshot shares no list
    /// with the record passed in.
    /// </summary>
    private static StoredSession Captured(StoredSession worker)
        => worker with
        {
            Worker = worker.Worker with
            {
                Files = worker.Worker.Files with
                {
                    Roots = Array.AsReadOnly(worker.Worker.Files.Roots.ToArray())
                },
                Policy = worker.Worker.Policy with
                {
                    WritableRoots = Array.AsReadOnly(worker.Worker.Policy.WritableRoots.ToArray())
                }
            }
        };

    internal TimeProvider LiveClock { get; init; } = TimeProvider.System;

    /// <summary>
    /// Rejects an empty owner or project id, an invalid model selection and an undefined permission
    /// mode before any field is set.
    /// </summary>
    private NativeSession(RuntimeIdentity identity,
        ICoreTools tools,
        IInferencePayloadCodec codec,
        Func<CancellationToken, Task<IReadOnlyList<ConnectionModels>>> readModels,
        Func<ModelRoute, CancellationToken, Task<ConnectionAbilities>>? abilities,
        ISessionStore store,
        ILlmAgentRuntime runtime,
        PluginResponseDispatcher? responseDispatcher,
        PluginToolRunFactory? pluginTools)
    {
        if (identity.Owner.Id == Guid.Empty || identity.ProjectId == Guid.Empty)
            throw new ArgumentException("Conversation and project identities cannot be empty.", nameof(identity));
        Owner = identity.Owner;
        Kind = identity.Kind;
        Id = identity.Owner.Id;
        ProjectId = identity.ProjectId;
        resources = new SessionResourceAccess(ProjectId, Id, ReadAttachmentsFolderAsync);
        Title = identity.Title;
        ModelSelectionRules.Validate(identity.Model);
        ThinkingLevel = InferenceMirror.ToLibrary(identity.Model?.ThinkingLevel);
        ServiceTier = InferenceMirror.ToLibrary(identity.Model?.ServiceTier);
        if (!Enum.IsDefined(identity.Mode))
            throw new ArgumentException("Unknown session permission mode.", nameof(identity));
        Mode = identity.Mode;
        this.readModels = readModels;
        // Without an abilities lookup, every route is reported as supporting agent tool use.
        this.abilities = abilities ?? ((_, _) => Task.FromResult(new ConnectionAbilities(
            new LlmProviderCapabilities { SupportsAgentToolUse = InferenceSupport.Supported })));
        this.store = store;
        this.responseDispatcher = responseDispatcher;
        this.pluginTools = pluginTools;
        this.tools = tools;
        this.codec = codec;
        // Created last, once all the fields it may read are set, and given this session as its
        // host.
        runner = new AgentSessionRunner(runtime, tools, this);
    }

    internal ConversationKind Kind { get; }

    /// <summary>
    /// Only a worker runtime may adopt a record, and only one with the same Id; the snapshot is
    /// replaced under guard.
    /// </summary>
    internal void AdoptWorker(StoredSession admitted)
    {
        ArgumentNullException.ThrowIfNull(admitted);
        if (worker is null) throw new InvalidOperationException("This runtime is not a worker.");
        if (admitted.Id != Id) throw new ArgumentException("The record belongs to another worker.", nameof(admitted));
        lock (guard) worker = Captured(admitted);
    }

    /// <summary>
    /// Starts from the worker snapshot's working directory, roots, model route, instructions and
    /// policy mode; a non-worker runtime throws instead.
    /// </summary>
    internal Task StartWorkerAsync(CancellationToken cancellationToken = default)
    {
        StoredSession snapshot = worker ??
            throw new InvalidOperationException("This runtime is not a worker.");
        return StartCoreAsync(
            snapshot.Worker.Files.WorkingDirectory, snapshot.Worker.Files.Roots,
            new(snapshot.Model.Route.ConnectionId, snapshot.Model.Route.ProviderId,
               snapshot.Model.Route.ModelId, snapshot.Model.Route.ModelId),
            snapshot.Worker.Instructions, snapshot.Worker.Policy.Mode,
            null, cancellationToken);
    }
    public Guid Id { get; }
    public Guid ProjectId { get; }
    public SessionStatus Status { get; private set; }
    /// <summary>
    /// Sets the status without taking guard and without raising a change.
    /// </summary>
    internal void ObserveStatus(SessionStatus status) => Status = status;
    public string? ErrorMessage { get; private set; }
    /// <summary>
    /// The message is written under guard, and Raise is called after the lock is released.
    /// </summary>
    internal void ReportFailure(string message)
    {
        lock (guard) ErrorMessage = message;
        Raise();
    }

    /// <summary>
    /// Setting false completes the idle source; TrySetResult makes any repeated false a no-op.
    /// Setting true does not replace the source here.
    /// </summary>
    public bool Busy
    {
        get => busy;
        private set
        {
            busy = value;
            if (!value) idle.TrySetResult();
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while the window changes.
    /// </summary>
    public IReadOnlyList<ChatMessage> Messages { get { lock (guard) return [.. shown]; } }
    public int MessageOffset { get { lock (guard) return shownOffset; } }
    public bool HasOlderMessages => MessageOffset > 0;

    /// <summary>
    /// Reads up to 50 turns older than the first displayed one. The store is read without the lock,
    /// so afterwards the first id is checked again, and the batch is discarded if the window
    /// changed meanwhile. For example, an offset of 120 and 50 loaded turns leaves an offset of 70.
    /// </summary>
    public async Task<int> LoadOlderMessagesAsync(CancellationToken cancellationToken = default)
    {
        Guid before;
        lock (guard)
        {
            // Returns 0 when no older turns exist, the window is empty or its first message has no
            // id.
            if (shownOffset == 0 || shown.Count == 0 ||
                shown[0].Id is not Guid first) return 0;
            before = first;
        }
        IReadOnlyList<ChatMessage> chronological;
        try
        {
            chronological = await store.ReadTurnsBeforeAsync(
                Owner, before, 50, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log.Error(error, "Could not load older display turns of session {SessionId} before turn {TurnId}",
                Id, before);
            throw;
        }
        lock (guard)
        {
            if (chronological.Count == 0 || shown.Count == 0 || shown[0].Id != before) return 0;
            shown.InsertRange(0, chronological);
            // Clamped at zero in case the store returns more turns than the offset counted.
            shownOffset = Math.Max(shownOffset - chronological.Count, 0);
        }
        Raise();
        return chronological.Count;
    }

    /// <summary>
    /// Trims the window to its newest 50 messages. For example, 80 shown messages drop the oldest
    /// 30 and raise the offset by 30; 50 or fewer leave everything unchanged and return 0.
    /// </summary>
    public int ReleaseOlderMessages()
    {
        int released;
        lock (guard)
        {
            released = shown.Count - 50;
            if (released <= 0) return 0;
            shown.RemoveRange(0, released);
            shownOffset += released;
        }
        Raise();
        return released;
    }

    public SessionStatisticsSnapshot Stats
    {
        // The message count is the released older turns plus the messages in the window.
        get { lock (guard) return new(shownOffset + shown.Count, toolCalls, tokenSummary, contextReading); }
    }

    internal IToolReturnSource? ToolReturns { get; set; }

    /// <summary>
    /// Yields a run id only while the session is busy.
    /// </summary>
    internal Guid? RunningRunId { get { lock (guard) return Busy ? currentRun?.RunId : null; } }

    /// <summary>
    /// Falls back to an empty set when no return source is attached.
    /// </summary>
    private IReadOnlySet<string> HiddenQuestionFamilies => ToolReturns?.HiddenQuestionFamilies ?? new HashSet<string>();

    internal SessionAttentionEvidence? AttentionEvidence { get { lock (guard) return attentionEvidence; } }

    /// <summary>
    /// Keeps only the evidence with the highest sequence; null or older evidence is ignored.
    /// </summary>
    private void ObserveAttention(SessionAttentionEvidence? evidence)
    {
        lock (guard)
        {
            if (evidence is not null &&
                (attentionEvidence is null || attentionEvidence.Sequence < evidence.Sequence))
                attentionEvidence = evidence;
        }
    }
    public ModelChoice Model { get; private set; }
    public LlmReasoningLevel? ThinkingLevel { get; private set; }
    public LlmServiceTier? ServiceTier { get; private set; }
    /// <summary>
    /// Created on first use; worker sessions log with their Id as the WorkerId context.
    /// </summary>
    private ChangeFeed<bool> Changes => LazyInitializer.EnsureInitialized(ref changes,
        () => new("Changed", "NativeSession",
            worker is null ? Log.Logger : Log.ForContext("WorkerId", Id)));

    internal event EventHandler<PluginResponse>? ResponseReceived;

    /// <summary>
    /// Adapts the caller's callback to the feed, dropping the value the feed delivers and passing
    /// on only the cancellation token.
    /// </summary>
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return await Changes.SubscribeAsync(
            (_, token) => callback(token), cancellationToken).ConfigureAwait(false);
    }

    public string Instructions { get; private set; }
    public bool AllowRuntimeBackgroundWork { get; private set; }
    public string Title { get; private set; } = "New session";
    public string Workspace { get; private set; } = string.Empty;
    public IReadOnlyList<ModelChoice> Models { get; private set; } = [];
    public IReadOnlyList<string> ListingConnections { get; private set; } = [];
    public PermissionMode Mode { get; private set; } = PermissionMode.Review;
    public IReadOnlyList<DenyRule> Rules { get; private set; } = [];
    public IReadOnlyList<FileRoot> Roots { get; private set; } = [];

    /// <summary>
    /// Single-slot semaphore: only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(1, 1);

    /// <summary>
    /// Built anew from Roots on every read.
    /// </summary>
    public IReadOnlyList<string> Directories
    {
        get => [.. Roots.Select(root => root.Path)];
    }

    /// <summary>
    /// Starts as unsupported with an explanatory message until resources are published.
    /// </summary>
    private NativeResourceView resourceView = new(OperationSupport.Unsupported, "No runtime is running.",
        ImmutableDictionary<NativeResourceKey, NativeResource>.Empty);
    private readonly Dictionary<NativeResourceKey, ResourceWatch> resourceOwners = new();
    private readonly List<ResourceWatch> resourceWatches = [];
    private readonly ChangeFeed<bool> nativeResourceChanges = new("NativeResourcesChanged", "NativeSession", Log.Logger);
    private readonly ChangeFeed<NativeResourceKey> nativeOutputReady = new("NativeOutputReady", "NativeSession", Log.Logger);

    /// <summary>
    /// Same operation bracketing as the handoff restore, but passes no handoff observations to the
    /// core restore.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        var operation = BeginOperation(cancellationToken);
        try
        {
            await RestoreCoreAsync(operation, null).ConfigureAwait(false);
        }
        finally
        {
            await EndOperationAsync(operation).ConfigureAwait(false);
        }
    }
    private TokenUsageSummary tokenSummary = TokenUsageSummary.Empty;
    private ContextUsageSnapshot contextReading = ContextUsageSnapshot.Unavailable;

    /// <summary>
    /// Single-slot semaphore, so only one context refresh holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim contextRefresh = new(1, 1);
    /// <summary>
    /// A fresh id for every session instance.
    /// </summary>
    private readonly Guid transcriptRuntimeId = Guid.NewGuid();
}
