/*
 * Opens a managed agent session over a provider client. It enters a guarded opening, snapshots and
 * expands the options' tools, and has the provider service resolve a connection while checking the
 * selected model's capabilities. It then builds the session with a streaming callback bound to
 * that connection. The fence check runs between each stage and is also handed to the session, so a
 * cancelled or superseded opening stops further work.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class ManagedLlmAgentClient<TClient>(
    TClient client,
    LlmProviderService providers,
    LearnedModelContext learned) : ILlmAgentClient
    where TClient : ILlmClient, ILlmContextEstimator
{
    public LlmTransport Transport => client.Transport;

    public async Task<ILlmAgentSession> StartSessionAsync(
        string connectionId,
        LlmConnection connection,
        LlmAgentSessionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The opening's token replaces the caller's token for every later await, and the using
        // declaration closes the opening even if session creation throws.
        using var opening = providers.EnterManagedOpening(cancellationToken);
        void Fence() => providers.FenceManagedOpening(opening.Token);
        Fence();
        // Tools are snapshotted before ability tools are applied, so the validation below sees the
        // final tool set.
        options = AgentAbilityTools.Apply(ClientTools.Snapshot(options));
        Fence();
        var resolved = await providers.PrepareManagedConnectionAsync(
                connectionId,
                connection,
                client,
                selected =>
                {
                    // Runtime resources are checked only when a context is given and the caller
                    // supplied no resources of its own.
                    if (options.Context is { } context &&
                        options.CallerServices?.Resources == null)
                        ManagedAgentContext.ValidateRuntimeResources(context);
                    var capabilities = client.GetCapabilities(selected, options.ModelId);
                    HostedTools.Validate(
                        options.HostedTools,
                        options.MaxHostedTurns,
                        capabilities.HostedTools);
                    ClientTools.ValidateManagedOpening(
                        options,
                        capabilities,
                        true);
                    // Only an explicit Unsupported rejects here; any other support value lets the
                    // session open.
                    if (capabilities.SupportsAgentSessions == InferenceSupport.Unsupported)
                    {
                        throw new NotSupportedException(
                            "The selected model does not support agent sessions.");
                    }
                    if (options.Tools.Any(static tool => tool is LlmAgentToolDefinition) &&
                        capabilities.SupportsAgentToolUse == InferenceSupport.Unsupported)
                    {
                        throw new NotSupportedException(
                            "The selected model does not support agent tool use.");
                    }
                    if (options.FallbackModelIds.Count > 0 &&
                        capabilities.Agent.SupportsFallbackModels ==
                            InferenceSupport.Unsupported)
                    {
                        throw new NotSupportedException(
                            "The selected model does not support fallback models.");
                    }
                },
                opening.Token)
            .ConfigureAwait(false);
        Fence();
        // The continuation scope is taken once from the resolved connection and captured by the
        // streaming callback.
        var scope = ProviderContinuationStateCodec.Scope(resolved);
        // Optional behaviours are passed as casts of the client, which are null when the client
        // does not implement them.
        return await ManagedAgentSession.CreateAsync(
                connectionId,
                resolved,
                options,
                resolved.Catalog ?? [],
                client,
                (request, token) => providers.StreamAgentAsync(
                    connectionId,
                    request,
                    scope,
                    token),
                model => client.GetCapabilities(resolved, model),
                learned,
                Fence,
                client as ILlmProviderCompaction,
                client as ILlmStepRetryPolicy,
                client as ILlmSessionHostedTools,
                opening.Token)
            .ConfigureAwait(false);
    }
}
