/*
 * Opens or reuses the session's LLM agent for a run. Options are first enriched with the session's
 * transcript, tool history, limits and runtime policy. The fingerprint of those resolved options
 * is then compared with the live agent's fingerprint: a match reuses the agent, otherwise a new
 * agent is opened. A new agent opens by native resume, a host-managed start carrying the captured
 * conversation, a start that imports existing history, or a clean start, and an exception is
 * thrown when existing history can be neither resumed nor imported. Either way, agent context is
 * prepared before the agent and its capabilities are returned.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Common.Workspaces;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;

using InferenceSupport = Taldenix.Inference.Common.InferenceSupport;
using LlmOperationSupport = Taldenix.Inference.Connect.LLM.LlmOperationSupport;
using LlmAgentContextImport = Taldenix.Inference.Connect.LLM.LlmAgentContextImport;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    private async Task<(ILlmAgentSession Agent, LlmAgentCapabilities Capabilities)> EnsureAgentAsync(AgentRunOptions options, LlmAgentCapabilities? capabilities, AgentSessionRunner driver, CancellationToken cancellationToken, Guid? beforeTurnId = null)
    {
        // The fingerprint is taken from the resolved options, so a change in stored binding,
        // policy or limits also counts as a different agent.
        options = await AgentOptionsAsync(options, capabilities).ConfigureAwait(false);
        var requested = AgentSessionRunner.FingerprintFor(options);
        if (agent is not null && agentFingerprint == requested)
        {
            // On reuse, capabilities come from the live agent rather than the passed descriptor,
            // and context is still prepared up to beforeTurnId.
            var cached = await agent.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
            var cachedCapabilities = cached;
            await PrepareAgentContextAsync(agent, cachedCapabilities, options, cancellationToken,
                beforeTurnId: beforeTurnId).ConfigureAwait(false);
            return (agent, cachedCapabilities);
        }
        var selected = executionContext;
        // A prior route is compatible only when both the connection id and the provider id match
        // the requested ones.
        var compatibleRoute = selected?.Configuration.Model.Route.ConnectionId == options.ConnectionId &&
            selected.Configuration.Model.Route.ProviderId == options.ProviderId;
        // Without a capability descriptor, the start is never treated as host-managed.
        var managed = capabilities is not null && ConnectionAbilities.OwnershipOf(capabilities) == LlmAgentOwnership.Host;
        // Native resume needs an unmanaged runtime, a compatible route and resume support other
        // than Unsupported; it takes the stored native handle, which may itself be null.
        var resume = !managed && compatibleRoute && capabilities is { SupportsNativeResume: not InferenceSupport.Unsupported } ? selected?.NativeHandle : null;
        // The prior context allows a host-side transition when there is no prior context, when it
        // was not provider-owned, or when the provider exposed portable context.
        var priorHost = selected is null || selected.Configuration.Ownership != LlmAgentOwnership.Provider ||
            selected.CurrentPortableContext is not null;
        // A managed start must replay ordered local context, so a provider-owned predecessor
        // without portable context cannot be carried over.
        if (managed && !priorHost)
            throw new NotSupportedException("The prior provider has not exposed portable context for this transition.");
        var importableNativeHistory = !managed && resume is null && priorHost && capabilities is { ContextImport: not LlmAgentContextImport.None };
        // For example, with three conversation entries, no resumable handle and ContextImport of
        // None, the start is rejected instead of silently dropping the history.
        if (!managed && resume is null && !importableNativeHistory &&
            (conversation.Count > 0 || selected?.NativeHandle is not null))
            throw new NotSupportedException("This runtime cannot import the existing history or resume its native context.");
        // Boundary observability for everything the user can't see from the
        // conversation itself: why this isn't a clean start, and whether
        // accumulated history is about to ride in.
        Log.Information(
            "Session {SessionId} opens a new agent on {ConnectionId} model {ModelId} by {Opening}; {Replaced}",
            Id,
            options.ConnectionId,
            options.ModelId,
            resume is not null
                ? "native resume"
                : managed ? "managed start" : importableNativeHistory && conversation.Count > 0 ? "opening history" : "new start",
            agent is null
                ? "no live agent"
                : "replacing the live agent; differing: " + (agentFingerprint?.Differences(requested) ?? "no prior fingerprint"));
        ILlmAgentSession candidate;
        // Resume also receives the captured conversation alongside the provider thread id.
        if (resume is not null)
            candidate = await driver.ResumeAsync(resume.ThreadId, options, conversation.Capture(), cancellationToken).ConfigureAwait(false);
        else
            candidate = await driver.StartAsync(
                options,
                managed || (importableNativeHistory && conversation.Count > 0) ? conversation.Capture() : null,
                managed && compatibleRoute ? selected?.Configuration.LlmThreadId : null,
                managed && compatibleRoute ? selected?.Configuration.LlmSessionId : null,
                cancellationToken).ConfigureAwait(false);
        // The delegate's preparation runs against the new candidate; the message labels a failure
        // in which both that preparation and the candidate's cleanup fail.
        return await PrepareCandidateAsync(
            candidate,
            "Provider preparation and candidate cleanup failed.",
            async () =>
            {
                // Capabilities are re-read from the candidate, since the provider may report more
                // or less than the descriptor passed in.
                var providerCapabilities = await candidate.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
                // Adopt initial context before host instructions and tools.
                // Once prepared, host context can never be mistaken for the
                // inherited provider lineage.
                await PrepareAgentContextAsync(candidate, providerCapabilities, options, cancellationToken,
                    beforeTurnId: beforeTurnId).ConfigureAwait(false);
                return (candidate, providerCapabilities);
            }).ConfigureAwait(false);
    }

    /// <summary>The options an agent is opened with: the session's transcript, resources and limits, and the
    /// runtime policy and stored binding for the capabilities.</summary>
    private async Task<AgentRunOptions> AgentOptionsAsync(AgentRunOptions options, LlmAgentCapabilities? capabilities)
    {
        // The retention limit and the tool round limit are read fresh on every call, so the
        // fingerprint follows changes to them.
        var retention = await ReadRuntimeOutputRetentionAsync().ConfigureAwait(false);
        var maxToolRounds = await ReadMaxToolRoundsAsync().ConfigureAwait(false);
        options = options with
        {
            ContextPolicy = options.ContextPolicy,
            ConversationTranscript = new StoredConversationTranscript(store, Owner, codec),
            // Tool results are stored against their calls in the run's context, so a reopened session pairs them again.
            ToolHistory = executionContext is { } context ? new ToolRunHistory(store, Owner, context.Id, Previews) : null,
            SessionResources = resources,
            AllowRuntimeBackgroundWork = AllowRuntimeBackgroundWork && capabilities?.ResourceObservation == LlmOperationSupport.Supported,
            RuntimeOutputRetentionBytes = retention,
            MaxIterations = maxToolRounds,
            // Policy resolves the provider's live capability descriptor and
            // follows the transport seam. Native sessions may retain a stored
            // provider thread; managed sessions must pass ordered local context.
            ManagedRuntime = capabilities is not null &&
                ConnectionAbilities.OwnershipOf(capabilities) == LlmAgentOwnership.Host,
            RuntimePolicy = ConnectionAbilities.RuntimePolicyFor(capabilities),
        };
        // The stored runtime binding is applied first, so policy resolution sees it.
        options = AgentSessionRunner.WithResolvedPolicy(WithStoredRuntimeBinding(options));
        return options;
    }
}
