/*
 * Packages a suspended session into one serialized handoff, and sends steering input into a turn
 * that is already running. OperationSuspension.CaptureContextAsync first waits for in-flight work
 * to drain and retires a loaded agent. It then re-validates the suspension and captures
 * conversation, display, configuration, observations, provider, prepared-binding and resource
 * state inside one guard scope. A SteeringAdmission begins an owner operation when it is
 * constructed, and SendAsync re-checks that the captured run is still current before and after the
 * awaited context preparation. DisposeAsync ends that operation once and removes the admission
 * from its run's Pending set.
 */
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Agent.Sdk;
using LlmMessageAttachment = Taldenix.Inference.Common.LLM.LlmMessageAttachment;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    internal sealed partial class OperationSuspension : IDisposable
    {
        /// <summary>
        /// Order matters here: drain, then retire the agent, then re-validate, then capture.
        /// Retiring is awaited outside the guard, so the suspension is checked again afterwards in
        /// case it was disposed, replaced or overtaken by a provider turn in the meantime.
        /// </summary>
        internal async Task<SessionContextHandoff> CaptureContextAsync(CancellationToken cancellationToken = default)
        {
            // Waiting first lets outstanding work settle before RequireConfirmedRunCompletion
            // below rejects any remaining operations or a busy session.
            await WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            bool loadedAgent;
            using (owner!.guard.EnterScope())
                loadedAgent = owner!.agent is not null && owner!.resourceOwners.Count != 0;
            if (loadedAgent)
                await owner!.RetireAgentAsync().ConfigureAwait(false);
            using (owner!.guard.EnterScope())
                ValidateUnderLock();
            using (owner!.guard.EnterScope())
            {
                RequireConfirmedRunCompletion();
                LlmAgentContext conversation = owner!.conversation.Capture();
                // The display range is half-open from shownOffset to shownOffset plus the shown
                // count; for example, an offset of 40 with 10 shown entries records 40 to 50.
                SessionDisplayHandoff display = new(
                    owner!.shown.ToArray(),
                    owner!.toolCalls,
                    owner!.shownOffset,
                    owner!.shownOffset + owner!.shown.Count);
                SessionConfigurationHandoff configuration = new(owner!.Title,
                    owner!.Workspace, [.. owner!.Roots], [.. owner!.Rules], [.. owner!.Models], owner!.Model,
                    InferenceMirror.ToSdk(owner!.ThinkingLevel), InferenceMirror.ToSdk(owner!.ServiceTier), owner!.Instructions,
                    owner!.Mode, owner!.AllowRuntimeBackgroundWork, owner!.Status, owner!.ErrorMessage,
                    owner!.modelRequestRevision, owner!.modelChangeState, owner!.modelChangeDiagnostic);
                SessionObservationsHandoff observations = owner!.ObservationsUnderLock();
                // This throws while agent retirement or tool runs are still pending, which aborts
                // the whole capture.
                SessionProviderHandoff provider = CaptureProviderUnderLock();
                SessionResourcesHandoff resources = SessionResourcesHandoff.Capture(
                    owner!.resourceView, owner!.resourceOwners.Count != 0, owner!.codec);
                // Every payload is built and serialized under the same lock, so the handoff is
                // one coherent snapshot.
                SessionContextHandoff built = new(
                    owner!.Owner, owner!.selectionRevision,
                    owner!.executionContext?.Id, owner!.executionContext?.StoreVersion,
                    owner!.codec.EncodeLiveContext(conversation),
                    JsonSerializer.SerializeToUtf8Bytes(display, SessionsJson.Default.SessionDisplayHandoff),
                    JsonSerializer.SerializeToUtf8Bytes(configuration, SessionsJson.Default.SessionConfigurationHandoff),
                    JsonSerializer.SerializeToUtf8Bytes(observations, SessionsJson.Default.SessionObservationsHandoff),
                    JsonSerializer.SerializeToUtf8Bytes(provider, SessionsJson.Default.SessionProviderHandoff),
                    owner!.agent is null ? null : new InferencePayload(
                        owner!.codec.CurrentFormat("inference.agent-session-configuration"),
                        owner!.runner.CaptureConfiguration(owner!.agent)),
                    owner!.agent is null ? [] : JsonSerializer.SerializeToUtf8Bytes(new SessionPreparedProviderHandoff(
                        owner!.agentFingerprint!, owner!.preparedBinding!.Files,
                        InferenceMirror.Optional(owner!.preparedBinding.Capabilities, InferenceMirror.ToSdk),
                        InferenceMirror.ToSdk(owner!.preparedBinding.AgentCapabilities)),
                        SessionsJson.Default.SessionPreparedProviderHandoff),
                    JsonSerializer.SerializeToUtf8Bytes(resources, SessionsJson.Default.SessionResourcesHandoff),
                    owner!.InferenceSource);
                return built;
            }
        }

        /// <summary>
        /// Returns None when no agent is loaded. Otherwise it requires a prepared binding that
        /// matches the current execution context by id and model, and a known fingerprint; anything
        /// else throws.
        /// </summary>
        private SessionProviderHandoff CaptureProviderUnderLock()
        {
            // Caller must hold the guard.
            if (owner!.retiringAgents.Count != 0 || owner!.toolRuns.Count != 0)
                throw new InvalidOperationException(
                    "Provider and tool cleanup must settle before handoff.");
            ILlmAgentSession? agent = owner!.agent;
            if (agent is null)
                return SessionProviderHandoff.None;
            StoredExecutionContext? context = owner!.executionContext;
            if (context is not null && owner!.preparedBinding is { AgentCapabilities: not null } binding &&
                binding.ExecutionContextId == context.Id &&
                binding.Model == context.Configuration.Model &&
                owner!.agentFingerprint is not null)
            {
                RestoredProvider? restored = owner!.restoredProvider;
                // A restored provider is reused only when it was recorded for this exact agent
                // instance and the same context id and store version. If the store version has
                // moved on, for example from 3 to 4, a fresh handoff is built from the context
                // instead.
                if (restored is not null && ReferenceEquals(restored.Agent, agent) &&
                    restored.ContextId == context.Id && restored.StoreVersion == context.StoreVersion)
                    return restored.Provider;
                return SessionProviderHandoff.For(context, binding.AgentCapabilities, agent.SessionId,
                    agent.ThreadId);
            }
            throw new InvalidOperationException(
                "The live provider has no acknowledged prepared binding for handoff.");
        }

        /// <summary>
        /// Takes the guard itself, re-runs ValidateUnderLock, and refuses when operations are open,
        /// the session is busy, or any run completion is still unconfirmed.
        /// </summary>
        internal void RequireConfirmedRunCompletion()
        {
            using (owner!.guard.EnterScope())
            {
                ValidateUnderLock();
                if (owner!.operations.Count != 0 || owner!.Busy)
                    throw new InvalidOperationException(
                        "Session work must settle before run completion is validated.");
                if (owner!.unconfirmedRunCompletions.Count != 0)
                    throw new InvalidOperationException(
                        $"Session {owner!.Id:D} has unconfirmed run completion evidence. Handoff requires reconciliation.");
            }
        }

        /// <summary>
        /// Caller must hold the guard. It rejects a disposed suspension or session, a suspension
        /// that is no longer the owner's current one, and a provider turn observed while suspended.
        /// </summary>
        private void ValidateUnderLock()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ObjectDisposedException.ThrowIf(owner!.disposal is not null, owner);
            if (!ReferenceEquals(owner!.operationSuspension, this))
                throw new InvalidOperationException("The session operation suspension is no longer current.");
            if (ProviderTurnObserved)
                throw new InvalidOperationException(
                    "The provider started another turn during suspension. Retry handoff after it settles.");
        }

        /// <summary>
        /// Idempotent. The owner's pointer is cleared only if it still refers to this instance, so
        /// disposing a stale suspension never detaches a newer one.
        /// </summary>
        public void Dispose()
        {
            using (owner!.guard.EnterScope())
            {
                if (disposed)
                    return;
                disposed = true;
                if (ReferenceEquals(owner!.operationSuspension, this))
                    owner!.operationSuspension = null;
            }
        }
    }

    /// <summary>
    /// Identifies a provider handoff by agent instance, context id and store version;
    /// CaptureProviderUnderLock matches on all three before reusing it.
    /// </summary>
    private sealed record RestoredProvider(
        ILlmAgentSession Agent,
        SessionProviderHandoff Provider,
        Guid ContextId,
        long StoreVersion);

    private sealed class ProviderTurn(LlmAgentProviderTurnStartedEvent started)
    {
        internal LlmAgentProviderTurnStartedEvent Started { get; } = started;
        /// <summary>
        /// Unbounded with one reader and one writer, so writes never wait for the consumer.
        /// </summary>
        internal Channel<LlmAgentEvent> Events { get; } = Channel.CreateUnbounded<LlmAgentEvent>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    }

    private sealed class ResourceWatch(ILlmAgentSession agent, Guid contextId)
    {
        internal ILlmAgentSession Agent { get; } = agent;
        internal Guid ContextId { get; } = contextId;
        internal Task? Reading { get; set; }
        internal bool Ended { get; set; }
        internal ProviderTurn? Turn { get; set; }
    }

    /// <summary>
    /// Inputs of the running turn, shared by every steering admission so each can compose its
    /// request context the same way. Pending tracks admissions not yet released.
    /// </summary>
    private sealed class SteeringRun(
        Guid id,
        ILlmAgentSession session,
        AgentSubmission submission,
        LlmAgentCapabilities capabilities,
        PluginToolRun pluginRun,
        string baseInstructions,
        IReadOnlyList<AvailableAgentTool> availableTools,
        CoreToolCatalog builtInTools,
        CancellationToken cancellationToken)
    {
        internal Guid Id { get; } = id;
        internal ILlmAgentSession Session { get; } = session;
        internal AgentSubmission Submission { get; } = submission;
        internal LlmAgentCapabilities Capabilities { get; } = capabilities;
        internal PluginToolRun PluginRun { get; } = pluginRun;
        internal string BaseInstructions { get; } = baseInstructions;
        internal IReadOnlyList<AvailableAgentTool> AvailableTools { get; } = availableTools;
        internal CoreToolCatalog BuiltInTools { get; } = builtInTools;
        internal CancellationToken Cancellation { get; } = cancellationToken;
        internal HashSet<SteeringAdmission> Pending { get; } = [];
    }

    /// <summary>
    /// One steering submission into the current run. It must be disposed to end the operation begun
    /// in its constructor.
    /// </summary>
    internal sealed class SteeringAdmission : IAsyncDisposable
    {
        private readonly NativeSession owner;
        private readonly SteeringRun run;
        private readonly Operation operation;
        private Task? disposal;
        private bool sent;
        private string? preparedText;
        internal Guid RunId => run.Id;
        internal string TurnId { get; }
        internal Task Settled => operation.Settled.Task;
        private static IReadOnlyList<LlmAttachment> Attached(StoredPromptInput input) =>
        [
            .. input.Input.Attachments.Select(static file => InferenceMirror.ToLibrary(file))
        ];

        /// <summary>
        /// Must follow a SendAsync that reached preparation, since it needs preparedText. An empty
        /// input text may legitimately produce no display entry; only non-empty text that is not
        /// persisted is treated as an error.
        /// </summary>
        internal async Task RecordDisplayAsync(StoredPromptInput input)
        {
            (_, string kind) = PrepareInput(input.Input.Text, input.Origin);
            string prepared = preparedText ?? throw new InvalidOperationException(
                "The steering input has not been prepared.");
            Guid? displayed = await owner.AddAsync(
                kind, input.Input.Text, CancellationToken.None, inputId: input.Id,
                input: new LlmChatMessage("user", prepared) { Attachments = Attached(input) })
                .ConfigureAwait(false);
            if (input.Input.Text.Length > 0 && displayed is null)
                throw new IOException("The accepted steering display entry was not persisted.");
        }

        /// <summary>
        /// Throws when no steering run is admitted. The operation begun here is ended by
        /// DisposeAsync.
        /// </summary>
        internal SteeringAdmission(NativeSession owner, string turnId, CancellationToken cancellationToken)
        {
            this.owner = owner;
            run = owner.steeringRun ?? throw new InvalidOperationException(
                "No native steering run is admitted.");
            TurnId = turnId;
            operation = owner.BeginOperation(cancellationToken);
        }

        internal async Task<SteerResult> SendAsync(StoredPromptInput input, Task admissionReleased)
        {
            bool dispatched = false;
            try
            {
                // Passing the operation token lets cancellation interrupt the wait, and the
                // explicit check covers a token cancelled just as the release completes.
                await admissionReleased.WaitAsync(operation.Cancellation.Token).ConfigureAwait(false);
                operation.Cancellation.Token.ThrowIfCancellationRequested();
                (string raw, _) = PrepareInput(input.Input.Text, input.Origin);
                using (owner.guard.EnterScope())
                {
                    // The send is marked used before the run check, so even a NoTurn result
                    // consumes this admission.
                    if (sent)
                        throw new InvalidOperationException(
                            "A steering admission can only submit once.");
                    sent = true;
                    // If the steering run was replaced or the current run id differs, the captured
                    // turn is over and nothing is dispatched.
                    if (!ReferenceEquals(owner.steeringRun, run) || owner.currentRun?.RunId != RunId)
                        return new SteerResult(SteerStatus.NoTurn,
                            "The captured turn ended before steering dispatch.");
                }
                // Context preparation is awaited outside the guard, which is why the run is
                // checked again afterwards.
                ComposedAgentTurnContext? prepared = await owner.PrepareRequestContextAsync(
                        run.PluginRun,
                        raw,
                        run.BaseInstructions,
                        run.AvailableTools,
                        run.BuiltInTools,
                        owner.UserRequestsFor([new SessionPromptPart(input.Input.Text, [], input.Origin, input.Id)]),
                        operation.Cancellation.Token)
                    .ConfigureAwait(false);
                // Falls back to the raw text when no composed context was produced.
                preparedText = prepared?.PromptFor(raw) ?? raw;
                owner.ReconcileRunPolicy();
                if (prepared is not null)
                    foreach (PluginTurnContextFailure failure in prepared.Failures)
                        await owner.AddAsync("notice", failure.Notice, CancellationToken.None)
                            .ConfigureAwait(false);
                using (owner.guard.EnterScope())
                {
                    // Second currency check, covering a turn that ended during preparation or
                    // while the failure notices were being added.
                    if (!ReferenceEquals(owner.steeringRun, run) || owner.currentRun?.RunId != RunId)
                        return new SteerResult(SteerStatus.NoTurn,
                            "The captured turn ended before steering dispatch.");
                }
                operation.Cancellation.Token.ThrowIfCancellationRequested();
                run.Cancellation.ThrowIfCancellationRequested();
                // Set just before SteerAsync, so a failure from here on is reported as
                // UnknownOutcome because the provider may already have taken the input.
                dispatched = true;
                await run.Session.SteerAsync(TurnId,
                    [new LlmAgentTextContent(preparedText!)],
                    Attached(input), operation.Cancellation.Token).ConfigureAwait(false);
                return new SteerResult(SteerStatus.Accepted);
            }
            catch (NotSupportedException failure)
            {
                return new SteerResult(SteerStatus.Unsupported, failure.Message);
            }
            catch (Exception failure)
            {
                // Cancellation exceptions also land here, as Failed before dispatch or
                // UnknownOutcome after it.
                return new SteerResult(dispatched ? SteerStatus.UnknownOutcome : SteerStatus.Failed,
                    failure.Message);
            }
        }

        public ValueTask DisposeAsync()
        {
            // The release task is created once under the guard, so repeated or concurrent
            // disposals share a single release.
            using (owner.guard.EnterScope())
                return new ValueTask(disposal ?? (disposal = ReleaseAsync()));
        }

        private async Task ReleaseAsync()
        {
            // The operation is ended before the admission leaves the run's Pending set.
            await owner.EndOperationAsync(operation).ConfigureAwait(false);
            using (owner.guard.EnterScope())
                run.Pending.Remove(this);
        }
    }
}
