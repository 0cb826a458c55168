/*
 * Runs session work that needs the agent to be idle: preparing a provider-native fork, preparing a
 * switch of the model route, saving a host-owned context, and restoring a provider handoff. Fork
 * and model preparation share one lane. Each claims Busy under guard only when the session is
 * settled, waits for admission, and publishes its policy or preparation record. It then starts a
 * candidate agent and checks it through PrepareCandidateAsync. EndIdleOperationAsync then clears
 * that state and Busy. The same shared fields also feed the observation snapshots, and
 * modelRequestRevision lets stale preparation failures be ignored.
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
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;
using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;

using InferenceSupport = Taldenix.Inference.Common.InferenceSupport;
namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns one agent's dialogue and implements <see cref="IAgentSession"/>,
/// including <see cref="IChangeNotifier"/>'s change notification.
/// </summary>
public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    /// <summary>
    /// Builds the commit data for a fork of a provider-owned execution context. It starts a
    /// tool-less candidate from the stored native checkpoint and checks that the provider returned
    /// a new session and thread. It returns their identities, the source versions and an optional
    /// settled context, then releases the candidate.
    /// </summary>
    internal async Task<NativeForkCommit> PrepareNativeForkAsync(
        NativeContextFork point,
        Task? admissionReleased = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(point);
        // A null BoundaryId is allowed and is passed through to the checkpoint lookup unchanged. A
        // non-null one must not be blank.
        if (point.ExecutionContextId == Guid.Empty) throw new ArgumentException("A context identity cannot be empty.", nameof(point));
        if (point.BoundaryId is not null) ArgumentException.ThrowIfNullOrWhiteSpace(point.BoundaryId, nameof(point.BoundaryId));
        cancellationToken.ThrowIfCancellationRequested();
        // admitted records whether this call set Busy, so the finally block clears Busy and the
        // fork policy only when this call claimed them.
        var operation = BeginOperation(cancellationToken);
        var admitted = false;
        try
        {
            AgentToolContext scope;
            string instructions;
            PermissionMode mode;
            IReadOnlyList<DenyRule> rules;
            // Copies everything later steps need while holding guard, so the awaits below never
            // read shared session state. Rules is copied into a new array for the same reason.
            using (guard.EnterScope())
            {
                if (worker is not null) throw new NotSupportedException("This session has no provider-native fork runtime.");
                // An empty Workspace is refused just like a busy session, a running tool or a
                // retiring agent.
                if (!SettledUnderLock || Workspace.Length == 0)
                    throw new InvalidOperationException("The source must be idle with settled resources before a native fork.");
                // Busy is set in the same lock as the settled check, so no other operation can
                // claim the lane between the check and the claim.
                admitted = Busy = true;
                scope = ToolContextUnderLock;
                instructions = Instructions;
                mode = Mode;
                rules = [.. Rules];
            }
            CancellationToken token = await AwaitIdleAdmissionAsync(operation, admissionReleased).ConfigureAwait(false);
            var policy = ExecutionPolicyResolver.Resolve(mode, scope.Roots);
            // The fork policy is published under guard before ReconcileRunPolicy reads it.
            // EndIdleOperationAsync resets it to null.
            using (guard.EnterScope()) forkPolicy = policy;
            ReconcileRunPolicy();
            token.ThrowIfCancellationRequested();
            var context = await store.ReadContextAsync(point.ExecutionContextId, token).ConfigureAwait(false)
                          ?? throw new KeyNotFoundException("The source execution context does not exist.");
            if (context.Owner != Owner) throw new ArgumentException("The execution context belongs to another conversation.", nameof(point));
            // Only provider-owned contexts fork natively. Any other ownership value is refused
            // here.
            if (context.Configuration.Ownership != Taldenix.Agent.Sdk.Inference.LlmAgentOwnership.Provider) throw new NotSupportedException("Host-owned history must fork a stored checkpoint.");
            StoredNativeCheckpoint boundary = await store.ReadNativeCheckpointAsync(
                    Owner,
                    context.Id,
                    point.BoundaryId,
                    token).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The source native position has not been captured.");
            // The current selection revision is read now and carried into the commit alongside the
            // context's StoreVersion.
            StoredContextSelection selection = await store.ReadCurrentContextAsync(Owner, token).ConfigureAwait(false);
            var model = boundary.Configuration.Model;
            var can = await abilities(model.Route, token).ConfigureAwait(false);
            // Instructions are recomposed for the checkpoint's route, not the session's current
            // model, using that route's abilities.
            instructions = await ComposeInstructionsAsync(
                instructions, scope, model.Route, mode, can, token).ConfigureAwait(false);
            // Only an explicit Unsupported answer is refused. Any other support value, including
            // an uncertain one, lets the fork proceed.
            if (can.ProviderCapabilities.SupportsAgentSessions is InferenceSupport.Unsupported)
                throw new NotSupportedException("The selected provider does not support the requested native fork boundary.");
            // The candidate runs with no tools and an empty run id, since it is started only to
            // obtain a fork handle.
            var options = new AgentRunOptions
            {
                RunId = Guid.Empty,
                Context = scope,
                Instructions = WithRoleInstructions(instructions),
                Mode = mode,
                Rules = rules,
                UseTools = false,
                BuiltInTools = CoreToolCatalog.Empty,
                AvailableTools = [],
                ConnectionId = model.Route.ConnectionId,
                ProviderId = model.Route.ProviderId,
                ModelId = model.Route.ModelId,
                ReasoningLevel = InferenceMirror.ToLibrary(model.ThinkingLevel)
            };
            token.ThrowIfCancellationRequested();
            // The starting context is the checkpoint's stored context when one was captured.
            // Otherwise it is the live conversation.
            var cut = boundary.Context is not null ? codec.DecodeContext(boundary.Context) : conversation.Capture();
            ILlmAgentSession candidate = await runner.StartAsync(options, cut, null, null, token).ConfigureAwait(false);
            NativeForkCommit result = await PrepareCandidateAsync(candidate, "Native fork preparation and cleanup failed.", async () =>
            {
                LlmAgentCapabilities actual = await candidate.GetCapabilitiesAsync(token).ConfigureAwait(false);
                // If the provider hands back the checkpoint's own thread id, the candidate is the
                // source rather than a fork, so the fork is rejected.
                if (candidate.ThreadId == boundary.Handle.ThreadId)
                    throw new InvalidDataException("The provider returned the source thread rather than an independent fork.");
                ArgumentException.ThrowIfNullOrWhiteSpace(candidate.SessionId, "candidate.SessionId");
                ArgumentException.ThrowIfNullOrWhiteSpace(candidate.ThreadId, "candidate.ThreadId");
                // When the candidate cannot capture context, the decoded starting cut stands in.
                // When capture is supported but yields null, the commit carries no payload.
                LlmAgentContext? capturedCut = actual.SupportsContextCapture is not InferenceSupport.Unsupported
                    ? await TryCaptureContextAsync(candidate, token).ConfigureAwait(false) : cut;
                return new NativeForkCommit(
                    boundary.Id,
                    context.StoreVersion,
                    selection.Revision,
                    new(model, ConnectionAbilities.OwnershipOf(actual), candidate.SessionId, candidate.ThreadId),
                    new(candidate.SessionId, candidate.ThreadId),
                    capturedCut is null ? null : SessionPayloads.Settled(codec, capturedCut));
            }).ConfigureAwait(false);
            // The candidate is released whether or not it will be used. The commit keeps only its
            // session and thread ids.
            await ReleaseAgentAsync(candidate).ConfigureAwait(false);
            // Checked after release, so a cancellation that arrived during preparation still fails
            // the call once cleanup has run.
            token.ThrowIfCancellationRequested();
            return result;
        }
        finally { await EndIdleOperationAsync(operation, admitted).ConfigureAwait(false); }
    }

    /// <summary>
    /// Prepares the requested model route while the session is idle. It binds the route's abilities
    /// and starts a replacement agent with the composed options. It confirms any context the
    /// replacement reports matches the committed conversation, then retires the previous agent and
    /// returns an Applied transition.
    /// </summary>
    internal async Task<ModelTransitionSnapshot> PrepareIdleModelAsync(
        LlmAgentContextPolicy contextPolicy,
        Task? admissionReleased = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contextPolicy);
        cancellationToken.ThrowIfCancellationRequested();
        var operation = BeginOperation(cancellationToken);
        var admitted = false;
        try
        {
            AgentToolContext scope;
            string instructions;
            PermissionMode mode;
            IReadOnlyList<DenyRule> rules;
            ModelSelection requested;
            long revision;
            using (guard.EnterScope())
            {
                if (!SettledUnderLock)
                    throw new InvalidOperationException("The session must be idle with settled resources before its model route changes.");
                // A session with no selected Model cannot prepare a route change.
                requested = RequestedModelUnderLock() ?? throw new InvalidOperationException("A ready model is required.");
                // The request revision at admission is captured in the preparation record, because
                // later model requests bump modelRequestRevision.
                revision = modelRequestRevision;
                admitted = Busy = true;
                scope = ToolContextUnderLock;
                instructions = Instructions;
                mode = Mode;
                rules = [.. Rules];
                // Marking the change Pending and clearing the diagnostic before any await makes
                // observers see the preparation in progress.
                modelChangeState = ConfigurationChangeState.Pending;
                modelChangeDiagnostic = null;
            }
            CancellationToken token = await AwaitIdleAdmissionAsync(operation, admissionReleased).ConfigureAwait(false);
            var policy = ExecutionPolicyResolver.Resolve(mode, scope.Roots);
            // The record starts without capabilities. BindIdlePreparationAsync republishes it with
            // the policy and then with the provider capabilities.
            var preparation = new IdleModelPreparation(requested, revision, operation, null!, policy);
            (preparation, ConnectionAbilities can) = await BindIdlePreparationAsync(preparation, policy, token).ConfigureAwait(false);
            ModelSelection model = preparation.Model;
            var options = IdleOptionsUnderLock(Guid.Empty, model, contextPolicy);
            instructions = await ComposeInstructionsAsync(
                instructions,
                scope,
                model.Route,
                mode,
                can,
                token).ConfigureAwait(false);
            // Composed instructions replace the raw ones before the read scope is applied.
            options = await ComposeIdleOptionsAsync(options with { Instructions = instructions }, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            (ILlmAgentSession candidate, LlmAgentCapabilities actual) =
                await PrepareIdleLaneAsync(can, options, token).ConfigureAwait(false);
            ModelTransitionSnapshot result = await PrepareCandidateAsync(candidate, "Model preparation and cleanup failed.", async () =>
            {
                // A provider that keeps its own context (it refuses a capture) has none to compare, as a fork treats it.
                LlmAgentContext? restored = actual.SupportsContextCapture is not InferenceSupport.Unsupported
                    ? await TryCaptureContextAsync(candidate, token).ConfigureAwait(false) : null;
                // The reconstructed context must match the conversation in format version,
                // revision and entries, or the replacement is rejected.
                if (restored is not null && !SameConversation(conversation.Capture(), restored))
                    throw new InvalidOperationException("The replacement provider reported a different reconstructed context.");
                // A second capture is taken only when the first succeeded, and it must also match
                // the committed conversation.
                LlmAgentContext? prepared = restored is null ? null : await candidate.CaptureContextAsync(null, token).ConfigureAwait(false);
                if (prepared is not null && !SameConversation(conversation.Capture(), prepared))
                    throw new InvalidOperationException("The prepared provider context differs from the committed conversation context.");
                await ValidateIdleStateAsync(preparation, token).ConfigureAwait(false);
                return new ModelTransitionSnapshot(model, null, ConfigurationChangeState.Applied);
            }).ConfigureAwait(false);
            // The previous agent is retired only after the candidate passed every check inside
            // PrepareCandidateAsync.
            await RetireAgentAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return result;
        }
        finally { await EndIdleOperationAsync(operation, admitted).ConfigureAwait(false); }
    }

    /// <summary>
    /// Reads shared fields without locking, so callers must already hold guard. It is true only
    /// with no Busy flag, no tool runs and no retiring agents.
    /// </summary>
    private bool SettledUnderLock => !Busy && toolRuns.Count == 0 && retiringAgents.Count == 0;

    /// <summary>
    /// Builds a new tool context on each read with PermissionMode.Default. ReadDirectories lists
    /// only the paths of roots marked ReadOnly.
    /// </summary>
    private AgentToolContext ToolContextUnderLock => new(Workspace, [.. Directories],
        PermissionMode.Default, Owner: Owner)
    {
        ToolResults = new ConversationToolResults(store, Owner),
        ReadDirectories = [.. Roots.Where(static root => root.ReadOnly).Select(static root => root.Path)]
    };

    /// <summary>
    /// Builds tool-less run options for the given model route and context policy. It reads
    /// Instructions, Mode and Rules from session state, and copies Rules into a new array.
    /// </summary>
    private AgentRunOptions IdleOptionsUnderLock(
        Guid runId,
        ModelSelection model,
        LlmAgentContextPolicy contextPolicy) => new()
    {
        RunId = runId,
        ContextPolicy = contextPolicy,
        ConnectionId = model.Route.ConnectionId,
        ProviderId = model.Route.ProviderId,
        ModelId = model.Route.ModelId,
        ReasoningLevel = InferenceMirror.ToLibrary(model.ThinkingLevel),
        ServiceTier = InferenceMirror.ToLibrary(model.ServiceTier),
        Context = ToolContextUnderLock,
        Instructions = Instructions,
        Mode = Mode,
        Rules = [.. Rules],
        BuiltInTools = CoreToolCatalog.Empty,
        AvailableTools = []
    };

    /// <summary>
    /// Only the read scope is layered on here. Instructions are composed separately by the caller.
    /// </summary>
    private async Task<AgentRunOptions> ComposeIdleOptionsAsync(
        AgentRunOptions options,
        CancellationToken cancellationToken)
    {
        // The session's read scope and the built-in tools its mode lists.
        return await WithReadScopeAsync(options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the route from the options' connection, provider and model ids so composition uses
    /// the route the options target.
    /// </summary>
    private async Task<AgentRunOptions> WithComposedInstructionsAsync(
        AgentRunOptions options,
        ConnectionAbilities can,
        CancellationToken cancellationToken)
    {
        // The project's instruction files and the base instructions for the route.
        return options with
        {
            Instructions = await ComposeInstructionsAsync(options.Instructions, options.Context,
                new ModelRoute(options.ConnectionId, options.ProviderId, options.ModelId), options.Mode, can,
                cancellationToken).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Returns the operation's own token so callers observe cancellation of this operation rather
    /// than the caller's token.
    /// </summary>
    private async Task<CancellationToken> AwaitIdleAdmissionAsync(
        Operation operation,
        Task? admissionReleased)
    {
        // Queued-item removal can clear Busy while this admission still holds the
        // lane; publish through the ordered notification stream rather than
        // leaving clients on that transient observation.
        Raise();
        CancellationToken token = operation.Cancellation.Token;
        // WaitAsync ends the wait with cancellation if the operation is cancelled first, so a
        // never-completing admission task cannot hang preparation.
        if (admissionReleased is not null) await admissionReleased.WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return token;
    }

    /// <summary>
    /// Publishes the preparation in two steps. First it adds the policy, so ReconcileRunPolicy sees
    /// it. Then it adds the provider capabilities fetched outside the lock. It returns the final
    /// record with the abilities.
    /// </summary>
    private async Task<(IdleModelPreparation Preparation, ConnectionAbilities Abilities)> BindIdlePreparationAsync(
        IdleModelPreparation preparation,
        ExecutionPolicy policy,
        CancellationToken cancellationToken)
    {
        using (guard.EnterScope()) idleModelPreparation = preparation = preparation with { Policy = policy };
        ReconcileRunPolicy();
        cancellationToken.ThrowIfCancellationRequested();
        ConnectionAbilities can = await abilities(preparation.Model.Route, cancellationToken).ConfigureAwait(false);
        using (guard.EnterScope()) idleModelPreparation = preparation = preparation with
        {
            Capabilities = can.ProviderCapabilities
        };
        return (preparation, can);
    }

    /// <summary>
    /// Role instructions are added here, so callers pass only the composed base instructions to
    /// AgentForAsync.
    /// </summary>
    private Task<(ILlmAgentSession Candidate, LlmAgentCapabilities Actual)> PrepareIdleLaneAsync(
        ConnectionAbilities can,
        AgentRunOptions options,
        CancellationToken cancellationToken) => AgentForAsync(
            runner, options with { Instructions = WithRoleInstructions(options.Instructions) },
            can.ProviderCapabilities.Agent, cancellationToken);

    /// <summary>
    /// Clears the shared preparation state and Busy only when this operation claimed them. It
    /// raises a change after the operation has ended, so clients see the settled state.
    /// </summary>
    private async Task EndIdleOperationAsync(Operation operation, bool admitted)
    {
        if (admitted)
        {
            using (guard.EnterScope())
            {
                idleModelPreparation = null;
                forkPolicy = null;
                Busy = false;
            }
        }
        await EndOperationAsync(operation).ConfigureAwait(false);
        if (admitted) Raise();
    }

    internal Task CancelIdleModelPreparationAsync()
    {
        // Returns a completed task when no idle model preparation is published, so callers can
        // await it without a null check.
        using (guard.EnterScope()) return idleModelPreparation?.Operation.RequestCancellation() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Reports the runtime snapshot, model transition, provider policy, cancellation flag, Busy and
    /// Stats under one lock. The policy cases are tested in order. For example, an idle session
    /// with one tool run still active reports cleanup as unknown, not "not running".
    /// </summary>
    internal SessionObservation CaptureObservation()
    {
        using (guard.EnterScope())
        {
            ProviderPolicyObservation policy;
            // Any retiring agent, or tool runs left after Busy cleared, means cleanup is
            // incomplete.
            if (retiringAgents.Count != 0 || (!Busy && toolRuns.Count != 0))
                policy = new ProviderPolicyUnknown("Execution resources have not completed cleanup.");
            else if (!Busy)
                policy = new ProviderNotRunning();
            else if (currentRun is { Capabilities: { } installedCaps } installed
                     && installedCaps.SupportsAgentSessions is not InferenceSupport.Unsupported
                     && ConnectionAbilities.IsProviderConfigured(installed.AgentCapabilities))
                policy = new ProviderPolicyUnknown(
                    "This runtime applies the permissions and background behavior configured in its own settings. Taldenix does not enforce or observe them.");
            else if (currentRun is not { Policy: { } requestedPolicy, Files: not null })
                policy = new ProviderPolicyUnknown("The executing operation has not established its policy.");
            else if (currentRun.Capabilities is { } requestedCaps
                     && requestedCaps.SupportsAgentSessions is not InferenceSupport.Unsupported
                     && ConnectionAbilities.IsProviderConfigured(currentRun.AgentCapabilities))
                policy = new ProviderPolicyUnknown("The provider-owned execution policy has not been observed.");
            else
                policy = new ProviderPolicyKnown(requestedPolicy with
                {
                    WritableRoots = Array.AsReadOnly([.. requestedPolicy.WritableRoots])
                });
            return new(
                RuntimeSnapshot,
                ModelTransition,
                policy,
                operations.Any(static operation => operation.PolicySensitive && operation.Cancellation.IsCancellationRequested),
                Busy,
                Stats);
        }
    }

    internal ModelTransitionSnapshot ModelTransition
    {
        // Combines the requested model, the prepared model, the change state and its diagnostic
        // under guard.
        get { using (guard.EnterScope()) return new(RequestedModelUnderLock(), preparedModel, modelChangeState, modelChangeDiagnostic); }
    }

    /// <summary>
    /// Null when no Model is selected. Otherwise the route carries the current thinking level and
    /// service tier converted to SDK values.
    /// </summary>
    private ModelSelection? RequestedModelUnderLock() => Model is { } choice
        ? new(choice.Route, InferenceMirror.ToSdk(ThinkingLevel)) { ServiceTier = InferenceMirror.ToSdk(ServiceTier) }
        : null;

    /// <summary>
    /// Bumps the request revision. It marks the change Applied when the requested model already
    /// equals the prepared one, and Pending otherwise. The checked addition throws on overflow
    /// instead of wrapping.
    /// </summary>
    private void ResetModelTransitionUnderLock()
    {
        modelRequestRevision = checked(modelRequestRevision + 1);
        modelChangeState = RequestedModelUnderLock() == preparedModel
            ? ConfigurationChangeState.Applied
            : ConfigurationChangeState.Pending;
        modelChangeDiagnostic = null;
    }

    /// <summary>
    /// Unlike the reset, any new request is Pending regardless of the prepared model.
    /// </summary>
    private void RequestModelTransitionUnderLock()
    {
        modelRequestRevision = checked(modelRequestRevision + 1);
        modelChangeState = ConfigurationChangeState.Pending;
        modelChangeDiagnostic = null;
    }

    private void FailModelPreparation(ConfigurationChangeState state, string diagnostic)
    {
        using (guard.EnterScope())
        {
            // A failure from a run tied to an older request revision, or with no current run, is
            // ignored so it cannot overwrite a newer request's state.
            if (currentRun?.ModelRequestRevision != modelRequestRevision) return;
            modelChangeState = state;
            modelChangeDiagnostic = diagnostic;
        }
    }

    /// <summary>
    /// Returns null while idle. While busy it returns the current run only once both its file scope
    /// and policy are set, and throws otherwise.
    /// </summary>
    internal SessionRunIdentity? CaptureWorkerDefaults()
    {
        using (guard.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposal is not null, this);
            if (!Busy) return null;
            if (currentRun is not { Files: not null, Policy: not null })
                throw new InvalidOperationException("The executing parent's scope and policy are not yet established.");
            return currentRun;
        }
    }

    internal SessionRuntimeSnapshot? RuntimeSnapshot
    {
        get
        {
            using var _ = guard.EnterScope();
            // A completed disposal hides the runtime entirely.
            if (disposal?.Task.IsCompletedSuccessfully == true) return null;
            var active = currentRun;
            var context = executionContext;
            var bound = preparedBinding;
            // An idle session whose agent exists without a prepared binding reports nothing.
            if (active is null && agent is not null && bound is null) return null;
            var current = active?.Model ?? context?.Configuration.Model;
            if (current is null) return null;
            // While idle, the prepared binding is used only if it matches both the current context
            // id and model. While running, the run's own model, files and capabilities are used.
            var prepared = active is null
                ? bound?.ExecutionContextId == context?.Id && bound?.Model == current ? bound : null
                : new(active.Model, active.ExecutionContextId, active.Files, active.Capabilities, active.AgentCapabilities);
            return new(
                current,
                Status,
                Busy,
                ErrorMessage,
                prepared?.Files?.WorkingDirectory ?? Workspace,
                [.. Models],
                InferenceMirror.Optional(usage, InferenceMirror.ToSdk),
                InferenceMirror.Optional(prepared?.Capabilities, InferenceMirror.ToSdk),
                InferenceMirror.Optional(prepared?.AgentCapabilities, InferenceMirror.ToSdk),
                InferenceMirror.Optional(contextStatus, InferenceMirror.ToSdk),
                active?.RunId,
                active?.ExecutionContextId ?? context?.Id);
        }
    }

    /// <summary>
    /// Only one suspension may exist at a time. Its drain task covers the operations registered at
    /// this moment.
    /// </summary>
    internal OperationSuspension SuspendOperations()
    {
        using var _ = guard.EnterScope();
        ObjectDisposedException.ThrowIf(disposal is not null, this);
        if (operationSuspension is not null) throw new InvalidOperationException("Session operations are already suspended.");
        return operationSuspension = new OperationSuspension(this,
            Task.WhenAll(operations.Select(static operation => operation.Settled.Task)));
    }

    /// <summary>
    /// Drains operations and requires confirmed run completion. It then commits the live
    /// conversation only for a host-owned context, and uses no cancellation so the save is not
    /// abandoned midway.
    /// </summary>
    internal async Task SaveRetainedContextAsync()
    {
        using var suspension = SuspendOperations();
        await suspension.WaitForDrainAsync().ConfigureAwait(false);
        suspension.RequireConfirmedRunCompletion();
        if (executionContext is { } retained && retained.Configuration.Ownership == Taldenix.Agent.Sdk.Inference.LlmAgentOwnership.Host)
        {
            var commit = new ContextCommit(retained.Id, retained.StoreVersion, retained.Configuration,
                SessionPayloads.Settled(codec, conversation.Capture()));
            var saved = await store.CommitContextAsync(commit, CancellationToken.None).ConfigureAwait(false);
            ObserveContextCommit(commit, saved);
        }
    }

    /// <summary>
    /// Restores a provider agent from a handoff and confirms it reproduces the durable
    /// conversation, and the resumed native thread when one is given, before adopting it. Busy is
    /// held for the whole restore and cleared in the finally block.
    /// </summary>
    private async Task RestoreProviderHandoffAsync(
        SessionProviderHandoff provider,
        SessionPreparedProviderHandoff prepared,
        AgentSessionConfiguration opening,
        LlmAgentContext conversation,
        Operation operation)
    {
        using (guard.EnterScope()) Busy = true;
        try
        {
            ILlmAgentSession candidate;
            try
            {
                candidate = await runner.RestoreAsync(
                    opening, provider, conversation, new StoredConversationTranscript(store, Owner, codec),
                    resources, operation.Cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception failure) { RetainIndeterminateHandoff(provider, operation, failure); throw; }
            await PrepareCandidateAsync(candidate, "Provider handoff and candidate cleanup failed.", async () =>
            {
                LlmAgentContext actual = await candidate.CaptureContextAsync(null, operation.Cancellation.Token)
                    .ConfigureAwait(false);
                if (!SameConversation(conversation, actual))
                    throw new InvalidDataException("The provider did not restore the exact durable conversation.");
                if (provider.Resume is { } resumed)
                {
                    // Both the session id and the thread id must match the handoff's resume
                    // target.
                    if (resumed.SessionId != candidate.SessionId
                        || resumed.ThreadId != candidate.ThreadId)
                        throw new InvalidDataException("The provider did not resume the opened native thread.");
                    LlmAgentContext nativeContext = await candidate.CaptureContextAsync(
                        null, operation.Cancellation.Token).ConfigureAwait(false);
                    if (!SameConversation(conversation, nativeContext))
                        throw new InvalidDataException("The provider opened a different native thread.");
                }
                return true;
            }, failure => RetainIndeterminateHandoff(provider, operation, failure)).ConfigureAwait(false);
            // Adoption happens only after every check inside PrepareCandidateAsync has passed.
            AdoptHandoff(candidate, provider, prepared);
        }
        finally { using (guard.EnterScope()) Busy = false; }
    }

    /// <summary>
    /// Two contexts are the same conversation when format version and revision match and their
    /// entries serialize to deeply equal JSON. For example, separately built entry lists with
    /// identical content compare equal.
    /// </summary>
    private static bool SameConversation(LlmAgentContext captured, LlmAgentContext actual) =>
        captured.FormatVersion == actual.FormatVersion
        && captured.Revision == actual.Revision
        && System.Text.Json.JsonElement.DeepEquals(
            System.Text.Json.JsonSerializer.SerializeToElement(captured.Entries),
            System.Text.Json.JsonSerializer.SerializeToElement(actual.Entries));

    private void BeginProviderTurn(ResourceWatch watch, LlmAgentProviderTurnStartedEvent started)
    {
        Operation operation;
        // A disposed session drops the turn without error. The operation is begun without an
        // external token.
        try { operation = BeginOperation(CancellationToken.None, true, true); }
        catch (ObjectDisposedException) { return; }
        // Any previous turn's event stream is completed before the new turn replaces it, so its
        // reader can finish.
        watch.Turn?.Events.Writer.TryComplete();
        watch.Turn = null;
        var turn = new ProviderTurn(started);
        watch.Turn = turn;
        // Native collectors and OpenAI's realtime publisher recover accepted
        // work from facts independently of this local materializer. A network
        // or leader transition must not cancel collection; local disposal and
        // checked cancellation will eventually stop this task.
        _ = SessionExecutionContext.StartWithoutFlow(() => Task.Run(() => RunProviderTurnAsync(watch, turn, operation)));
    }
}
