/*
 * Immutable records carry session state during a handoff: serialized conversation and provider
 * data, a prepared provider binding, and token and context measurements. The prepared and
 * observation records check their own consistency and throw InvalidOperationException on any
 * mismatch.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed record SessionContextHandoff(ConversationOwner Owner,
    long SelectionRevision,
    Guid? ExecutionContextId,
    long? StoreVersion,
    InferencePayload Conversation,
    ReadOnlyMemory<byte> DisplayJson,
    ReadOnlyMemory<byte> ConfigurationJson,
    ReadOnlyMemory<byte> ObservationsJson,
    ReadOnlyMemory<byte> ProviderJson,
    InferencePayload ProviderConfiguration,
    ReadOnlyMemory<byte> ProviderBindingJson,
    ReadOnlyMemory<byte> ResourcesJson,
    ExportedServiceIdentity? SourceInference = null);

internal sealed record SessionPreparedProviderHandoff(
    AgentSessionFingerprint Fingerprint,
    FileScopeSnapshot Files,
    LlmProviderCapabilities Capabilities,
    LlmAgentCapabilities AgentCapabilities)
{
    internal void RequireBinding(SessionProviderHandoff provider)
    {
        var configuration = provider.Configuration;
        // Null checks come first so the short-circuiting || never dereferences a missing part. The
        // route's connection, provider and model IDs must equal the fingerprint's, and the
        // ownership derived from AgentCapabilities must match the configuration.
        if (Fingerprint is null || AgentCapabilities is null || configuration is null
            || Fingerprint.ConnectionId != configuration.Model.Route.ConnectionId
            || Fingerprint.ProviderId != configuration.Model.Route.ProviderId
            || Fingerprint.ModelId != configuration.Model.Route.ModelId
            || ConnectionPolicies.OwnershipOf(AgentCapabilities) != configuration.Ownership)
            throw new InvalidOperationException("Prepared provider handoff does not match its bound model.");
    }
}

internal sealed record SessionObservationsHandoff(TokenUsageSummary Tokens,
    LlmUsage? Usage,
    LlmAgentContextStatus ContextStatus,
    ContextUsageSnapshot Context,
    long ContextGeneration)
{
    internal void Validate()
    {
        // The context generation must be non-negative and equal Context.Generation, and its state
        // must be defined and measured. When Usage is null, each ?. check yields null, which fails
        // "is < 0" and passes.
        if (Tokens is null || Context is null || ContextGeneration < 0 || Context.Generation != ContextGeneration
            || !Enum.IsDefined(Context.State) || Context.State == ContextReadingState.NotMeasured
            || Usage?.InputTokens is < 0 || Usage?.OutputTokens is < 0 || Usage?.TotalTokens is < 0)
            throw new InvalidOperationException("Observation handoff requires valid, settled measurements.");
    }
}
