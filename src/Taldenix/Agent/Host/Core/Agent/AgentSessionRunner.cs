/*
 * Opens agent sessions on one runtime, runs or observes their turns, and passes each turn's events
 * on to the host, the transcript and the submission. Start, resume and restore all go through
 * OpenAsync. OpenAsync serializes the session configuration and fixes one tool-call binding per
 * session before the runtime exists, then files both in a weak table keyed by the returned
 * session. Every turn must use a session opened here: the turn looks up its binding and enters it
 * with that turn's options, so host tool calls raised during the turn dispatch under those
 * options. ObserveTurnAsync folds each event into progress, activity, replies, transcript entries
 * and a final outcome.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;
using LlmToolOutput = Taldenix.Inference.Common.LLM.LlmToolOutput;
using LlmAgentRuntimePolicyKind = Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind;
using LlmAttachment = Taldenix.Inference.Common.LLM.LlmAttachment;
using LlmBinaryKind = Taldenix.Inference.Common.LLM.LlmBinaryKind;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Runs the conversation through whichever <see cref="ILlmAgentRuntime"/> owns the model loop the
/// embedding host selected at startup. The host never selects a backend: a provider-managed runtime
/// borrows a thread from its daemon, while a host-managed runtime owns the model conversation and
/// carries the resulting history inside the session. This runner only adapts the host's custom
/// tools, workspace roots, and approval policy to whichever is active.
/// </summary>
public sealed class AgentSessionRunner
{
    /// <summary>
    /// The single runtime every session here is opened on; host receives the progress, activity,
    /// replies and notices.
    /// </summary>
    private readonly ILlmAgentRuntime runtime;
    private readonly IAgentHost host;

    /// <summary>Dispatches the host tool calls of every session this runner opens.</summary>
    private readonly ToolRunner runner;

    /// <summary>
    /// What a session keeps while it lives: the binding its tool handler reads, and the UTF-8 JSON
    /// of the configuration it was opened with.
    /// </summary>
    private sealed record OwnedSession(AgentToolRunBinding Binding, ReadOnlyMemory<byte> Configuration);
    /// <summary>
    /// Keyed by session instance, so an entry lives only as long as the session is reachable and is
    /// never removed explicitly; a session from elsewhere finds no entry.
    /// </summary>
    private readonly ConditionalWeakTable<ILlmAgentSession, OwnedSession> toolRuns = new();

    public AgentSessionRunner(ILlmAgentRuntime runtime, ICoreTools tools, IAgentHost host)
    {
        this.runtime = runtime;
        this.host = host;
        // One ToolRunner serves every session this runner opens.
        runner = new(tools, host);
    }

    /// <summary>The host's configuration shared by an opening and the later resume of its handle.</summary>
    internal ReadOnlyMemory<byte> CaptureConfiguration(ILlmAgentSession session)
    {
        // Only sessions registered by OpenAsync have a captured configuration.
        if (!toolRuns.TryGetValue(session, out var owned))
            throw new InvalidOperationException("The runtime session was not opened by this runner.");
        // ToArray returns a fresh copy, so a caller cannot alter the stored snapshot.
        return owned.Configuration.ToArray();
    }

    /// <summary>Builds the contract both admission and replacement must equal before a live turn is adopted.</summary>
    internal static AgentSessionConfiguration ConfigurationFor(AgentRunOptions options, bool native)
    {
        // Resolution order is the plugin run's policy, then the run's policy, then one derived
        // from mode and roots.
        var policy = ResolvePolicy(options);
        // Only a native runtime gets sandbox and working-directory options; a host-managed runtime
        // gets null here.
        var runtimeOptions = native ? Runtime(options, policy) : null;
        var instructions = SessionInstructions(options);
        // With tools off the session declares none; the managed flag is the inverse of native, so
        // definitions match the runtime kind.
        var tools = options.UseTools
            ? ToolDefinitions.AgentDefinitions(options.BuiltInTools, options.PluginTools?.Snapshot,
                managed: !native)
            : [];
        return new(
            options.ConnectionId,
            options.ModelId,
            runtimeOptions,
            instructions,
            tools,
            options.ContextPolicy,
            options.RuntimeOutputRetentionBytes,
            options.MaxIterations);
    }

    /// <summary>The run's instructions, unless a provider-managed runtime keeps its own.</summary>
    private static string? SessionInstructions(AgentRunOptions options)
        => options.ManagedRuntime || options.RuntimePolicy != LlmAgentRuntimePolicyKind.ProviderConfigured
            ? options.Instructions
            : null;

    /// <summary>The complete host-declared execution shape whose changes must reset a reusable live session.</summary>
    internal static AgentSessionFingerprint FingerprintFor(AgentRunOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var policy = ResolvePolicy(options);
        // Tool names are joined with a NUL separator, so both the set and the order count: tools
        // "read" and "write" give "read\0write", which differs from "write\0read".
        var hostTools = options.UseTools
            ? string.Join('\0', ToolDefinitions.AgentDefinitions(options.BuiltInTools, options.PluginTools?.Snapshot,
                managed: options.ManagedRuntime).Select(tool => tool.Name))
            : string.Empty;
        var plugins = options.UseTools ? options.PluginTools : null;
        // Appending the plugin binding stamp changes the fingerprint when plugins are rebound,
        // even if every tool name stays the same.
        var toolInventory = hostTools + (plugins is null ? string.Empty : "\0" + plugins.Snapshot.BindingStamp);
        // Sandbox, network, writable roots and background work only apply when the host confines
        // the runtime, so a provider-configured native runtime leaves them out and their changes
        // do not reset its session.
        var confined = options.ManagedRuntime || options.RuntimePolicy == LlmAgentRuntimePolicyKind.HostControlled;
        var instructions = SessionInstructions(options);
        return new(
            options.ConnectionId,
            options.ProviderId,
            options.ModelId,
            instructions,
            options.ManagedRuntime ? null : InferenceMirror.ToSdk(options.RuntimePolicy),
            confined ? policy.SandboxLevel : null,
            confined && policy.NetworkAllowed,
            confined ? string.Join('\0', policy.WritableRoots) : string.Empty,
            toolInventory,
            options.ContextPolicy is null
                ? null
                : JsonSerializer.Serialize(options.ContextPolicy, SessionsJson.Default.LlmAgentContextPolicy),
            options.MaxIterations,
            confined && options.AllowRuntimeBackgroundWork,
            string.Join('\0', options.Rules.Select(rule => (rule.Effect?.ToString() ?? "*") + "\u0001" + rule.Match)));
    }

    /// <summary>Opens the stateful model-loop session a conversation will continue on.</summary>
    public async Task<ILlmAgentSession> StartAsync(
        AgentRunOptions options, LlmAgentContext? context = null, string? threadId = null,
        string? sessionId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Native exactly when the host does not manage the runtime; the same rule is used by
        // resume and by the fingerprint's managed flag.
        var configuration = ConfigurationFor(options, native: !options.ManagedRuntime);
        // The runtime call is passed as a delegate so OpenAsync can build the tool handler first
        // and hand it into the opening request.
        return await OpenAsync(configuration, handler => runtime.StartAgentSessionAsync(
            options.ConnectionId,
            configuration.Opening(context, threadId, sessionId, handler, options.ConversationTranscript, options.SessionResources),
            cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Reopens a conversation this host already started, so a run's handle can be handed back to the session that made it.</summary>
    public Task<ILlmAgentSession> ResumeAsync(
        string threadId, AgentRunOptions options, LlmAgentContext context, CancellationToken cancellationToken = default)
        => OpenExistingAsync(threadId, options, context, cancellationToken);

    /// <summary>
    /// Reopens a conversation this host already started onto that same conversation. The runtime keeps
    /// the turn's own model, roots, and context, so resuming a conversation that began elsewhere would
    /// silently finish it there.
    /// </summary>
    private async Task<ILlmAgentSession> OpenExistingAsync(
        string threadId, AgentRunOptions options, LlmAgentContext context,
        CancellationToken cancellationToken)
    {
        // Arguments and cancellation are checked before the configuration is built or the runtime
        // is contacted.
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        // Built the same way as in StartAsync, so the captured configuration of a resumed handle
        // matches that of its opening.
        var configuration = ConfigurationFor(options, native: !options.ManagedRuntime);
        return await OpenAsync(configuration, handler => runtime.ResumeAgentSessionAsync(
            options.ConnectionId, threadId,
            configuration.Resuming(context, handler, options.ConversationTranscript, options.SessionResources),
            cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Recreates a session from a provider handoff. NativeResume with a resume record resumes that
    /// thread on the runtime. HostHistory starts a new session that carries the bound thread and
    /// session ids. OpeningContext starts one with neither. Any other combination throws.
    /// </summary>
    internal async Task<ILlmAgentSession> RestoreAsync(
        AgentSessionConfiguration configuration, SessionProviderHandoff provider,
        LlmAgentContext context, ILlmConversationTranscript? transcript, SessionResourceAccess? resources,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // The bound configuration is read only for the ids that HostHistory carries over.
        var bound = provider.Configuration;
        if (provider.Restoration == SessionProviderRestoration.NativeResume &&
            provider.Resume is { } resume)
            return await OpenAsync(configuration, handler => runtime.ResumeAgentSessionAsync(
                configuration.ConnectionId, resume.ThreadId,
                configuration.Resuming(context, handler, transcript, resources),
                cancellationToken)).ConfigureAwait(false);
        // Both paths open a new session; only HostHistory reuses the bound thread and session ids,
        // and OpeningContext passes null for both.
        if (provider.Restoration is SessionProviderRestoration.HostHistory or SessionProviderRestoration.OpeningContext)
            return await OpenAsync(configuration, handler => runtime.StartAgentSessionAsync(
                configuration.ConnectionId,
                configuration.Opening(context,
                    provider.Restoration == SessionProviderRestoration.HostHistory ? bound.LlmThreadId : null,
                    provider.Restoration == SessionProviderRestoration.HostHistory ? bound.LlmSessionId : null,
                    handler, transcript, resources),
                cancellationToken)).ConfigureAwait(false);
        // Also reached by NativeResume when the handoff holds no resume record.
        throw new InvalidOperationException("Provider handoff has no supported recreation path.");
    }

    private async Task<ILlmAgentSession> OpenAsync(
        AgentSessionConfiguration configuration,
        Func<LlmAgentToolHandler, Task<ILlmAgentSession>> open)
    {
        // Serialized before the runtime is called, so the snapshot reflects exactly what the
        // session was asked to open with.
        var captured = JsonSerializer.SerializeToUtf8Bytes(configuration, SessionsJson.Default.AgentSessionConfiguration);
        // One binding for the session's lifetime: the host's own calls arrive on a handler fixed here,
        // before the session that answers with them exists.
        var binding = new AgentToolRunBinding();
        // Every host call records its call id first, so the turn loop can later tell host calls
        // from provider tools. It then runs under the binding's current options, which are the
        // options of whichever turn has entered the binding.
        var session = await open((call, token) =>
        {
            binding.RecordHostCall(call.CallId);
            return RunToolAsync(call, binding.Current, token);
        }).ConfigureAwait(false);
        // ConditionalWeakTable.Add throws if this session instance is already registered.
        toolRuns.Add(session, new(binding, captured));
        return session;
    }

    /// <summary>Runs one turn on an already-open session event by event.</summary>
    public async Task<InputRunOutcome> RunTurnAsync(
        ILlmAgentSession session,
        AgentRunOptions options,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(options);
        // A session opened elsewhere has no binding, so its host tool calls could not be routed;
        // it is refused before any work.
        if (!toolRuns.TryGetValue(session, out var owned))
            throw new InvalidOperationException("The runtime session was not opened by this runner.");
        // Entering the binding makes this turn's options current for host tool calls, and
        // disposing at the end of the method releases them whether the turn completes or throws.
        using var active = owned.Binding.Enter(options);
        // An opening message goes in as its own text item ahead of the user's text; without one
        // the input holds just the text.
        var request = new LlmAgentTurnRequest
        {
            Input = options.OpeningMessage is { } openingMessage
                ? [new LlmAgentTextContent(openingMessage), new LlmAgentTextContent(text)]
                : [new LlmAgentTextContent(text)],
            ReasoningLevel = options.ReasoningLevel,
            ServiceTier = options.ServiceTier,
            Attachments = options.Attachments,
        };
        // Checked before Dispatching, so a run cancelled beforehand is never reported as
        // dispatched.
        cancellationToken.ThrowIfCancellationRequested();
        options.Submission.Dispatching();
        // The session is given the same token that ObserveTurnAsync later uses for enumeration.
        var events = session.RunTurnAsync(request, cancellationToken);
        return await ObserveTurnAsync(session, owned.Binding, options, events, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Observes events for a turn the provider has already accepted. Admission is deliberately
    /// outside this path; the start is reported before the turn's events are observed.
    /// </summary>
    public async Task<InputRunOutcome> ObserveProviderTurnAsync(
        ILlmAgentSession session,
        AgentRunOptions options,
        LlmAgentProviderTurnStartedEvent started,
        IAsyncEnumerable<LlmAgentEvent> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(started);
        ArgumentNullException.ThrowIfNull(events);
        // Same ownership rule as RunTurnAsync: the turn's tool calls need this runner's binding.
        if (!toolRuns.TryGetValue(session, out var owned))
            throw new InvalidOperationException("The runtime session was not opened by this runner.");
        using var active = owned.Binding.Enter(options);
        options.Submission.Dispatching();
        // The provider's start event is turned into a plain turn-started event, so the submission
        // sees the start before any of the turn's events.
        await options.Submission.ObserveAsync(new LlmAgentTurnStartedEvent(started.ThreadId, started.TurnId))
            .ConfigureAwait(false);
        return await ObserveTurnAsync(session, owned.Binding, options, events, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Awaits one turn's event stream, updating activity as it passes and returning the turn's outcome.</summary>
    private async Task<InputRunOutcome> ObserveTurnAsync(
        ILlmAgentSession session,
        AgentToolRunBinding binding,
        AgentRunOptions options,
        IAsyncEnumerable<LlmAgentEvent> events,
        CancellationToken cancellationToken)
    {

        // Holds the last non-null result the submission returns; a later null does not erase an
        // earlier outcome.
        InputRunOutcome? outcome = null;
        await foreach (var item in events.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // The submission sees every event, including ones later skipped by continue.
            outcome = await options.Submission.ObserveAsync(item).ConfigureAwait(false) ?? outcome;
            if (ProgressFor(options.RunId, item) is { } progress)
                await host.ProgressAsync(progress, cancellationToken).ConfigureAwait(false);

            // A tool event that arrives already past "inProgress" first gets a started activity,
            // so the host sees a start before the end that ActivityFor reports. A tool arriving as
            // completed yields AgentToolStarted and then AgentToolEnded.
            if (item is LlmAgentToolEvent started && started.Status != "inProgress")
                await host.ActivityAsync(StartFor(options.RunId, started), cancellationToken).ConfigureAwait(false);
            if (ActivityFor(options.RunId, item) is { } activity)
                await host.ActivityAsync(activity, cancellationToken).ConfigureAwait(false);

            // Compaction progress was already reported above; only a compaction that carries
            // context changes the transcript.
            if (item is LlmAgentCompactedEvent compaction &&
                compaction.Context is { } compactedContext)
            {
                // A host-managed compaction replaces earlier model input; a daemon
                // compaction leaves provider history intact and remains progress only.
                options.Transcript?.Compacted(compactedContext, compaction.TurnId);
                // A compaction event needs no further handling below.
                continue;
            }

            // Text is committed now, because a later failure must not take an answer
            // already given to the user with it.
            if (item is LlmAgentMessageCompletedEvent text)
            {
                options.Transcript?.Text(text.Text);
                // The reply carries this session's id together with the event's thread, turn and
                // item ids.
                await host.ResponseAsync(ResponseFor(options, session.SessionId, text), cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }
            if (item is LlmAgentImageOutputEvent generated)
            {
                // An image can only be returned when the run has session files; otherwise the turn
                // ends with an exception.
                var attachments = options.SessionResources
                    ?? throw new InvalidOperationException("The run received an image but has no session files.");
                // The image is read from the committed session file named by the event's resource,
                // not from the event itself.
                var file = await attachments.ReadCommittedAsync(generated.Image.Resource, cancellationToken)
                    .ConfigureAwait(false);
                await host.ResponseAsync(
                    ImageResponseFor(options, session.SessionId, generated, file),
                    cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Each tool is recorded as its model-loop call is recognised, before the
            // turn's own events have been committed. A turn that fails leaves its
            // tools on record, and a client that imports this transcript to continue
            // elsewhere needs to know what was tried — not just what was said.
            if (item is LlmAgentToolEvent { Status: "inProgress" } arguments)
                options.Transcript?.Tool(arguments.ItemId, arguments.Tool, arguments.Arguments);
            else if (item is LlmAgentToolEvent tool)
            {
                options.Transcript?.Tool(tool.ItemId, tool.Tool, tool.Arguments);
                // Host calls are skipped, since RunToolAsync already recorded their results. Only
                // tools the provider ran are recorded as provider results and delivered as
                // observations.
                if (tool.Output is { } observedOutput && !binding.IsHostCall(tool.ItemId))
                {
                    options.Transcript?.ProviderResult(tool.ItemId, observedOutput);
                    await ToolResultDelivery.RecordObservationAsync(
                        tool.ItemId, new ToolOrigin(tool.Namespace, tool.Tool), ToolResultBridge.FromObserved(observedOutput),
                        options, host).ConfigureAwait(false);
                }
            }
            else if (item is LlmAgentWarningEvent warning)
                // The warning text may carry tool arguments or paths, so only its length is logged.
                Log.Warning("Agent runtime warning in run {RunId} ({Length} characters); its text is not logged",
                    options.RunId, warning.Message?.Length ?? 0);
            else if (item is LlmAgentTurnCompletedEvent { Status: not LlmAgentTurnStatus.Completed } finished)
            {
                // Only the status and the length of the reason are logged; the reason text itself
                // goes to the host notice below.
                Log.Error("Agent run {RunId} on {ConnectionId} model {ModelId} ended {Status} ({Length} characters of reason; not logged)",
                    options.RunId, options.ConnectionId, options.ModelId, finished.Status, finished.Error?.Length ?? 0);
                // The notice is the lowercased status name, followed by ": " and the error, or by
                // a period when the error is empty.
                await host.NoticeAsync(
                    $"The turn {finished.Status.ToString().ToLowerInvariant()}" +
                    (string.IsNullOrEmpty(finished.Error) ? "." : $": {finished.Error}"),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        // A stream that ends without any outcome throws; a cancelled stream throws from the
        // enumeration before reaching this line.
        return outcome ?? throw new InvalidDataException(
            "The runtime ended its event stream without a terminal turn outcome.");
    }

    /// <summary>The native reply for a completed provider message.</summary>
    internal static AgentResponse ResponseFor(
        AgentRunOptions options, string sessionId, LlmAgentMessageCompletedEvent message)
        => new(
            options.RunId,
            new ModelRoute(options.ConnectionId, options.ProviderId, options.ModelId),
            new("assistant", message.Text),
            sessionId,
            message.ThreadId,
            message.TurnId,
            message.ItemId);

    /// <summary>The native reply for one image produced by the model loop.</summary>
    internal static AgentResponse ImageResponseFor(
        AgentRunOptions options, string sessionId, LlmAgentImageOutputEvent image, SessionFile file)
    {
        // An image reply has empty text and one image attachment built from the committed file's
        // name, media type and bytes.
        var response = new AgentResponse(
            options.RunId,
            new ModelRoute(options.ConnectionId, options.ProviderId, options.ModelId),
            new("assistant", string.Empty)
            {
                Attachments =
                [
                    new LlmAttachment
                    {
                        Kind = LlmBinaryKind.Image,
                        FileName = file.FileName,
                        MediaType = file.ContentType,
                        Data = file.Data,
                    },
                ],
            },
            sessionId,
            image.ThreadId,
            image.TurnId,
            image.ItemId);
        // The with-expression returns a copy of the record that also lists the file's snapshot
        // path.
        return response with { AttachmentSnapshotPaths = [file.SnapshotPath] };
    }

    /// <summary>The progress an event reports, or null when the event reports none.</summary>
    internal static AgentProgress? ProgressFor(Guid runId, LlmAgentEvent item)
        => item switch
        {
            LlmAgentUsageEvent usage => new AgentUsageProgress(runId, usage.RunTotals, usage.RequestId, usage.Usage),
            LlmAgentContextStatusEvent context => new AgentContextProgress(runId, context.Status),
            LlmAgentCompactedEvent compaction => new AgentCompactionProgress(runId, compaction),
            _ => null,
        };

    /// <summary>The activity an event reports, or null when the event reports none.</summary>
    internal static AgentActivity? ActivityFor(Guid runId, LlmAgentEvent item)
        => item switch
        {
            LlmAgentActivityEvent activity => new AgentRuntimeProgress(runId, activity.ItemId, activity.Activity),
            LlmAgentResponseRecoveryEvent recovery => new AgentResponseRecovery(
                runId, recovery.ItemId, recovery.NextAttempt, recovery.Delay),
            LlmAgentTextDeltaEvent delta => new AgentTextDelta(runId, delta.ItemId, delta.Delta),
            LlmAgentReasoningDeltaEvent delta => new AgentReasoningDelta(runId, delta.ItemId, delta.Delta),
            LlmAgentToolEvent { Status: "inProgress" } tool => StartFor(runId, tool),
            LlmAgentToolEvent tool => new AgentToolEnded(runId, tool.ItemId, tool.Success),
            _ => null,
        };

    /// <summary>The started-tool activity for a model-loop call that had not completed.</summary>
    private static AgentToolStarted StartFor(Guid runId, LlmAgentToolEvent tool)
        => new(runId, tool.ItemId, tool.Tool, tool.Arguments.GetRawText());

    /// <summary>
    /// Runs a model-loop call the host serves and hands its output back to the runtime.
    /// </summary>
    private async Task<LlmToolOutput> RunToolAsync(
        LlmAgentToolCall call, AgentRunOptions options, CancellationToken cancellationToken)
    {
        // The call is recorded before dispatch, so a dispatch that fails still leaves the call in
        // the transcript.
        options.Transcript?.HostCall(call);
        // The turn id is read from the submission at call time, so the call is filed under the
        // turn in progress.
        var turnId = options.Submission.TurnId;
        var dispatch = await runner.DispatchAsync(
            call.CallId, call.Name, call.Arguments, turnId, options, cancellationToken).ConfigureAwait(false);

        // A cancelled execution surfaces as cancellation even if the token itself was not
        // cancelled; the next check covers a token cancelled while dispatch was finishing.
        if (dispatch.Execution.Cancelled)
            throw new OperationCanceledException(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // The result and its projection are merged into the output, which the transcript records
        // before tool returns are accepted; only then does the runtime receive the output.
        var output = ToolResultBridge.ToOutput(dispatch.Result, dispatch.Projection);
        options.Transcript?.HostResult(call.CallId, output);
        await runner.AcceptToolReturnsAsync(options.RunId, turnId, dispatch.ToolReturns).ConfigureAwait(false);
        return output;
    }

    /// <summary>
    /// Plugin runs and runs that already carry a policy are returned unchanged; other runs get the
    /// resolved policy fixed in, so later resolutions return the same one.
    /// </summary>
    internal static AgentRunOptions WithResolvedPolicy(AgentRunOptions options)
        => options.PluginTools is not null || options.Policy is not null
            ? options
            : options with { Policy = ResolvePolicy(options) };

    /// <summary>
    /// The confinement a run is resolved under: the plugin run's policy, then the run's own policy,
    /// and otherwise one resolved from the run's execution mode and workspace roots.
    /// </summary>
    private static ExecutionPolicy ResolvePolicy(AgentRunOptions options)
        => options.PluginTools?.Policy ?? options.Policy
           ?? ExecutionPolicyResolver.Resolve(options.Mode, options.Context.Roots);

    /// <summary>
    /// Any sandbox level not listed throws, rather than passing an unmapped mode to the runtime.
    /// </summary>
    private static LlmAgentSandboxMode MapSandbox(CommandSandboxLevel level) => level switch
    {
        CommandSandboxLevel.DangerFullAccess => LlmAgentSandboxMode.DangerFullAccess,
        CommandSandboxLevel.WorkspaceWrite => LlmAgentSandboxMode.WorkspaceWrite,
        CommandSandboxLevel.ReadOnly => LlmAgentSandboxMode.ReadOnly,
        _ => throw new ArgumentOutOfRangeException(nameof(level)),
    };

    /// <summary>The runtime request for an agent turn under the resolved policy and execution mode.</summary>
    private static LlmAgentNativeRuntimeOptions Runtime(AgentRunOptions options, ExecutionPolicy policy)
        => new()
        {
            WorkingDirectory = options.Context.WorkingDirectory,
            Policy = options.RuntimePolicy switch
            {
                LlmAgentRuntimePolicyKind.HostControlled => new LlmAgentHostRuntimePolicy
                {
                    WritableRoots = policy.WritableRoots,
                    NetworkAllowed = policy.NetworkAllowed,
                    // A bridged call reaches the user through this posture; forcing Never would
                    // take away the approval a Standard or Strict editor is entitled to.
                    ApprovalPolicy = LlmAgentApprovalPolicy.OnRequest,
                    Sandbox = MapSandbox(policy.SandboxLevel),
                    AllowRuntimeBackgroundWork = options.AllowRuntimeBackgroundWork,
                },
                LlmAgentRuntimePolicyKind.ProviderConfigured => new LlmAgentProviderRuntimePolicy(),
                _ => throw new ArgumentOutOfRangeException(nameof(options), "Unknown runtime policy."),
            },
        };
}
